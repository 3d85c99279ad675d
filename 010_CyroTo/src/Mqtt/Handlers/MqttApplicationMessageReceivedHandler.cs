/*
 * Adapts MQTTnet's message-received callback to a plain .NET event: each incoming message is
 * raised synchronously to any subscribers, then an already completed task is returned.
 */
using MQTTnet;
using MQTTnet.Client.Receiving;
using System;
using System.Threading.Tasks;

namespace CyroTo.Mqtt.Handlers;

public class MqttApplicationMessageReceivedHandler : IMqttApplicationMessageReceivedHandler
{
    public event EventHandler<MqttApplicationMessageReceivedEventArgs> @event;

    public Task HandleApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
    {
        @event?.Invoke(this, e);
        return Task.CompletedTask;
    }
}
