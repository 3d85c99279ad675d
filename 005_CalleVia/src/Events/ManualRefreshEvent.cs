/*
 * Prism pub/sub event with no payload, published to request a manual refresh.
 */
using Prism.Events;

namespace CalleVia.Events
{
    public class ManualRefreshEvent : PubSubEvent
    {
    }
}
