/*
 * Logging contract with one method per severity, each taking a message and a group name that has a
 * default per level; Warning's exception is optional, while Error and Fatal require one.
 */
using System;

namespace EltaTia.Utils
{
    public interface ISimpleLogger
    {
        void Verbose(string message, string group = "DefaultVerbose");
        void Debug(string message, string group = "DefaultDebug");
        void Information(string message, string group = "DefaultInformation");
        void Warning(string message, string group = "DefaultInformation", Exception exception = null);
        void Error(string message, Exception exception, string group = "DefaultError");
        void Fatal(string message, Exception exception, string group = "DefaultFatal");

    }
}
