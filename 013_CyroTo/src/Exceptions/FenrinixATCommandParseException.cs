/*
 * Exception for AT command parse failures, holding just a message and an optional inner exception;
 * the protected constructor lets the base Exception rebuild itself from SerializationInfo, as
 * [Serializable] types need.
 */
using System;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    /// <summary>
    /// AT指令解析错误
    /// </summary>
    [Serializable()]
    public class FenrinixATCommandParseException : Exception
    {
        public FenrinixATCommandParseException() : base()
        {
        }
        public FenrinixATCommandParseException(string message) : base(message)
        { }
        public FenrinixATCommandParseException(string message, Exception inner)
            : base(message, inner)
        { }

        protected FenrinixATCommandParseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
