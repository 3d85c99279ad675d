// Stand-in for MQTTnet 3.x MqttClient (MQTTnet.Client): IMqttClient over the small MQTT 3.1.1 client of stubs/MqttClient.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.ExtendedAuthenticationExchange;
using MQTTnet.Client.Options;
using MQTTnet.Client.Publishing;
using MQTTnet.Client.Receiving;
using MQTTnet.Client.Subscribing;
using MQTTnet.Client.Unsubscribing;
using MQTTnet.Exceptions;
using Stubs.MqttClient;

namespace MQTTnet.Client
{
    internal sealed class MqttClient : IMqttClient
    {
        private readonly MiniMqttClient wire = new MiniMqttClient();

        public MqttClient()
        {
            wire.MessageReceived += OnMessageReceived;
            wire.Closed += OnClosed;
        }

        public bool IsConnected => wire.IsConnected;

        public IMqttClientOptions Options { get; private set; }

        public IMqttClientConnectedHandler ConnectedHandler { get; set; }

        public IMqttClientDisconnectedHandler DisconnectedHandler { get; set; }

        public IMqttApplicationMessageReceivedHandler ApplicationMessageReceivedHandler { get; set; }

        public async Task<MqttClientConnectResult> ConnectAsync(IMqttClientOptions options, CancellationToken cancellationToken)
        {
            var o = (MqttClientOptions)options;
            Options = options;
            wire.Timeout = o.CommunicationTimeout;
            var code = await Wrap(() => wire.ConnectAsync(o.Server, o.Port, o.ClientId, o.UserName, o.Password,
                o.CleanSession, (ushort)o.KeepAlivePeriod.TotalSeconds, cancellationToken)).ConfigureAwait(false);
            if (code != 0)
            {
                // In MQTTnet a refused connection throws MqttConnectingFailedException, which
                // carries the result code; this stub throws the base MqttCommunicationException
                // and gives the code only in the message.
                throw new MqttCommunicationException($"The MQTT broker refused the connection (CONNACK return code {code}).");
            }
            var handler = ConnectedHandler;
            if (handler != null)
            {
                await handler.HandleConnectedAsync(new MqttClientConnectedEventArgs()).ConfigureAwait(false);
            }
            return new MqttClientConnectResult();
        }

        public Task DisconnectAsync(MqttClientDisconnectOptions options, CancellationToken cancellationToken)
        {
            // The options and token are ignored in this stub, while MQTTnet uses both, and
            // failures here are not wrapped into MqttCommunicationException.
            return wire.DisconnectAsync();
        }

        public Task PingAsync(CancellationToken cancellationToken)
        {
            return Wrap(async () =>
            {
                await wire.PingAsync(cancellationToken).ConfigureAwait(false);
                return 0;
            });
        }

        public async Task<MqttClientPublishResult> PublishAsync(MqttApplicationMessage applicationMessage, CancellationToken cancellationToken)
        {
            await Wrap(async () =>
            {
                // The message's QualityOfServiceLevel is not passed on in this stub, unlike
                // MQTTnet, which publishes at that level.
                await wire.PublishAsync(applicationMessage.Topic, applicationMessage.Payload ?? new byte[0], false, cancellationToken).ConfigureAwait(false);
                return 0;
            }).ConfigureAwait(false);
            return new MqttClientPublishResult();
        }

        public Task SendExtendedAuthenticationExchangeDataAsync(MqttExtendedAuthenticationExchangeData data, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("MQTT 3.1.1 has no extended authentication exchange.");
        }

        public async Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options, CancellationToken cancellationToken)
        {
            await Wrap(() => wire.SubscribeAsync(wire.NextPacketId(),
                options.TopicFilters.Select(f => f.Topic).ToArray(),
                options.TopicFilters.Select(f => (byte)f.QualityOfServiceLevel).ToArray(), cancellationToken)).ConfigureAwait(false);
            return new MqttClientSubscribeResult();
        }

        public async Task<MqttClientUnsubscribeResult> UnsubscribeAsync(MqttClientUnsubscribeOptions options, CancellationToken cancellationToken)
        {
            await Wrap(async () =>
            {
                await wire.UnsubscribeAsync(wire.NextPacketId(), options.TopicFilters.ToArray(), cancellationToken).ConfigureAwait(false);
                return 0;
            }).ConfigureAwait(false);
            return new MqttClientUnsubscribeResult();
        }

        public void Dispose()
        {
            wire.Dispose();
        }

        private void OnMessageReceived(string topic, byte[] payload)
        {
            var handler = ApplicationMessageReceivedHandler;
            handler?.HandleApplicationMessageReceivedAsync(new MqttApplicationMessageReceivedEventArgs(new MqttApplicationMessage
            {
                Topic = topic,
                Payload = payload
            })).GetAwaiter().GetResult();
        }

        private void OnClosed(bool wasConnected, Exception cause)
        {
            // The handler's task is not awaited, and wasConnected and cause are dropped; MQTTnet's
            // event args report both.
            DisconnectedHandler?.HandleDisconnectedAsync(new MqttClientDisconnectedEventArgs());
        }

        /// <summary>A failure talking to the broker surfaces as <see cref="MqttCommunicationException"/>.</summary>
        private static async Task<T> Wrap<T>(Func<Task<T>> action)
        {
            try
            {
                return await action().ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException || ex is MqttCommunicationException || ex is NotSupportedException))
            {
                throw new MqttCommunicationException(ex.Message, ex);
            }
        }
    }
}
