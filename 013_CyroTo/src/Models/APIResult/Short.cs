/*
 * Small enums used by the API models: response language, MQTT app function, message direction,
 * MQTT function and the server kind queried for a device.
 */
namespace CyroTo.Models.APIResult
{
    public enum ApiLang
    {
        CH_ZN = 1,
        EN_US = 2
    }

    public enum MqttAppFunc
    {
        Status = 0,
        Data
    }

    public enum MqttDirection
    {
        Up = 0,
        Down
    }

    public enum MqttFunc
    {
        Transmission,
        Heart,
        Edge,
        MAC,
        AT,
        Position,
        Device
    }

    public enum HubGetDevServerAddrQueryFlag
    {
        Udp = 1,
        Websocket = 2,
        History = 3,
        Kafka = 4,
        Mqtt = 5,
    }
}
