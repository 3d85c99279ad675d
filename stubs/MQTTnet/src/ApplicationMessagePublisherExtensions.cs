// Stand-in for MQTTnet 3.x ApplicationMessagePublisherExtensions (MQTTnet): the publish form without a token.
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Client.Publishing;

namespace MQTTnet
{
    public static class ApplicationMessagePublisherExtensions
    {
        public static Task<MqttClientPublishResult> PublishAsync(this IMqttClient client, MqttApplicationMessage applicationMessage)
        {
            return client.PublishAsync(applicationMessage, CancellationToken.None);
        }
    }
}
