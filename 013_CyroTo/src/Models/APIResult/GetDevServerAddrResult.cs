/*
 * Reply pairing one server URL, read from url, with the serial numbers of the devices listed under
 * deviceNos.
 */
using Newtonsoft.Json;

namespace CyroTo.Models.APIResult
{
    public class GetDevServerAddrResult
    {
        /// <summary>
        /// 链接地址
        /// </summary>
        [JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// 设备SN
        /// </summary>
        [JsonProperty("deviceNos")]
        public string[] DeviceNos { get; set; }
    }
}
