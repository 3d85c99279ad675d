/*
 * Prism pub-sub event carrying EventBasedLogEventArgs; it is internal, so only this assembly can
 * publish or subscribe to it.
 */
using Prism.Events;
using CyroTo.UI.Events.Logs;

namespace Fenrinix.Products.Plcnet510lib.Modules.DeviceSetting.Events;

internal class InternalReadWriteLogEvent : PubSubEvent<EventBasedLogEventArgs>
{
    public InternalReadWriteLogEvent()
    {
    }
}
