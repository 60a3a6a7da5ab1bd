using SdkLibrary.Maths.Statistics.BinStatistics;
using System;
using System.Collections.Generic;
using Tools.CQ.LI.Maths;

namespace SdkLibrary.Maths.Statistics
{
    /// <summary>
    /// Bins are addressed by integer number throughout; GetStatistics returns a snapshot, so
    /// changing it does not alter the live counts.
    /// </summary>
    public interface IBinStatisticsService
    {
        /// <summary>
        /// 初始化统计服务
        /// </summary>
        void Initialize(IEnumerable<BinStatisticsModel> binModel);

        /// <summary>
        /// 增加一次落Bin记录
        /// </summary>
        void AddRecord(int binNo, bool isOk);

        /// <summary>
        /// 获取当前统计结果（快照）
        /// </summary>
        IEnumerable<BinStatisticsModel> GetStatistics();

        /// <summary>
        /// 重置统计
        /// </summary>
        void ResetStatistics();

        /// <summary>
        /// 报警事件订阅
        /// </summary>
        event EventHandler<BinAlarmEventArgs> AlarmTriggered;

        /// <summary>
        /// 启动报警
        /// </summary>
        /// <param name="binNo">Bin编号</param>
        void StartAlarm(int binNo);

        /// <summary>
        /// 停止报警
        /// </summary>
        /// <param name="binNo">Bin编号</param>
        void StopAlarm(int binNo);

        /// <summary>
        /// 检查指定Bin是否正在报警
        /// </summary>
        /// <param name="binNo">Bin编号</param>
        /// <returns>是否处于报警状态</returns>
        bool IsAlarmActive(int binNo);

        /// <summary>
        /// 获取指定Bin是否启用统计
        /// </summary>
        /// <param name="binNo">Bin编号</param>
        /// <returns>是否启用统计</returns>
        bool GetIsUse(int binNo);


        /// <summary>
        /// 设置指定Bin的启用状态
        /// </summary>
        /// <param name="binNo">Bin编号</param>
        /// <param name="isUse">是否启用统计</param>
        void SetIsUse(int binNo, bool isUse);
    }
}
