/*
 * Exception for an API call the server rejected, keeping the server's response body in Content
 * beside the message.
 */
using System;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    /// <summary>
    /// Api 服务端错误
    /// </summary>
    [Serializable()]
    public class FenrinixApiServerException : Exception
    {
        public FenrinixApiServerException() : base()
        {
        }

        public FenrinixApiServerException(string message, string content) : base(message)
        {
            this.content = content;
        }

        public FenrinixApiServerException(string message, string content, Exception inner) : base(message, inner)
        {
            this.content = content;
        }

        protected FenrinixApiServerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Filled only by the constructors taking content; the parameterless and serialization
        /// constructors leave it null, since nothing writes it into or reads it from
        /// SerializationInfo.
        /// </summary>
        private readonly string content;
        /// <summary>
        /// 服务端返回的具体错误
        /// </summary>
        public string Content => content;
    }
}
