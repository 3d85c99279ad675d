// Stand-in for MQTTnet 3.x MqttApplicationMessage, MqttApplicationMessageBuilder and
// MqttApplicationMessageReceivedEventArgs (MQTTnet).
using MQTTnet.Protocol;

namespace MQTTnet
{
    public class MqttApplicationMessage
    {
        public string Topic { get; set; }

        public byte[] Payload { get; set; }

        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }
    }

    public class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage message = new MqttApplicationMessage();

        public MqttApplicationMessageBuilder WithTopic(string topic)
        {
            message.Topic = topic;
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(byte[] payload)
        {
            message.Payload = payload;
            return this;
        }

        public MqttApplicationMessageBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            message.QualityOfServiceLevel = qualityOfServiceLevel;
            return this;
        }

        /// <summary>
        /// Returns the builder's single message, so later With calls change messages already built;
        /// MQTTnet builds a new message on each call and throws when the topic is empty.
        /// </summary>
        public MqttApplicationMessage Build() => message;
    }

    public class MqttApplicationMessageReceivedEventArgs : System.EventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage applicationMessage)
        {
            ApplicationMessage = applicationMessage;
        }

        public MqttApplicationMessage ApplicationMessage { get; }
    }
}
