/*
 * Signals that a device id has no MQTT entry; because it derives from KeyNotFoundException, any
 * existing catch for KeyNotFoundException also catches it, while it adds no fields of its own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    [Serializable]
    public class FenrinixMqttDevIdNotFoundException : KeyNotFoundException
    {
        public FenrinixMqttDevIdNotFoundException(string message) : base(message)
        {
        }

        public FenrinixMqttDevIdNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public FenrinixMqttDevIdNotFoundException() : base()
        {
        }

        protected FenrinixMqttDevIdNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
