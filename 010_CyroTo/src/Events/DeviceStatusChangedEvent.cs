/*
 * Prism event, published through the IEventAggregator singleton, that reports a device's MQTT
 * status change; the args carry the device's Sn, its name and the new status.
 */
using Prism.Events;

namespace CyroTo.Events
{
    public class DeviceStatusChangedEvent : PubSubEvent<DeviceStatusChangedEventArgs>
    {
    }

    public class DeviceStatusChangedEventArgs
    {
        public DeviceStatusChangedEventArgs(string deviceId, string deviceName, DeviceMqttMessageStatus status)
        {
            Sn = deviceId;
            DeviceName = deviceName;
            Status = status;
        }

        public string Sn { get; }//使用Sn而不是deviceId是因为教材特殊设备类型Sn无id，可拿名区分

        public string DeviceName { get; }

        public DeviceMqttMessageStatus Status { get; }
    }
}
