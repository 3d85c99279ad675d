// Stand-in for MQTTnet 3.x IMqttClientOptions and MqttClientOptionsBuilder (MQTTnet.Client.Options).
using System;

namespace MQTTnet.Client.Options
{
    public interface IMqttClientOptions
    {
    }

    internal sealed class MqttClientOptions : IMqttClientOptions
    {
        public string ClientId { get; set; } = Guid.NewGuid().ToString("N");

        public string UserName { get; set; }

        public string Password { get; set; }

        public string Server { get; set; }

        public int Port { get; set; } = 1883;

        public bool CleanSession { get; set; } = true;

        public TimeSpan KeepAlivePeriod { get; set; } = TimeSpan.FromSeconds(15);

        public TimeSpan CommunicationTimeout { get; set; } = TimeSpan.FromSeconds(10);
    }

    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithClientId(string clientId)
        {
            options.ClientId = clientId;
            return this;
        }

        public MqttClientOptionsBuilder WithCredentials(string username, string password)
        {
            options.UserName = username;
            options.Password = password;
            return this;
        }

        public MqttClientOptionsBuilder WithTcpServer(string server, int? port = null)
        {
            options.Server = server;
            options.Port = port ?? 1883;
            return this;
        }

        public MqttClientOptionsBuilder WithCleanSession(bool value = true)
        {
            options.CleanSession = value;
            return this;
        }

        /// <summary>
        /// Returns the options even when no server was set, while MQTTnet's Build throws
        /// InvalidOperationException when no channel was chosen.
        /// </summary>
        public IMqttClientOptions Build() => options;
    }
}
