// Stand-in for the MQTTnet 3.x handler interfaces and event args: MQTTnet.Client.Connecting,
// .Disconnecting and .Receiving.
using System;
using System.Threading.Tasks;

namespace MQTTnet.Client.Connecting
{
    public interface IMqttClientConnectedHandler
    {
        Task HandleConnectedAsync(MqttClientConnectedEventArgs eventArgs);
    }

    public class MqttClientConnectedEventArgs : EventArgs
    {
    }

    public class MqttClientConnectResult
    {
    }
}

namespace MQTTnet.Client.Disconnecting
{
    public interface IMqttClientDisconnectedHandler
    {
        Task HandleDisconnectedAsync(MqttClientDisconnectedEventArgs eventArgs);
    }

    /// <summary>
    /// Carries no ClientWasConnected or Exception in this stub, unlike the MQTTnet class.
    /// </summary>
    public class MqttClientDisconnectedEventArgs : EventArgs
    {
    }

    public class MqttClientDisconnectOptions
    {
    }
}

namespace MQTTnet.Client.Receiving
{
    public interface IMqttApplicationMessageReceivedHandler
    {
        Task HandleApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs eventArgs);
    }
}
