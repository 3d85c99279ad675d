/*
 * Prism pub/sub event carrying UpdateCheckedEventArgs, visible only inside this assembly.
 */
using Prism.Events;

namespace CalleVia.Events
{
    class UpdateCheckedEvent : PubSubEvent<UpdateCheckedEventArgs>
    {
    }
}
