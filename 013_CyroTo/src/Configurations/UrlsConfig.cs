namespace CyroTo.Configurations
{
    /// <summary>
    /// UseNewDevsApi defaults to true when it is missing from the settings.
    /// </summary>
    public class UrlsConfig
    {
        /// <summary>
        /// 云端API地址
        /// </summary>
        public string CloudAPI { get; set; }
        /// <summary>
        /// 账号服务器地址
        /// </summary>
        public string CertAPI { get; set; }
        /// <summary>
        /// 云盒API地址
        /// </summary>
        public string HubAPI { get; set; }
        /// <summary>
        /// 使用新的API获取设备列表 （NEW）
        /// </summary>
        public bool UseNewDevsApi { get; set; } = true;
    }
}
