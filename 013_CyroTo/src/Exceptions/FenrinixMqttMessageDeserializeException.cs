/*
 * Exception for an MQTT reply whose JSON could not be deserialized; the (message, inner)
 * constructor lets the original JSON error travel along as InnerException, and no other data is
 * stored.
 */
using System;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    /// <summary>
    /// Mqtt返回数据包Json反序列化失败
    /// </summary>
    [Serializable()]
    public class FenrinixMqttMessageDeserializeException : Exception
    {
        public FenrinixMqttMessageDeserializeException() : base()
        {
        }
        public FenrinixMqttMessageDeserializeException(string message) : base(message)
        { }
        public FenrinixMqttMessageDeserializeException(string message, Exception inner)
            : base(message, inner)
        { }

        protected FenrinixMqttMessageDeserializeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
