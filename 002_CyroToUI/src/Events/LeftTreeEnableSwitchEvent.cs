/*
 * Prism pub-sub event with a plain EventArgs payload, so subscribers receive no data.
 */
using Prism.Events;
using System;

namespace CyroTo.UI.Events
{
    public class LeftTreeEnableSwitchEvent : PubSubEvent<EventArgs>
    {
    }
}
