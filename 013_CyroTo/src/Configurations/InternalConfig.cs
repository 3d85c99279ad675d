namespace CyroTo.Configurations
{
    /// <summary>
    /// 内部配置
    /// </summary>
    public class InternalConfig
    {
        /// <summary>
        /// 系统语言
        /// </summary>
        public string Lang { get; set; }
    }
}
