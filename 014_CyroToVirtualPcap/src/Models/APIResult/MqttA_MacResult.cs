using Newtonsoft.Json;

namespace CyroTo.VirtualPcap.Models.APIResult
{
    /// <summary>
    /// Reply to the mac command: the address and netmask the gateway gives this PC's adapter.
    /// </summary>
    public class MqttA_MacResult
    {
        [JsonProperty("ipaddr")] public string Ipaddr { get; set; }
        [JsonProperty("netmask")] public string Netmask { get; set; }
    }
}
