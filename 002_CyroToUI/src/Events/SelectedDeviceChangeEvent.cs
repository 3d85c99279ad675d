/*
 * Prism pub-sub event that hands subscribers a SelectedDeviceChangeEventArgs payload.
 */
using Prism.Events;

namespace CyroTo.UI.Events
{
    public class SelectedDeviceChangeEvent : PubSubEvent<SelectedDeviceChangeEventArgs>
    {
    }
}
