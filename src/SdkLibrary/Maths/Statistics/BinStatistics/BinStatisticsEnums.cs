/*
 * Lists the test sites and the bin alarm conditions; each alarm member carries a Chinese
 * Description attribute for display.
 */
using System.ComponentModel;
using Tools.CQ.LI.Maths;

namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// CsvStatisticsService.Initialize creates one DeviceStatistic per member, so a new member adds
    /// a site row.
    /// </summary>
    public enum Site
    {
        Site1,
        Site2,
        Site3,
    }

    /// <summary>
    /// Bin报警条件枚举
    /// </summary>
    public enum BinAlarmModel
    {
        //数量不符合报警,按计数报警
        [Description("按计数报警")]
        CountExceeded,
        //百分比不符合报警，按超出百分比报警
        [Description("按超出百分比报警")]
        PercentageGreaterExceeded,
        //百分比不符合报警，按低于百分比报警
        [Description("按低于百分比报警")]
        PercentageLessExceeded,

        //不满足规格限制多次或者落Bin多次,报警,按连续落Bin报警
        [Description("按连续落Bin报警")]
        ConsecutiveExceeded
    }
}
