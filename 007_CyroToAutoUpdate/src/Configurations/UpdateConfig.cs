using Newtonsoft.Json;

namespace CyroTo.AutoUpdate.Configurations
{
    /// <summary>
    /// Read from JSON by the short JsonProperty keys, not the property names, so renaming a
    /// property is harmless but changing a key breaks existing config files.
    /// </summary>
    public class UpdateConfig
    {
        /// <summary>
        /// 自动更新总开关
        /// </summary>
        [JsonProperty("en")]
        public bool Enable { get; set; }
        /// <summary>
        /// Api路径
        /// </summary>
        [JsonProperty("api")]
        public string ApiPath { get; set; }


        /// <summary>
        /// 是否需要凭据验证
        /// </summary>
        [JsonProperty("credential")]
        public bool Credential { get; set; }

        /// <summary>
        /// Ftp用户名
        /// </summary>
        [JsonProperty("ftpuser")]
        public string FtpUser { get; set; }

        /// <summary>
        /// Ftp密码
        /// </summary>
        [JsonProperty("ftppwd")]
        public string FtpPwd { get; set; }
    }
}
