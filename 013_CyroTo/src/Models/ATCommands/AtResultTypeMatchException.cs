using System;

namespace CyroTo.Models.ATCommands
{
    /// <summary>
    /// The device's reply to an AT command is of a type the caller did not expect.
    /// </summary>
    [Serializable]
    public class AtResultTypeMatchException : Exception
    {
        public AtResultTypeMatchException(string cmd, string rawResult, ATCommandResult aTCommandResult)
            : base($"AT result type {aTCommandResult?.Type} of {cmd?.Trim('\r', '\n')} not expected: {rawResult}")
        {
            Cmd = cmd;
            RawResult = rawResult;
            ATCommandResult = aTCommandResult;
        }

        public string Cmd { get; }

        public string RawResult { get; }

        public ATCommandResult ATCommandResult { get; }
    }
}
