/*
 * Logging contract with one method per severity; each call carries a group name with its own
 * default per level.
 */
using System;

namespace CyroTo.Abstractions
{
    public interface ISimpleLogger
    {
        void AddSensitive(string constent);
        void Verbose(string message, string group = "DefaultVerbose");

        void Debug(string message, string group = "DefaultDebug");

        void Information(string message, string group = "DefaultInformation");

        /// <summary>
        /// Warning defaults its group to DefaultInformation, and unlike Error and Fatal its
        /// exception is optional.
        /// </summary>
        void Warning(string message, string group = "DefaultInformation", Exception exception = null);

        void Error(string message, Exception exception, string group = "DefaultError");

        void Fatal(string message, Exception exception, string group = "DefaultFatal");
    }
}
