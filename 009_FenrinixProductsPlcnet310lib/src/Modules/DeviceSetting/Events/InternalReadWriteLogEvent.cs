using Prism.Events;
using CyroTo.UI.Events.Logs;

namespace Fenrinix.Products.Plcnet310lib.Modules.DeviceSetting.Events
{
    /// <summary>
    /// 此Log消息，不直接输出到界面，只用来内部报告当前读写情况
    /// <para>进行了日志信息的路由之后，所有的Log消息通过<see cref="GlobalLogEvent"/>输出到界面，</para>
    /// <para>设备内部读写error将一律不会输出到界面</para>
    /// </summary>
    internal class InternalReadWriteLogEvent : PubSubEvent<EventBasedLogEventArgs>
    {
    }
}
