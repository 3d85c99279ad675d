using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyroTo.Models.APIResult
{
    /// <summary>
    /// A raw device message. C is kept as a JContainer so each command can parse its own payload,
    /// and E is the error code.
    /// </summary>
    public class MqttMessage
    {
        /// <summary>
        /// 来源设备
        /// </summary>
        [JsonProperty("f")]
        public string F { get; set; }

        /// <summary>
        /// 返回数据包
        /// </summary>
        [JsonProperty("c")]
        public JContainer C { get; set; }

        /// <summary>
        /// 错误码
        /// </summary>
        [JsonProperty("e")]
        public long E { get; set; }

        /// <summary>
        /// 指令
        /// </summary>
        [JsonProperty("i")]
        public string I { get; set; }
    }
}
