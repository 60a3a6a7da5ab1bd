using System.Collections.Generic;

namespace Tools.CQ.LI.interfaces
{
    /// <summary>
    /// 可上传指标统一接口
    /// 需要上传的数据实现此接口
    /// </summary>
    public interface IMetricProvider
    {
        /// <summary> 指标名，如 product_statistics </summary>
        string Measurement { get; }

        /// <summary> 不可变标签，作为建表索引 </summary>
        IDictionary<string, string> Tags { get; }

        /// <summary> 动态字段，随实验数据而变 </summary>
        IDictionary<string, object> Fields { get; }
    }
}
