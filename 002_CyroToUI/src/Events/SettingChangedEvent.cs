/*
 * Prism pub/sub event for a settings change; its argument carries no data.
 */
using Prism.Events;

namespace CyroTo.UI.Events
{
    public class SettingChangedEvent : PubSubEvent<SettingChangedEventArgs> { }
    public class SettingChangedEventArgs
    {
        public SettingChangedEventArgs()
        {
        }
    }
}
