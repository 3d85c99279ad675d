using Newtonsoft.Json;
using System;

namespace CyroTo.Configurations
{
    /// <summary>
    /// 代理服务器信息
    /// </summary>
    public class ProxyConfig
    {
        /// <summary>
        /// An unset Enable counts as disabled.
        /// </summary>
        [JsonIgnore]
        public bool ProxyEnable => Enable.GetValueOrDefault();

        /// <summary>
        /// 是否开启代理
        /// </summary>
        public bool? Enable { get; set; }

        /// <summary>
        /// 代理地址
        /// </summary>
        public Uri Http { get; set; }
    }
}
