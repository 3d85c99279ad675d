/*
 * Adapts MQTTnet's connected callback to a public delegate field, invoked synchronously when set,
 * and returns a completed task.
 */
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Receiving;
using System;
using System.Threading.Tasks;

namespace CyroTo.Mqtt.Handlers;

public class MqttClientConnectedHandler : IMqttClientConnectedHandler
{
    public EventHandler<MqttClientConnectedEventArgs> @event;

    public Task HandleConnectedAsync(MqttClientConnectedEventArgs e)
    {
        @event?.Invoke(this, e);
        return Task.CompletedTask;
    }
}
