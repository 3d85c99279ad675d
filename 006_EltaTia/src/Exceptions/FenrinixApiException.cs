/*
 * Separate exception type, so callers such as the login classes can catch it apart from other
 * errors; it has the standard constructors, including serialization.
 */
using System;
using System.Runtime.Serialization;

namespace EltaTia.Exceptions
{
    [Serializable]
    public class FenrinixApiException : Exception
    {
        public FenrinixApiException() { }
        public FenrinixApiException(string message) : base(message) { }
        public FenrinixApiException(string message, Exception inner) : base(message, inner) { }
        protected FenrinixApiException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
