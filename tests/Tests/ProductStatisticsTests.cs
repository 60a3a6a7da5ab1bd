/*
 * Tests ProductStatistics: the averages and hourly rates SetData derives from each cycle, the save
 * file LoadData restores them from, and the order of change notifications. dataFilePath points to
 * a new temp file for each test, so no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Tools.CQ.LI.Maths;
using Xunit;

namespace Tests
{
    public class ProductStatisticsTests : IDisposable
    {
        public ProductStatisticsTests()
        {
            ProductStatistics.dataFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        }

        public void Dispose() => File.Delete(ProductStatistics.dataFilePath);

        [Fact]
        public void SetDataComputesRatesAndLoadDataRestoresThem()
        {
            var stats = new ProductStatistics();
            stats.SetData(1, 1, 800, 1000);
            stats.SetData(2, 2, 900, 1200);
            stats.SetData(3, 2, 700, 900);

            // Mean cycle (1000 + 1200 + 900) / 3 = 1033.33 ms
            Assert.Equal(1033.333f, stats.AveragePeriod, 0.01f);
            // CurrentUPH comes from the last cycle alone, 3,600,000 ms / 900 ms = 4000. MovingTime
            // is that cycle minus its testing time, 900 - 700 = 200.
            Assert.Equal(3600000f / 900, stats.CurrentUPH, 0.01f);
            Assert.Equal(3600000f / 1033.333f, stats.RecentUph, 0.01f);
            Assert.Equal(3600000f / 1033.333f, stats.UnitsPerHour, 0.01f);
            Assert.Equal(200f, stats.MovingTime);
            Assert.True(File.Exists(ProductStatistics.dataFilePath));

            var loaded = new ProductStatistics();
            var changed = new List<string>();
            loaded.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            loaded.LoadData();

            Assert.Equal(stats.AveragePeriod, loaded.AveragePeriod);
            Assert.Equal(stats.UnitsPerHour, loaded.UnitsPerHour);
            Assert.Equal(900f, loaded.CycleTime);
            Assert.Equal(700f, loaded.TestingTime);
            Assert.Equal(200f, loaded.MovingTime);
            Assert.Equal(3L, loaded.TotalCount);
            Assert.Equal(2L, loaded.GoCount);
            // LoadData raises PropertyChanged once for each restored value, in this order.
            Assert.Equal(new[] { "AveragePeriod", "UnitsPerHour", "CycleTime", "TestingTime", "MovingTime", "TotalCount", "GoCount" }, changed);
        }

        [Fact]
        public void RecentUphAveragesOnlyTheLastRecentCountCycles()
        {
            var stats = new ProductStatistics();
            stats.SetData(1, 1, 500, 600);
            // One 600 ms cycle is followed by recentCount cycles of 1000 ms. The recent window
            // then holds only the 1000 ms cycles, while the overall average still includes the
            // shorter one.
            for (int i = 2; i <= ProductStatistics.recentCount + 1; i++)
                stats.SetData(i, i, 500, 1000);

            // The 600 ms cycle has left the window.
            Assert.Equal(3600f, stats.RecentUph, 0.01f);
            Assert.True(stats.UnitsPerHour > 3600f);
        }

        [Fact]
        public void TotalOfZeroLeavesTheAverageAlone()
        {
            var stats = new ProductStatistics();
            stats.SetData(1, 1, 800, 1000);
            // A total of 0 is not counted. The next cycle makes the average (1000 + 2000) / 2 =
            // 1500, leaving out the 1500 ms cycle.
            stats.SetData(0, 0, 800, 1500);
            Assert.Equal(1000f, stats.AveragePeriod);

            stats.SetData(2, 2, 800, 2000);
            Assert.Equal(1500f, stats.AveragePeriod);
            Assert.Equal(2400f, stats.UnitsPerHour, 0.01f);
        }
    }
}
