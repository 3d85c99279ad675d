using System;
using System.Runtime.Serialization;

namespace CyroTo.Exceptions
{
    /// <summary>
    /// No expected results were found in the results of the AT directive
    /// </summary>
    [Serializable]
    public class FenrinixATCommandResultNotFoundException : Exception
    {
        /// <summary>
        /// The AT reply was parsed, but the line the caller expected was not in it.
        /// </summary>
        public FenrinixATCommandResultNotFoundException() : base()
        {
        }
        public FenrinixATCommandResultNotFoundException(string message) : base(message)
        { }
        public FenrinixATCommandResultNotFoundException(string message, Exception inner)
            : base(message, inner)
        { }

        protected FenrinixATCommandResultNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }
}
