/*
 * Prism event that broadcasts a new MQTT connection status through the event aggregator; the args
 * hold only that status.
 */
using Prism.Events;

namespace CyroTo.Events
{
    public class MqttConnectStatusChangedEvent : PubSubEvent<MqttConnectStatusChangedEventArgs>
    {
    }

    public class MqttConnectStatusChangedEventArgs
    {
        public MqttConnectStatusChangedEventArgs(MqttConnectedStatus mqttConnectedStatus)
        {
            MqttConnectedStatus = mqttConnectedStatus;
        }

        public MqttConnectedStatus MqttConnectedStatus { get; }
    }
}
