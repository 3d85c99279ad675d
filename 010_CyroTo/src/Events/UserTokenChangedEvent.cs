/*
 * Signals a user token change; the plain EventArgs payload carries no token.
 */
using Prism.Events;
using System;

namespace CyroTo.Events
{
    public class UserTokenChangedEvent : PubSubEvent<EventArgs>
    {
    }
}
