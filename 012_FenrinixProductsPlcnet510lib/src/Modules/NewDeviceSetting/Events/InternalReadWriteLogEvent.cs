namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Events
{
    /// <summary>
    ///  日志输出事件
    /// </summary>
    class InternalReadWriteLogEvent : Prism.Events.PubSubEvent<CyroTo.UI.Events.Logs.EventBasedLogEventArgs>
    {
    }
}
