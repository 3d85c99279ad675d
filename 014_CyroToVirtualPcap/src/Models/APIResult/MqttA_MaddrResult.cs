using Newtonsoft.Json;

namespace CyroTo.VirtualPcap.Models.APIResult
{
    /// <summary>
    /// Reply to the maddr command: the "M" broker that carries the adapter's frames.
    /// </summary>
    public class MqttA_MaddrResult
    {
        [JsonProperty("cmd")] public int Cmd { get; set; }
        [JsonProperty("appTag")] public string AppTag { get; set; }
        [JsonProperty("iptype")] public string Iptype { get; set; }
        [JsonProperty("mipaddr")] public string Mipaddr { get; set; }
        [JsonProperty("mport")] public int Mport { get; set; }
    }
}
