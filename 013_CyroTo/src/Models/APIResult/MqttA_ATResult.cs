using Newtonsoft.Json;

namespace CyroTo.Models.APIResult
{
    /// <summary>
    /// 云盒透传数据模块回复LOG命令格式
    /// </summary>
    public class MqttA_ATResult
    {
        /// <summary>
        /// 用户发送内容
        /// </summary>
        [JsonProperty("c")]
        public string C { get; set; }

        /// <summary>
        /// 模块响应内容
        /// </summary>
        [JsonProperty("r")]
        public string R { get; set; }
    }
}
