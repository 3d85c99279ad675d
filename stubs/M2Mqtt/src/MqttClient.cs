// Stand-in for M2Mqtt's MqttClient and MqttSslProtocols (uPLibrary.Networking.M2Mqtt): the members EltaTia calls,
// over the small MQTT 3.1.1 client of stubs/MqttClient. Plain TCP only.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Stubs.MqttClient;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    /// <summary>
    /// This stub's enum has only None; M2Mqtt's also lists SSL and TLS versions.
    /// </summary>
    public enum MqttSslProtocols
    {
        None
    }

    public class MqttClient
    {
        private const ushort KeepAliveSeconds = 60;
        private readonly MiniMqttClient wire = new MiniMqttClient();
        private readonly string brokerHostName;
        private readonly int brokerPort;

        public MqttClient(string brokerHostName, int brokerPort, bool secure, X509Certificate caCert, X509Certificate clientCert, MqttSslProtocols sslProtocol)
        {
            // A secure connection throws here, while M2Mqtt's client opens TLS with the given
            // certificates.
            if (secure)
            {
                throw new NotSupportedException("This MQTT client has no TLS.");
            }
            this.brokerHostName = brokerHostName;
            this.brokerPort = brokerPort;
            wire.MessageReceived += (topic, payload) => MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(topic, payload));
            wire.Closed += (wasConnected, cause) =>
            {
                if (wasConnected)
                {
                    ConnectionClosed?.Invoke(this, EventArgs.Empty);
                }
            };
        }

        public event EventHandler<MqttMsgPublishEventArgs> MqttMsgPublishReceived;

        public event EventHandler ConnectionClosed;

        public event EventHandler<MqttMsgSubscribedEventArgs> MqttMsgSubscribed;

        /// <summary>
        /// This stub has no Unsubscribe method, so this event is never raised; in M2Mqtt,
        /// Unsubscribe leads to it.
        /// </summary>
        public event EventHandler<MqttMsgUnsubscribedEventArgs> MqttMsgUnsubscribed;

        public event EventHandler<MqttMsgPublishedEventArgs> MqttMsgPublished;

        public string ClientId { get; private set; }

        public bool IsConnected => wire.IsConnected;

        /// <summary>Connects with a clean session and returns the broker's CONNACK return code (0 = accepted).</summary>
        public byte Connect(string clientId, string username, string password)
        {
            ClientId = clientId;
            return wire.ConnectAsync(brokerHostName, brokerPort, clientId, username, password, true, KeepAliveSeconds).GetAwaiter().GetResult();
        }

        /// <summary>Sends SUBSCRIBE and returns its message id; MqttMsgSubscribed follows the broker's SUBACK.</summary>
        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            var id = wire.NextPacketId();
            wire.SubscribeAsync(id, topics, qosLevels).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    MqttMsgSubscribed?.Invoke(this, new MqttMsgSubscribedEventArgs(id));
                }
            }, TaskScheduler.Default);
            return id;
        }

        /// <summary>Publishes with QoS 0 and returns the message id; MqttMsgPublished follows the send.</summary>
        public ushort Publish(string topic, byte[] message)
        {
            var id = wire.NextPacketId();
            wire.PublishAsync(topic, message, false).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    MqttMsgPublished?.Invoke(this, new MqttMsgPublishedEventArgs());
                }
            }, TaskScheduler.Default);
            return id;
        }

        public void Disconnect()
        {
            wire.DisconnectAsync().GetAwaiter().GetResult();
        }
    }
}
