/*
 * Adapts MQTTnet's disconnected callback to a public delegate field, which is invoked on the
 * calling thread when set, and then returns an already completed task.
 */
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Receiving;
using System;
using System.Threading.Tasks;

namespace CyroTo.Mqtt.Handlers;

public class MqttClientDisconnectedHandler : IMqttClientDisconnectedHandler
{
    public EventHandler<MqttClientDisconnectedEventArgs> @event;

    public Task HandleDisconnectedAsync(MqttClientDisconnectedEventArgs e)
    {
        @event?.Invoke(this, e);
        return Task.CompletedTask;
    }
}
