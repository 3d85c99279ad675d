// Stand-in for MQTTnet 3.x MqttTopicFilter (MQTTnet): one topic of a subscription.
using MQTTnet.Protocol;

namespace MQTTnet
{
    public class MqttTopicFilter
    {
        public string Topic { get; set; }

        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }
}
