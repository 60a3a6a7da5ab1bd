/*
 * Provides four ways to block the calling thread for 1 to 1000 milliseconds, each rejecting other
 * values with ArgumentOutOfRangeException. All read time through GetTimestamp, which converts the
 * Stopwatch counter to whole milliseconds, and loop until a target of start plus the requested
 * count is reached. They differ in how they pass time between checks: SpinWait spins in batches
 * sized by CalculateSpinCount and may yield, BusyWait only spins, AdaptiveDelay sleeps, yields or
 * spins by time left, and SpinWaitWithCancellation spins while polling a token. The class holds no
 * fields, so calls share no state.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Tools.CQ.LI.Maths
{
    /// <summary>
    /// 高精度延时工具
    /// 基于Stopwatch计数器实现的毫秒级延时
    /// 线程安全：所有方法都是线程安全的
    /// </summary>
    public static class PreciseDelay
    {
        /// <summary>
        /// 获取高精度时间戳（毫秒）
        /// 使用Stopwatch的高分辨率计数器转换
        /// </summary>
        /// <returns>当前时间戳（毫秒）</returns>
        private static long GetTimestamp()
        {
            // 将高分辨率计数器转换为毫秒
            // GetTimestamp() 返回高分辨率计数器的值
            // Frequency 是系统的计数器频率（通常为10MHz）
            return (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }

        /// <summary>
        /// 高精度自旋等待
        /// 通过忙等待实现延时，避免系统调度开销
        /// </summary>
        /// <param name="milliseconds">需要延时的毫秒数（1-1000）</param>
        /// <exception cref="ArgumentException">当延时时间不在有效范围内时抛出</exception>
        public static void SpinWait(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > 1000)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds), "延时时间必须在1-1000毫秒之间");
            }
            
            // 获取起始时间戳（高精度）
            long start = GetTimestamp();
            
            // 计算目标时间戳（当前时间 + 延时时间）
            long target = start + milliseconds;
            
            // 处理时间溢出情况
            if (target <= start)
            {
                // Timestamps are whole milliseconds, so the delay is added straight to start; with
                // a delay of at least 1 this branch is reached only if that addition wraps past
                // long.MaxValue.
                return; // 如果目标时间小于等于当前时间，直接返回
            }
            
            // 根据延时时间长度选择不同的忙等待策略
            // 这种策略可以优化CPU使用率和响应速度
            int spinCount = CalculateSpinCount(milliseconds);
            
            // 进入忙等待循环，持续检查时间直到达到目标
            while (true)
            {
                // 连续自旋以保持高精度
                // 自旋次数根据延时长度调整
                for (int i = 0; i < spinCount; i++)
                {
                    // 执行轻量级自旋等待
                    Thread.SpinWait(50);
                    
                    // 定期检查时间（每256次自旋检查一次）
                    // 这种间隔检查平衡了精度和性能
                    if ((i & 0xFF) == 0) // 位运算：i % 256 == 0 的写法
                    {
                        // 获取当前时间戳
                        long current = GetTimestamp();
                        
                        // 如果已达到目标时间，立即退出
                        if (current >= target)
                        {
                            // Inside a batch the clock is read only when i is a multiple of 256: i
                            // = 0, 256, 512 and 768 for 1000 spins, 0 and 256 for 500, and just 0
                            // for 100; the check after the batch covers the rest. After a full
                            // batch, 1 or 2 ms left sends the loop straight back to spinning,
                            // while more than 2 ms left yields first.
                            return;
                        }
                    }
                }
                
                // 计算剩余时间
                long remaining = target - GetTimestamp();
                
                // 根据剩余时间调整策略
                if (remaining <= 0)
                {
                    // 已达到目标时间
                    return;
                }
                else if (remaining <= 0.1) // 小于等于0.1毫秒的剩余时间
                {
                    // 对于极短剩余时间，使用极细粒度的忙等待
                    Thread.SpinWait(10); // 更短的自旋以提高精度
                }
                else if (remaining > 2) // 剩余时间较长
                {
                    // 当剩余时间较长时，让出CPU给其他线程
                    // 避免长时间占用CPU导致系统响应变差
                    Thread.Yield();
                }
            }
        }
        
        /// <summary>
        /// 计算自旋次数
        /// 根据延时长度动态调整自旋次数以优化性能
        /// </summary>
        /// <param name="milliseconds">延时时间（毫秒）</param>
        /// <returns>自旋次数</returns>
        private static int CalculateSpinCount(int milliseconds)
        {
            // Example: 5 ms gives 1000 spins per batch, 50 ms gives 500 and 500 ms gives 100, so
            // longer delays reach the after-batch clock check and the yield decision sooner.
            if (milliseconds <= 10)
            {
                // 短延时
                return 1000;
            }
            else if (milliseconds <= 100)
            {
                // 中等延时
                return 500;
            }
            else
            {
                // 长延时
                return 100;
            }
        }

        /// <summary>
        /// 绝对精确的忙等待（无系统调用）
        /// 提供最高精度的延时，但会占用CPU资源
        /// 或在系统调度延迟敏感的场景使用
        /// </summary>
        /// <param name="milliseconds">需要延时的毫秒数（1-1000）</param>
        /// <exception cref="ArgumentException">当延时时间不在有效范围内时抛出</exception>
        public static void BusyWait(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > 1000)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds), "延时时间必须在1-1000毫秒之间");
            }
            
            // Never yields or sleeps, so the thread keeps its core until the whole-millisecond
            // target is reached; the clock is read after every SpinWait(100).
            long start = GetTimestamp();
            long target = start + milliseconds;
            
            // 持续忙等待直到达到目标时间
            // 这种方法会占用大量CPU，但提供最高精度
            while (GetTimestamp() < target)
            {
                Thread.SpinWait(100);
                
                // 内存屏障确保读取的是最新值
                // 防止编译器优化导致的局部缓存问题
                Thread.MemoryBarrier();
            }
        }

        /// <summary>
        /// 自适应精度延时
        /// 根据延时长度动态调整等待策略，平衡精度和性能
        /// 适用于一般场景，是推荐的默认实现
        /// </summary>
        /// <param name="milliseconds">需要延时的毫秒数（1-1000）</param>
        /// <exception cref="ArgumentException">当延时时间不在有效范围内时抛出</exception>
        public static void AdaptiveDelay(int milliseconds)
        {
            if (milliseconds < 1 || milliseconds > 1000)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds), "延时时间必须在1-1000毫秒之间");
            }
            
            // 获取起始时间和单核判断结果
            long start = GetTimestamp();
            long target = start + milliseconds;
            // Read once per call; on a single-core machine every pass with more than 5 ms left
            // sleeps rather than yields.
            bool isSingleCore = Environment.ProcessorCount == 1;
            
            // 自适应延时主循环
            while (true)
            {
                long current = GetTimestamp();
                
                // 检查是否已达到目标时间
                if (current >= target)
                {
                    return;
                }
                
                // Example: a 30 ms delay sleeps 1 ms at a time until 20 ms remain, then yields
                // until 5 remain, then spins until the target.
                long remaining = target - current;
                
                // 根据剩余时间长度选择不同的等待策略
                if (remaining > 5) // 大于5ms的剩余时间
                {
                    // 在单核系统上，Sleep(1)可能实际等待更长，所以要谨慎使用
                    // Sleep会让线程主动让出CPU，适合长时间等待
                    if (isSingleCore || remaining > 20)
                    {
                        Thread.Sleep(1); // 长时间等待使用Sleep
                    }
                    else
                    {
                        Thread.Yield(); // 短时间主动让出CPU，允许其他线程运行
                    }
                }
                else // 5ms以内的剩余时间
                {
                    // 使用忙等待
                    Thread.SpinWait(100);
                }
            }
        }

        /// <summary>
        /// 支持取消操作的精确延时
        /// 允许在等待过程中中断操作，提高响应性
        /// </summary>
        /// <param name="milliseconds">需要延时的毫秒数（1-1000）</param>
        /// <param name="cancellationToken">用于取消操作的取消令牌</param>
        /// <returns>如果正常完成返回true，如果被取消返回false</returns>
        /// <exception cref="ArgumentException">当延时时间不在有效范围内时抛出</exception>
        public static bool SpinWaitWithCancellation(int milliseconds, CancellationToken cancellationToken)
        {
            if (milliseconds < 1 || milliseconds > 1000)
            {
                throw new ArgumentOutOfRangeException(nameof(milliseconds), "延时时间必须在1-1000毫秒之间");
            }
            
            // Unlike the other methods it reports cancellation through its result instead of
            // throwing, and it never yields or sleeps.
            long start = GetTimestamp();
            long target = start + milliseconds;
            
            while (true)
            {
                // 检查取消请求
                if (cancellationToken.IsCancellationRequested)
                {
                    // The token is checked before the clock on each pass, so a request that
                    // arrives just as the target is reached still returns false.
                    return false; // 操作被取消
                }
                
                long current = GetTimestamp();
                
                // 检查是否已完成延时
                if (current >= target)
                {
                    return true; // 正常完成
                }
                
                long remaining = target - current;
                
                // 如果剩余时间很短，继续忙等待
                if (remaining <= 2)
                {
                    // 对于很短的剩余时间，使用极细粒度的忙等待
                    Thread.SpinWait(10);
                }
                else
                {
                    // 对于较长的剩余时间，使用适度的自旋等待
                    Thread.SpinWait(100);
                }
            }
        }
    }
}
