/*
 * Exception raised when the reply to an AT command cannot be parsed; it adds no fields, so its
 * three public constructors just forward message and inner exception to Exception, and
 * serialization restores only base state.
 */
using System;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    /// <summary>
    /// AT指令结果解析错误
    /// </summary>
    [Serializable]
    public class FenrinixATCommandResultParseException : Exception
    {
        public FenrinixATCommandResultParseException() : base()
        {
        }
        public FenrinixATCommandResultParseException(string message) : base(message)
        { }
        public FenrinixATCommandResultParseException(string message, Exception inner)
            : base(message, inner)
        { }

        protected FenrinixATCommandResultParseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
