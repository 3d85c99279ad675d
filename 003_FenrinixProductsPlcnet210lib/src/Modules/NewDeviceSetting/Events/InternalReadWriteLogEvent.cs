/*
 * Defines an assembly-internal Prism pub/sub event carrying EventBasedLogEventArgs payloads.
 */
using Prism.Events;

using CyroTo.UI.Events.Logs;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Events
{
    internal class InternalReadWriteLogEvent : PubSubEvent<EventBasedLogEventArgs>
    {
        public InternalReadWriteLogEvent()
        {
        }
    }
}
