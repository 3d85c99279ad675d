/*
 * Holds the application name setting consumed by the MQTT registration.
 */
namespace CyroTo.DevicesIO.Configurations
{
    public class MqttManagerOption
    {
        public string AppNameForAppTag { set; get; }

    }
}
