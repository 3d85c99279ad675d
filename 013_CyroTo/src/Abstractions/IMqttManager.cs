/*
 * Contract for the MQTT connection: registering devices, publishing messages addressed by device
 * id, function and direction, waiting for replies, and subscribing to or unsubscribing from them.
 * An optional appTag accompanies most calls, and OnConnected signals when a connection is made.
 */
using System;
using System.Threading.Tasks;
using CyroTo.Models.APIResult;

namespace CyroTo.Abstractions
{
    public interface IMqttManager
    {
        string AppTag { get; }
        event EventHandler<EventArgs> OnConnected;
        
        Task RegisterDevices(string[] deviceIds);
        Task<int> Publish(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, string appTag = null);
        /// <summary>
        /// The three publish-and-wait methods take the same parameters and differ only in result: a
        /// typed value, the raw message, or a bool status.
        /// </summary>
        Task<T> PublishWait<T>(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, TimeSpan timeout, bool strictMatch, int repeatTimes = 0, string appTag = null);
        Task<MqttMessage> PublishWaitRaw(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, TimeSpan timeout, bool strictMatch, int repeatTimes = 0, string appTag = null);
        Task<bool> PublishWaitStatus(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, TimeSpan timeout, bool strictMatch, int repeatTimes = 0, string appTag = null);
        /// <summary>
        /// The overloads with a key also accept an optional byte callback for received data; those
        /// without a key take no callback.
        /// </summary>
        Task SubscribeTopic(string key, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, string appTag = null, Action<byte[]> recv = null);
        Task UnSubscribeTopic(string key, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, string appTag = null);
        Task SubscribeTopic(string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, string appTag = null);
        Task UnSubscribeTopic(string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, string appTag = null);

        void Clear();
        /// <summary>
        /// devId is optional and is null when omitted.
        /// </summary>
        bool CheckIsConnected(string devId = null);
    }
}
