/*
 * Signals that no MQTT URL could be found; it derives from KeyNotFoundException, so handlers
 * catching that type also catch it, and its constructors only forward to the base.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    [Serializable]
    public class FenrinixMqttUrlNotFoundException : KeyNotFoundException
    {
        public FenrinixMqttUrlNotFoundException() : base()
        {
        }

        public FenrinixMqttUrlNotFoundException(string message) : base(message)
        {
        }

        public FenrinixMqttUrlNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }

        protected FenrinixMqttUrlNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
