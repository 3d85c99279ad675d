/*
 * Marks a device as offline or online; Offline is the default value 0.
 */
namespace CyroTo.Events
{
    public enum DeviceMqttMessageStatus
    {
        Offline,
        Online,
    }
}
