// Stand-in for MQTTnet 3.x MqttFactory (MQTTnet): creates the client.
using MQTTnet.Client;

namespace MQTTnet
{
    public class MqttFactory
    {
        public IMqttClient CreateMqttClient() => new MqttClient();
    }
}
