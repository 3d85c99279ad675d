// Stand-in for MQTTnet 3.x MqttQualityOfServiceLevel (MQTTnet.Protocol).
namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}
