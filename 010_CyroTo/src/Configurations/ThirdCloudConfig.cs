/*
 * Both JSON keys, enable and path, are nullable and stay null when absent.
 */
using Newtonsoft.Json;

namespace CyroTo.Configurations
{
    public class ThirdCloudConfig
    {
        [JsonProperty("enable")]
        public bool? Enable { get; set; }

        [JsonProperty("path")]
        public string? Path { get; set; }
    }
}
