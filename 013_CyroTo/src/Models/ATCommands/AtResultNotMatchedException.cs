using System;

namespace CyroTo.Models.ATCommands
{
    /// <summary>
    /// The device's reply to an AT command has none of the standard forms.
    /// </summary>
    [Serializable]
    public class AtResultNotMatchedException : Exception
    {
        public AtResultNotMatchedException(string cmd, string rawResult)
            : base($"AT result of {cmd?.Trim('\r', '\n')} not matched: {rawResult}")
        {
            Cmd = cmd;
            RawResult = rawResult;
        }

        public string Cmd { get; }

        public string RawResult { get; }
    }
}
