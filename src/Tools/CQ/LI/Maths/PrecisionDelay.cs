/*
 * Blocks for 1 to 1000 milliseconds by counting raw Stopwatch ticks rather than whole
 * milliseconds, spinning with SpinWait and switching to short fixed spins in the last 0.2 ms.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Tools.CQ.LI.Maths
{
    public static class PrecisionDelay
    {
        public static void DelayMilliseconds(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > 1000)
                throw new ArgumentOutOfRangeException(nameof(milliseconds));

            // 计算目标滴答数（全局同步）
            long targetTicks = milliseconds * Stopwatch.Frequency / 1000;
            // milliseconds is widened to long by the multiply with Frequency; e.g. 5 ms at a
            // frequency of 10,000,000 Hz is 50,000 ticks.
            DelayTicks(targetTicks);
        }

        private static void DelayTicks(long targetTicks)
        {
            var sw = Stopwatch.StartNew();
            var spinWait = new SpinWait();

            while (sw.ElapsedTicks < targetTicks)
            {
                long remainingTicks = targetTicks - sw.ElapsedTicks;

                // 分级等待策略
                if (remainingTicks > Stopwatch.Frequency / 5000) // >0.2ms
                {
                    spinWait.SpinOnce(sleep1Threshold: -1); // 轻量级等待，不用Sleep(1)
                }
                else // <=0.2ms
                {
                    Thread.SpinWait(20); // 极短循环
                }
            }
        }
    }
}
