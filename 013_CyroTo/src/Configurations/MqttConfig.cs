namespace CyroTo.Configurations
{
    /// <summary>
    /// Null means no choice has been made, so the caller decides the default.
    /// </summary>
    public class MqttConfig
    {
        /// <summary>
        /// <para>设置动态订阅物理设备<br/></para>
        /// ========<br/>
        /// P.S.<br/>
        /// <b>迭代前 && 服务端没有关闭自动转发 && 自动订阅</b><br/>
        /// 这样可以可以订阅到比较完整的设备列表
        /// </summary>
        public bool? DynamicSubscribe { get; set; } = null;
    }
}
