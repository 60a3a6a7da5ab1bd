/*
 * Holds production counters and cycle timings for one machine, derived on each SetData call: a
 * running mean cycle, instant UPH from the latest cycle, a recent UPH over the last recentCount
 * cycles, and an average UPH from the mean. Every change goes through SetField, which raises
 * PropertyChanged only when a value differs. SetData ends by persisting the object to dataFilePath
 * through SaveDataSafe, and LoadData reads that file back into the persisted properties.
 * Measurement, Tags and Fields expose the values as an IMetricProvider for InfluxV2UploadService.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Tools.CQ.LI.interfaces;

namespace Tools.CQ.LI.Maths
{
    /// <summary>
    /// 产量统计类,统计产量信息,处理信息并写入文件
    /// 产量数量统计
    /// 测试时间
    /// 节拍时间
    /// 不良数量
    /// 良率
    /// UPH，UPH信息,瞬时UPH信息和平均UPH信息
    /// 需要统计的数据
    /// 每天的UPH和总数量，每小时的UPH和总数量
    /// </summary>
    public class ProductStatistics : INotifyPropertyChanged,IMetricProvider
    {
        #region 属性变更通知

        /// <summary>
        /// 属性变更通知接口实现
        /// 用于UI绑定和属性监控
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// 触发属性变更通知
        /// 当属性发生变化时自动调用
        /// </summary>
        /// <param name="propertyName">变更的属性名称</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 设置属性值并触发变更通知
        /// 自动获取调用方属性名，避免硬编码字符串
        /// </summary>
        /// <typeparam name="T">属性类型</typeparam>
        /// <param name="field">属性字段引用</param>
        /// <param name="value">新属性值</param>
        /// <param name="propertyName">属性名称（自动获取）</param>
        /// <returns>值是否发生变化</returns>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Uses the type's default equality, so an equal value returns false without raising
            // PropertyChanged.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
                
            field = value;  // 更新字段值
            OnPropertyChanged(propertyName);  // 触发变更通知
            return true;
        }


        #region 属性

        /// <summary>
        /// 数据文件路径
        /// </summary>
        public static string dataFilePath = "energy_statistics.json";

        private float _averagePeriod;

        /// <summary>
        /// 平均节拍
        /// </summary>
        [JsonProperty]
        public float AveragePeriod
        {
            get { return _averagePeriod; }

            // The [JsonProperty] attribute on the property lets Json.NET assign through this
            // private setter when LoadData deserializes; CurrentUPH and RecentUph lack it.
            private set { SetField(ref _averagePeriod, value); }
        }
        private float _currentUph;

        /// <summary>
        /// 瞬时uph
        /// </summary>
        public float CurrentUPH
        {
            get { return _currentUph; }

            private set
            {
                SetField(ref _currentUph, value);
            }
        }


        private float _cycleTime;

        /// <summary>
        /// 产品测试周期
        /// </summary>
        [JsonProperty]
        public float CycleTime
        {
            get { return _cycleTime; }

            private set { SetField(ref _cycleTime, value); }
        }

        /// <summary>
        /// Each read calls ToJson and returns a new dictionary holding the current values.
        /// </summary>
        public IDictionary<string, object> Fields => this.ToJson();   // 动态字段

        private long _goCount;

        /// <summary>
        /// 优品数量
        /// </summary>
        [JsonProperty]
        public long GoCount
        {
            get { return _goCount; }

            private set { SetField(ref _goCount, value); }
        }
        private string _measurement = "product_statistics";
        public string Measurement => _measurement;

        private float _movingTime;

        /// <summary>
        /// 物料搬运时间
        /// </summary>
        [JsonProperty]
        public float MovingTime
        {
            get { return _movingTime; }

            private set { SetField(ref _movingTime, value); }
        }


        private long _planCount;

        /// <summary>
        /// 计划数量
        /// </summary>
        [JsonProperty]
        public long PlanCount
        {
            get { return _planCount; }

            private set { SetField(ref _planCount, value); }
        }

        private float _recentUph;

        /// <summary>
        /// 最近数量UPH单位均值
        /// </summary>
        public float RecentUph
        {
            get { return _recentUph; }

            private set
            {
                SetField(ref _recentUph, value);
            }
        }
        private IDictionary<string, string> _tags;
        public IDictionary<string, string> Tags => _tags;

        private float _testingTime;

        /// <summary>
        /// 测试时间
        /// </summary>
        [JsonProperty]
        public float TestingTime
        {
            get { return _testingTime; }

            private set { SetField(ref _testingTime, value); }
        }

        private long _totalCount;

        /// <summary>
        /// 测试总数
        /// </summary>
        [JsonProperty]
        public long TotalCount
        {
            get { return _totalCount; }

            private set { SetField(ref _totalCount, value); }
        }
        private float _unitsPerHour;

        /// <summary>
        /// 平均UPH
        /// </summary>
        [JsonProperty]
        public float UnitsPerHour
        {
            get { return _unitsPerHour; }

            private set { SetField(ref _unitsPerHour, value); }
        }


        #endregion

        #region 方法

        public ProductStatistics()
        {
            // Tags carries a single entry, the host's machine name, fixed at construction.
            _tags = new Dictionary<string, string> { ["machine"] = Environment.MachineName };
        }

        /// <summary>
        /// 最近节拍统计的数量
        /// </summary>
        public static int recentCount = 5;
        /// <summary>
        /// Holds at most recentCount cycle times, oldest first; as a private field it is neither
        /// saved nor loaded, so RecentUph restarts from the next SetData after a reload.
        /// </summary>
        private readonly Queue<float> recentCycles = new Queue<float>();


        /// <summary>
        /// 加载保存的测试报告文件
        /// </summary>
        public void LoadData()
        {
            // A missing file or null result leaves every value as it is; otherwise the eight
            // persisted values are copied through their setters, raising PropertyChanged for each
            // that changes. CurrentUPH and RecentUph are not restored.
            if (File.Exists(dataFilePath))
            {
                var json = File.ReadAllText(dataFilePath);
                var statistics = JsonConvert.DeserializeObject<ProductStatistics>(json);

                if (statistics != null)
                {
                    AveragePeriod = statistics.AveragePeriod;
                    UnitsPerHour = statistics.UnitsPerHour;
                    CycleTime = statistics.CycleTime;
                    TestingTime = statistics.TestingTime;
                    MovingTime = statistics.MovingTime;
                    TotalCount = statistics.TotalCount;
                    GoCount = statistics.GoCount;
                    PlanCount = statistics.PlanCount;
                }
            }
        }

        /// <summary>
        /// 保存测试报告统计
        /// </summary>
        public void SaveData()
        {
            // Serializes every public property, including the computed Fields, Tags and
            // Measurement, in indented form; SetData uses SaveDataSafe instead.
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(dataFilePath, json);
        }

        public void SaveDataSafe()
        {
            // 关键：WriteThrough用于确保数据写入磁盘
            var json = JsonConvert.SerializeObject(this, Formatting.None);
            string tempPath = dataFilePath + ".tmp";

            // 先用FileStream创建临时文件
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            // WriteThrough and Flush(flushToDisk: true) push the bytes past the OS cache before
            // the move, and FileShare.None keeps other opens off the temporary file meanwhile;
            // File.Move with overwrite true then replaces any existing data file.
            using (var fs = new FileStream(tempPath, FileMode.Create,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(flushToDisk: true); // 强制刷新
            }

            // 用临时文件替换数据文件（重命名，不会留下写了一半的文件）
            File.Move(tempPath, dataFilePath, true);
        }

        /// <summary>
        /// 增加产品数量统计
        /// </summary>
        /// <param name="total"></param>
        /// <param name="goCount"></param>
        /// <param name="testing"></param>
        /// <param name="cycle"></param>
        public void SetData(int total, int goCount, long testing, long cycle)
        {
            // total and goCount replace the stored counts rather than adding to them, so the
            // caller passes running totals; the incremental mean below expects total to include
            // this cycle.
            CycleTime = cycle;
            TestingTime = testing;
            GoCount = goCount;
            TotalCount = total;

            // Incremental mean: with average 100, a new cycle of 130 and total 4, the average
            // becomes 107.5.
            if (total > 0)
                AveragePeriod += (cycle - AveragePeriod) / total;
            // 3,600,000 is the milliseconds in an hour, so cycle is taken as milliseconds; e.g. a
            // 1200 ms cycle gives 3000 UPH. A zero cycle leaves CurrentUPH unchanged.
            if (cycle > 0)
                CurrentUPH = 3600000f / cycle; // 每小时放产品数量

            recentCycles.Enqueue(cycle); // 一次只接收一个，出一个

            // 保持队列长度
            if (recentCycles.Count > recentCount)
                recentCycles.Dequeue();

            // Example with recentCount 5: cycles 1000, 1000, 1000, 1000 and 2000 average 1200,
            // giving RecentUph 3000. The queue drops one item per call, so lowering recentCount
            // shortens it by one per call.
            var recentAverage = recentCycles.Average(); // 平均值
            if (recentAverage > 0)
                RecentUph = 3600000f / recentAverage;

            // Uses the AveragePeriod just updated, so UnitsPerHour follows the running mean: a
            // mean of 1500 ms gives 2400.
            if (total > 0)
                UnitsPerHour = 3600000f / AveragePeriod;

            // Worked from the stored float properties as the part of the cycle not spent testing:
            // cycle 1200 and testing 900 give 300.
            MovingTime = CycleTime - TestingTime;
            // Writes the file on every call, so each unit costs one write-through disk write.
            this.SaveDataSafe();
        }

        /// <summary>
        /// 安全的指标生成
        /// Fields 仅含 float/long
        /// Tags 仅含 string
        /// </summary>
        public IDictionary<string, object> ToJson()
            => new Dictionary<string, object>
            {
                ["AveragePeriod"] = AveragePeriod,
                ["UnitsPerHour"] = UnitsPerHour,
                ["CurrentUPH"] = CurrentUPH,
                ["RecentUph"] = RecentUph,
                ["CycleTime"] = CycleTime,
                ["TestingTime"] = TestingTime,
                ["MovingTime"] = MovingTime,
                ["TotalCount"] = TotalCount,
                ["GoCount"] = GoCount,
                ["PlanCount"] = PlanCount,
            };

        #endregion
    }
}
