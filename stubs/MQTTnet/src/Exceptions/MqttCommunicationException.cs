// Stand-in for MQTTnet 3.x MqttCommunicationException (MQTTnet.Exceptions): a failure talking to the broker.
using System;

namespace MQTTnet.Exceptions
{
    public class MqttCommunicationException : Exception
    {
        public MqttCommunicationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
