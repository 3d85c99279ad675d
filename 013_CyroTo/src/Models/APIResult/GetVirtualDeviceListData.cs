using Newtonsoft.Json;

namespace CyroTo.Models.APIResult
{
    /// <summary>
    /// One virtual device entry with its id, name, serial number and MAC.
    /// </summary>
    public class GetVirtualDeviceListData
    {
        /// <summary>
        /// Dev_ID
        /// </summary>
        [JsonProperty("devid")]
        public string Devid { get; set; }

        /// <summary>
        /// Dev_名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// 设备序列号
        /// </summary>
        [JsonProperty("sn")]
        public string Sn { get; set; }

        /// <summary>
        /// 设备MAC
        /// </summary>
        [JsonProperty("mac")]
        public string Mac { get; set; }
    }
}
