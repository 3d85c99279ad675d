// Stand-in for MQTTnet 3.x MqttClientExtensions (MQTTnet.Client): the short forms the project calls.
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Subscribing;
using MQTTnet.Client.Unsubscribing;
using MQTTnet.Protocol;

namespace MQTTnet.Client
{
    /// <summary>
    /// These forms do not check for a null client: here a null client fails with
    /// NullReferenceException, while MQTTnet's extensions throw ArgumentNullException.
    /// </summary>
    public static class MqttClientExtensions
    {
        public static Task<MqttClientSubscribeResult> SubscribeAsync(this IMqttClient client, string topic, MqttQualityOfServiceLevel qualityOfServiceLevel = MqttQualityOfServiceLevel.AtMostOnce)
        {
            return client.SubscribeAsync(new MqttTopicFilter { Topic = topic, QualityOfServiceLevel = qualityOfServiceLevel });
        }

        public static Task<MqttClientSubscribeResult> SubscribeAsync(this IMqttClient client, params MqttTopicFilter[] topicFilters)
        {
            return client.SubscribeAsync(new MqttClientSubscribeOptions { TopicFilters = topicFilters.ToList() }, CancellationToken.None);
        }

        public static Task<MqttClientUnsubscribeResult> UnsubscribeAsync(this IMqttClient client, params string[] topicFilters)
        {
            return client.UnsubscribeAsync(new MqttClientUnsubscribeOptions { TopicFilters = topicFilters.ToList() }, CancellationToken.None);
        }

        public static Task DisconnectAsync(this IMqttClient client)
        {
            return client.DisconnectAsync(new MqttClientDisconnectOptions(), CancellationToken.None);
        }
    }
}
