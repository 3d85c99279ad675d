// Stand-in for the MQTTnet 3.x publish/subscribe/unsubscribe options and results
// (MQTTnet.Client.Publishing, .Subscribing, .Unsubscribing).
using System.Collections.Generic;

namespace MQTTnet.Client.Publishing
{
    public class MqttClientPublishResult
    {
    }
}

namespace MQTTnet.Client.Subscribing
{
    public class MqttClientSubscribeOptions
    {
        public List<MqttTopicFilter> TopicFilters { get; set; } = new List<MqttTopicFilter>();
    }

    /// <summary>
    /// Has no Items in this stub, unlike MQTTnet's, which lists a result for each filter.
    /// </summary>
    public class MqttClientSubscribeResult
    {
    }
}

namespace MQTTnet.Client.Unsubscribing
{
    public class MqttClientUnsubscribeOptions
    {
        public List<string> TopicFilters { get; set; } = new List<string>();
    }

    public class MqttClientUnsubscribeResult
    {
    }
}
