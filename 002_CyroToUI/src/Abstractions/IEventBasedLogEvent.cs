/*
 * Declares one method that publishes a finished log-event payload.
 */
using CyroTo.UI.Events.Logs;

namespace CyroTo.UI.Abstractions
{
    public interface IEventBasedLogEvent
    {
        void Publish(EventBasedLogEventArgs payload);
    }
}
