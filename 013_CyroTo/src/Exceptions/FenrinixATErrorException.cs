/*
 * Exception for an AT command that reported an error, carrying the ATCommandResult it came from so
 * handlers can inspect the reply as well as the message.
 */
using System;
using System.Runtime.Serialization;
using CyroTo.Models.ATCommands;

namespace CyroTo.Exceptions
{
    /// <summary>
    /// AT指令错误异常
    /// </summary>
    [Serializable()]
    public class FenrinixATErrorException : Exception
    {
        public FenrinixATErrorException() : base()
        {
        }
        public FenrinixATErrorException(string message, ATCommandResult aTCommandResult) : base(message)
        {
            this.aTCommandResult = aTCommandResult;
        }
        public FenrinixATErrorException(string message, ATCommandResult aTCommandResult, Exception inner) : base(message, inner)
        {
            this.aTCommandResult = aTCommandResult;
        }

        /// <summary>
        /// Set only by the two constructors that take a result; the parameterless and serialization
        /// constructors leave it null, so handlers should null-check ATCommandResult.
        /// </summary>
        private readonly ATCommandResult aTCommandResult;
        public ATCommandResult ATCommandResult => aTCommandResult;
        protected FenrinixATErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
