/*
 * Counts tested units per bin and raises an event when a bin meets its alarm condition. Initialize
 * copies the bin settings into a private list. Each AddRecord updates the count, the share of all
 * in-use bins and the run of failures, then tests every in-use bin and calls StartAlarm, which
 * raises AlarmTriggered once until StopAlarm clears the flag. GetStatistics hands out copies, so
 * callers can read the state but not change it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// 落Bin统计服务
    /// </summary>
    public class BinStatisticsService : IBinStatisticsService
    {
        /// <summary>
        /// Kept in the order given to Initialize, which is also the order GetStatistics returns.
        /// With duplicate bin numbers, Find only reaches the first.
        /// </summary>
        private List<BinStatisticsModel> _bins = new List<BinStatisticsModel>();

        public event EventHandler<BinAlarmEventArgs> AlarmTriggered;

        public void Initialize(IEnumerable<BinStatisticsModel> binModel)
        {
            // Copies are kept, so the caller's models stay as given.
            _bins = binModel.Select(b => b.Clone()).ToList();
        }

        public void AddRecord(int binNo, bool isOk)
        {
            var bin = Find(binNo);
            // Unknown and disabled bins are dropped before anything changes, so they also leave
            // other bins' runs intact.
            if (bin == null || !bin.IsUse)
                return;

            bin.Count++;
            // Percentages are shares of all bins in use, so every row is recalculated.
            int total = _bins.Where(b => b.IsUse).Sum(b => b.Count);
            foreach (var b in _bins)
            {
                // Example: counts 3, 1 and 1 give a total of 5 and shares of 60, 20 and 20. A
                // disabled bin still gets a share of that total from the count it kept.
                b.Percentage = total > 0 ? (float)b.Count / total * 100 : 0;
                // A unit landing in another bin breaks the run of this one.
                if (b != bin)
                    b.ConsecutiveCount = 0;
            }
            // Only failures extend a run; a passing unit ends it even in its own bin.
            bin.ConsecutiveCount = isOk ? 0 : bin.ConsecutiveCount + 1;

            // Every in-use bin is tested, not just the one recorded, so a record in one bin can
            // push another below a PercentageLessExceeded limit. The event handlers run before
            // AddRecord returns.
            foreach (var b in _bins.Where(b => b.IsUse && IsExceeded(b)))
                StartAlarm(b.BinNo);
        }

        private BinStatisticsModel Find(int binNo)
        {
            return _bins.FirstOrDefault(b => b.BinNo == binNo);
        }

        /// <summary>
        /// Comparisons are strict. A CountExceeded limit of 10 is met by the eleventh unit, and a
        /// percentage equal to its limit starts nothing.
        /// </summary>
        private static bool IsExceeded(BinStatisticsModel bin)
        {
            return bin.AlarmModel switch
            {
                BinAlarmModel.CountExceeded => bin.Count > bin.AlarmLimit,
                BinAlarmModel.PercentageGreaterExceeded => bin.Percentage > bin.AlarmLimit,
                BinAlarmModel.PercentageLessExceeded => bin.Percentage < bin.AlarmLimit,
                BinAlarmModel.ConsecutiveExceeded => bin.ConsecutiveCount > bin.AlarmLimit,
                _ => false
            };
        }

        public IEnumerable<BinStatisticsModel> GetStatistics()
        {
            return _bins.Select(b => b.Clone()).ToList();
        }

        public void ResetStatistics()
        {
            // Settings stay; only the counts and the alarm state go back to zero.
            foreach (var bin in _bins)
            {
                bin.Count = 0;
                bin.Percentage = 0;
                bin.ConsecutiveCount = 0;
                bin.IsAlarm = false;
            }
        }

        public void StartAlarm(int binNo)
        {
            // An active alarm raises no second event until StopAlarm.
            var bin = Find(binNo);
            if (bin == null || bin.IsAlarm)
                return;

            bin.IsAlarm = true;
            AlarmTriggered?.Invoke(this, new BinAlarmEventArgs { BinNo = bin.BinNo, AlarmModel = bin.AlarmModel });
        }

        public void StopAlarm(int binNo)
        {
            var bin = Find(binNo);
            if (bin != null)
                bin.IsAlarm = false;
        }

        public bool IsAlarmActive(int binNo)
        {
            return Find(binNo)?.IsAlarm ?? false;
        }

        public bool GetIsUse(int binNo)
        {
            return Find(binNo)?.IsUse ?? false;
        }

        public void SetIsUse(int binNo, bool isUse)
        {
            var bin = Find(binNo);
            if (bin != null)
                bin.IsUse = isUse;
        }
    }

    public class BinStatisticsModel
    {
        public int BinNo { get; set; }                          // Bin编号
        public bool IsUse { get; set; }                         // 是否启用统计
        public BinAlarmModel AlarmModel { get; set; }           // 报警条件
        public float AlarmLimit { get; set; }                   // 报警限值（数量、百分比或连续次数）
        public int Count { get; set; }                          // 落Bin数量
        public float Percentage { get; set; }                   // 落Bin百分比
        public int ConsecutiveCount { get; set; }               // 连续落Bin次数
        public bool IsAlarm { get; set; }                       // 是否正在报警

        /// <summary>
        /// All properties are value types, so the shallow copy shares nothing with its source.
        /// </summary>
        public BinStatisticsModel Clone() => (BinStatisticsModel)MemberwiseClone();
    }

    public class BinAlarmEventArgs : EventArgs
    {
        public int BinNo { get; set; }                          // Bin编号
        public BinAlarmModel AlarmModel { get; set; }           // 报警条件
    }
}
