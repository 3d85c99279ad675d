/*
 * JSON shape of a T command reply with cmd, type, appTag and time_s fields.
 */
using Newtonsoft.Json;

namespace CyroTo.Models.APIResult
{
    /// <summary>
    /// 云盒透传数据模块回复T命令格式
    /// </summary>
    public class MqttA_TResult
    {
        /// <summary>
        /// Newtonsoft.Json uses this parameterless constructor when deserializing, then fills each
        /// property from its JsonProperty name.
        /// </summary>
        public MqttA_TResult()
        {
        }

        public MqttA_TResult(int cmd, int type, string appTag, int time_s)
        {
            Cmd = cmd;
            Type = type;
            AppTag = appTag;
            Time_s = time_s;
        }

        [JsonProperty("cmd")]
        public int Cmd { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("appTag")]
        public string AppTag { get; set; }

        [JsonProperty("time_s")]
        public int Time_s { get; set; }
    }
}
