/*
 * Maps the JSON fields sub, uid, exp and iat onto one string and three long properties through
 * Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace EltaTia.Devices.Models
{
    public class TokenResult
    {
        [JsonProperty("sub")]
        public string Sub { get; set; }

        [JsonProperty("uid")]
        public long Uid { get; set; }

        [JsonProperty("exp")]
        public long Exp { get; set; }

        [JsonProperty("iat")]
        public long Iat { get; set; }
    }
}
