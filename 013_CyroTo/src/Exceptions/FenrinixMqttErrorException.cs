/*
 * Exception for an error code returned in an MQTT reply.
 */
using System;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    /// <summary>
    /// Mqtt返回错误
    /// </summary>
    [Serializable()]
    public class FenrinixMqttErrorException : Exception
    {
        public FenrinixMqttErrorException() : base()
        {
        }

        /// <summary>
        /// Only the formatted message keeps the code: code 5 with info "busy" gives "Device
        /// Error:[5]busy", and no property exposes the code separately.
        /// </summary>
        public FenrinixMqttErrorException(long code, string info) : base($"Device Error:[{code}]{info}")
        {
        }

        public FenrinixMqttErrorException(string message, Exception inner)
            : base(message, inner)
        { }

        protected FenrinixMqttErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
