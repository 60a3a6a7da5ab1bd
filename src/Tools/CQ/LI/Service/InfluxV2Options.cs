namespace Tools.CQ.LI.Service
{
    /// <summary>
    /// InfluxDB v2 连接配置
    /// </summary>
    public class InfluxV2Options
    {
        /// <summary>是否启用上传</summary>
        public bool Enabled { get; set; }

        /// <summary>服务地址，如 http://127.0.0.1:8086 末尾不要加斜杠</summary>
        public string Url { get; set; } = "http://localhost:8086";

        /// <summary>组织名</summary>
        public string Org { get; set; }

        /// <summary>数据桶名</summary>
        public string Bucket { get; set; }

        /// <summary>API 写入令牌</summary>
        public string Token { get; set; }

        /// <summary>上传失败时是否静默吞异常，true=吞，false=抛</summary>
        public bool SilentFail { get; set; } = true;
    }
}
