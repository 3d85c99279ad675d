/*
 * Exception for an MQTT operation attempted without a connection; it adds no state, so the message
 * and optional inner exception are all it carries, including across serialization.
 */
using System;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    [Serializable()]
    public class FenrinixMqttNotConnectedException : Exception
    {
        public FenrinixMqttNotConnectedException() : base()
        {
        }
        public FenrinixMqttNotConnectedException(string message) : base(message)
        { }
        public FenrinixMqttNotConnectedException(string message, Exception inner)
            : base(message, inner)
        { }

        protected FenrinixMqttNotConnectedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
