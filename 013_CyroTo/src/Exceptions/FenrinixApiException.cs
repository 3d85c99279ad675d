using System;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    /// <summary>
    /// Api 错误
    /// </summary>
    [Serializable()]
    public class FenrinixApiException : Exception
    {
        /// <summary>
        /// General API failure on the client side, as distinct from FenrinixApiServerException,
        /// which carries the server body.
        /// </summary>
        public FenrinixApiException() : base()
        {
        }
        public FenrinixApiException(string message) : base(message)
        { }
        public FenrinixApiException(string message, Exception inner)
            : base(message, inner)
        { }

        protected FenrinixApiException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
