using Newtonsoft.Json;

namespace CyroTo.Configurations
{
    /// <summary>
    /// 同一网络广播事件配置
    /// </summary>
    public class BroadcastConfig
    {
        /// <summary>
        /// 控制端口
        /// </summary>
        [JsonProperty("port")]
        public int? Port { get; set; }

        /// <summary>
        /// 本地端口
        /// </summary>
        [JsonProperty("local_port")]
        public int? LocalPort { get; set; }

        /// <summary>
        /// 指令关键字
        /// </summary>
        [JsonProperty("keyword")]
        public string Keyword { get; set; }
    }
}
