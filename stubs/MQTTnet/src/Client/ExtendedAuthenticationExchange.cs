// Stand-in for MQTTnet 3.x MqttExtendedAuthenticationExchangeData (MQTTnet.Client.ExtendedAuthenticationExchange):
// MQTT 5 AUTH data, named by IMqttClient; MQTT 3.1.1 has no AUTH packet.
namespace MQTTnet.Client.ExtendedAuthenticationExchange
{
    public class MqttExtendedAuthenticationExchangeData
    {
    }
}
