/*
 * MAC command reply that adds the innerIpAddr field to the base result.
 */
using Newtonsoft.Json;
using CyroTo.VirtualPcap.Models.APIResult;

namespace CyroTo.Usbip.Models.APIResult
{
    public class MqttU_MacResult : MqttA_MacResult
    {
        [JsonProperty("innerIpAddr")] public string InnerIpAddr { get; set; }
    }
}
