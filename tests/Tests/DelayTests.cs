using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Tools.CQ.LI.Maths;
using Xunit;

// ProductStatistics.dataFilePath is static and the delays measure wall time, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class DelayTests
    {
        public static TheoryData<Action<int>> Delays => new TheoryData<Action<int>>
        {
            PrecisionDelay.DelayMilliseconds,
            PreciseDelay.SpinWait,
            PreciseDelay.BusyWait,
            PreciseDelay.AdaptiveDelay,
            ms => PreciseDelay.SpinWaitWithCancellation(ms, CancellationToken.None),
        };

        [Theory]
        [MemberData(nameof(Delays))]
        public void EachDelayWaitsAtLeastTheTimeAskedAndRejectsOutOfRange(Action<int> delay)
        {
            foreach (var ms in new[] { 1, 30 })
            {
                var sw = Stopwatch.StartNew();
                delay(ms);
                // Whole milliseconds are counted, so a wait may end up to 1 ms early.
                Assert.True(sw.Elapsed.TotalMilliseconds >= ms - 1, $"{ms} ms asked, {sw.Elapsed.TotalMilliseconds} ms waited");
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => delay(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => delay(1001));
        }

        [Fact]
        public void PrecisionDelayEndsCloseToTheTimeAsked()
        {
            var over = new List<double>();
            for (int i = 0; i < 11; i++)
            {
                var sw = Stopwatch.StartNew();
                PrecisionDelay.DelayMilliseconds(5);
                over.Add(sw.Elapsed.TotalMilliseconds - 5);
            }
            over.Sort();
            // A Thread.Sleep(1) inside the wait overshoots by a large part of a millisecond or more.
            Assert.True(over[5] < 0.1, $"median overshoot {over[5]} ms");
        }

        [Fact]
        public void SpinWaitWithCancellationTellsTimeoutFromCancel()
        {
            Assert.True(PreciseDelay.SpinWaitWithCancellation(5, CancellationToken.None));

            using var cts = new CancellationTokenSource(20);
            Assert.False(PreciseDelay.SpinWaitWithCancellation(1000, cts.Token));
        }
    }
}
