/*
 * Checks BinStatisticsService through its public calls: counts and shares, each alarm condition,
 * one event per alarm until StopAlarm, ignored bins, reset, and the copying of models in and out.
 * Every raised event is caught in a list. xUnit creates a new instance for each test, so each test
 * starts with an empty service and an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdkLibrary.Maths.Statistics.BinStatistics;
using Xunit;

namespace Tests
{
    public class BinStatisticsServiceTests
    {
        private readonly BinStatisticsService _service = new BinStatisticsService();
        private readonly List<BinAlarmEventArgs> _alarms = new List<BinAlarmEventArgs>();

        public BinStatisticsServiceTests()
        {
            _service.AlarmTriggered += (s, e) => _alarms.Add(e);
        }

        private static BinStatisticsModel Bin(int binNo, BinAlarmModel model, float limit, bool isUse = true)
            => new BinStatisticsModel { BinNo = binNo, IsUse = isUse, AlarmModel = model, AlarmLimit = limit };

        [Fact]
        public void RecordsCountBinsAndRaiseAnAlarm()
        {
            _service.Initialize(new[]
            {
                Bin(1, BinAlarmModel.CountExceeded, 10),
                Bin(2, BinAlarmModel.PercentageGreaterExceeded, 40),
                Bin(3, BinAlarmModel.ConsecutiveExceeded, 3),
            });
            _service.AddRecord(1, true);
            _service.AddRecord(2, false);
            _service.AddRecord(1, true);
            _service.AddRecord(1, true);
            _service.AddRecord(3, false);

            var stats = _service.GetStatistics().ToList();
            Assert.Equal(new[] { 3, 1, 1 }, stats.Select(b => b.Count));
            Assert.Equal(new[] { 60.0, 20.0, 20.0 }, stats.Select(b => Math.Round(b.Percentage, 2)));
            // Only bin 2 alarms: its second record gives it 1 of 2 units, 50% against a limit of
            // 40. Bin 1 never exceeds 10 units, and bin 3 has one failure, not more than 3. The
            // alarm then stays on even though bin 2 has fallen to 20%.
            var alarm = Assert.Single(_alarms);
            Assert.Equal(2, alarm.BinNo);
            Assert.Equal(BinAlarmModel.PercentageGreaterExceeded, alarm.AlarmModel);
            Assert.True(_service.IsAlarmActive(2));
        }

        // Records are bin number then P (OK) or F; bin 1's alarm must start at the last record only.
        [Theory]
        [InlineData(BinAlarmModel.CountExceeded, 2, "1P 1F 1P")]
        [InlineData(BinAlarmModel.PercentageGreaterExceeded, 50, "2P 1P 1P")]
        [InlineData(BinAlarmModel.PercentageLessExceeded, 50, "1P 2P 2P")]
        [InlineData(BinAlarmModel.ConsecutiveExceeded, 1, "1F 1P 1F 2F 1F 1F")]
        public void EachConditionStartsTheAlarmWhenItHolds(BinAlarmModel model, float limit, string records)
        {
            // Bin 2 never alarms and only takes records. For the consecutive case, 1F 1P 1F gives
            // a run of 1, 2F resets it to 0, and the last two 1F make it 2, over the limit of 1.
            _service.Initialize(new[] { Bin(1, model, limit), Bin(2, BinAlarmModel.CountExceeded, 100) });
            var list = records.Split(' ');
            foreach (var record in list)
            {
                Assert.False(_service.IsAlarmActive(1), records);
                // The digit character minus '0' gives the bin number.
                _service.AddRecord(record[0] - '0', record[1] == 'P');
            }
            Assert.True(_service.IsAlarmActive(1));
            Assert.Equal(1, Assert.Single(_alarms).BinNo);
        }

        [Fact]
        public void ActiveAlarmRaisesOnceAndStartsAgainAfterStop()
        {
            _service.Initialize(new[] { Bin(1, BinAlarmModel.CountExceeded, 1) });
            _service.AddRecord(1, true);
            _service.AddRecord(1, true);
            _service.AddRecord(1, true);
            Assert.Single(_alarms);

            _service.StopAlarm(1);
            Assert.False(_service.IsAlarmActive(1));
            // The count is now 4, still over the limit, so the first record after StopAlarm raises
            // the event again.
            _service.AddRecord(1, true);
            Assert.Equal(2, _alarms.Count);
        }

        [Fact]
        public void BinsNotInUseOrUnknownAreIgnored()
        {
            // Bin 2 has a limit of 0, so any record that is counted would start its alarm.
            _service.Initialize(new[] { Bin(1, BinAlarmModel.CountExceeded, 10), Bin(2, BinAlarmModel.CountExceeded, 0, isUse: false) });
            _service.AddRecord(2, false);
            _service.AddRecord(9, false);
            _service.AddRecord(1, true);
            Assert.Equal(new[] { 1, 0 }, _service.GetStatistics().Select(b => b.Count));
            // Bin 1's share is 100% because the disabled bin is left out of the total.
            Assert.Equal(100f, _service.GetStatistics().First().Percentage);
            Assert.Empty(_alarms);
            Assert.False(_service.GetIsUse(9));

            _service.SetIsUse(2, true);
            _service.AddRecord(2, false);
            Assert.Equal(new[] { 50f, 50f }, _service.GetStatistics().Select(b => b.Percentage));
            Assert.True(_service.IsAlarmActive(2));
        }

        [Fact]
        public void ResetStatisticsZeroesCountsAndKeepsSettings()
        {
            _service.Initialize(new[] { Bin(1, BinAlarmModel.CountExceeded, 0) });
            _service.AddRecord(1, false);
            _service.ResetStatistics();

            var bin = Assert.Single(_service.GetStatistics());
            Assert.Equal((0, 0f, 0, false), (bin.Count, bin.Percentage, bin.ConsecutiveCount, bin.IsAlarm));
            Assert.Equal((true, BinAlarmModel.CountExceeded, 0f), (bin.IsUse, bin.AlarmModel, bin.AlarmLimit));
        }

        [Fact]
        public void StatisticsAreSnapshots()
        {
            var given = Bin(1, BinAlarmModel.CountExceeded, 10);
            _service.Initialize(new[] { given });
            // Disabling the caller's model after Initialize leaves the service's copy enabled, so
            // the record still counts.
            given.IsUse = false;
            _service.AddRecord(1, true);
            _service.GetStatistics().First().Count = 50;
            Assert.Equal(1, _service.GetStatistics().First().Count);
        }
    }
}
