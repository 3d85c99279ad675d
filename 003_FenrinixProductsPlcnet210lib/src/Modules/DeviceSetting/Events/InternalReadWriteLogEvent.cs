/*
 * Declares a Prism pub/sub event carrying EventBasedLogEventArgs. It is internal, so only this
 * library can publish or subscribe through the type.
 */
using Prism.Events;
using CyroTo.UI.Events.Logs;

namespace Fenrinix.Products.Plcnet210lib.Modules.DeviceSetting.Events
{
    internal class InternalReadWriteLogEvent : PubSubEvent<EventBasedLogEventArgs>
    {
    }
}
