/*
 * Exception that stores nothing beyond Exception: each constructor forwards message and inner
 * exception to the base, and serialization restores only base state.
 */
using System;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    [Serializable()]
    public class FenrinixOpenMultiTransException : Exception
    {
        public FenrinixOpenMultiTransException() : base()
        {
        }

        public FenrinixOpenMultiTransException(string message) : base(message)
        {
        }

        public FenrinixOpenMultiTransException(string message, Exception inner) : base(message, inner)
        {
        }

        protected FenrinixOpenMultiTransException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
