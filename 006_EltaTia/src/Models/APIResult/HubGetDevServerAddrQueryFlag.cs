/*
 * Query flag sent with device server address lookups, numbered Udp=1 through Mqtt=5.
 */
namespace EltaTia.Models.APIResult
{
    public enum HubGetDevServerAddrQueryFlag
    {
        Udp = 1, Websocket, History, Kafka, Mqtt
    }
}
