/*
 * Turns an IMetricProvider into one InfluxDB 2.x line-protocol record and posts it synchronously
 * to the write endpoint with token authorization. Upload does nothing when the options are
 * disabled or the metric is null, and any exception from building or sending is swallowed unless
 * SilentFail is false.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Tools.CQ.LI.interfaces;

namespace Tools.CQ.LI.Service
{
    /// <summary>
    /// 极简 InfluxDB 2.x HTTP 行协议上传器
    /// 传入即用，无第三方依赖，上传失败可静默吞异常
    /// </summary>
    public class InfluxV2UploadService
    {
        private readonly InfluxV2Options _opt;
        public InfluxV2UploadService(InfluxV2Options opt) => _opt = opt;

        public void Upload(IMetricProvider metric)
        {
            if (!_opt.Enabled || metric == null) return;
            try
            {
                string line = BuildLine(metric); // 转成行协议
                Post(line);                      // 同步发送
            }
            catch
            {
                // 不阻断主流程
                if (!_opt.SilentFail) throw;
            }
        }

        private void Post(string line)
        {
            // InfluxDB 2.x 写入地址：/api/v2/write?org=XXX&bucket=YYY&precision=ns
            var url = $"{_opt.Url}/api/v2/write?org={_opt.Org}&bucket={_opt.Bucket}&precision=ns";
            var buf = Encoding.UTF8.GetBytes(line);

            #pragma warning disable SYSLIB0014
            var http = (HttpWebRequest)WebRequest.Create(url);
            http.Method = "POST";
            http.ContentType = "text/plain";
            http.Headers["Authorization"] = $"Token {_opt.Token}";
            http.ContentLength = buf.Length;
            using (var rs = http.GetRequestStream())
                rs.Write(buf, 0, buf.Length);
            // GetResponse throws a WebException for a non-success status, so a rejected write
            // reaches Upload's catch just like a network failure; the response is disposed at once
            // without being read.
            using (http.GetResponse()) { }
            #pragma warning restore SYSLIB0014
        }

        /// <summary>
        /// 生成 InfluxDB 2.x 行协议
        /// 格式：measurement,tag=val,tag2=val2 f1=1,f2=2 timestamp
        /// 纳秒时间戳拼 000000
        /// </summary>
        private static string BuildLine(IMetricProvider metric)
        {
            var sb = new StringBuilder();
            sb.Append(metric.Measurement);

            // 标签
            foreach (var kv in metric.Tags)
                sb.Append(',').Append(kv.Key).Append('=').Append(kv.Value);
            // With no tags the measurement is followed straight by this space; fields are
            // comma-joined with none before the first.
            sb.Append(' ');

            // 字段
            var first = true;
            foreach (var kv in metric.Fields)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(kv.Key).Append('=').Append(FormatValue(kv.Value));
            }

            // 纳秒时间戳
            sb.Append(' ').Append(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1_000_000);
            // The timestamp is whole milliseconds scaled to nanoseconds to match precision=ns in
            // Post, e.g. 5 ms becomes 5,000,000 ns.
            return sb.ToString();
        }

        private static string FormatValue(object v)
        {
            // A long gets the i suffix and is stored as an integer; an int is written bare, which
            // line protocol reads as a float; floats and doubles use invariant culture for a '.'
            // decimal point; anything else is written as a quoted string. ProductStatistics sends
            // only floats and longs.
            return v switch
            {
                int i => i.ToString(),
                long l => l + "i",
                float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
                double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bool b => b ? "true" : "false",
                _ => $"\"{v}\""
            };
        }
    }
}
