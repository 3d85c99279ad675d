// Stands in for CefSharp.Core's Cef (Initialize, EnableHighDPISupport) and CefSettingsBase (CachePath, LogSeverity,
// CefCommandLineArgs, SetOffScreenRenderingBestPerformanceArgs) and CefSharp's FrameLoadEndEventArgs and LogSeverity.
using System;
using System.Collections.Generic;
using System.IO;

namespace CefSharp
{
    public enum LogSeverity
    {
        Disable = 99
    }

    public sealed class CommandLineArgDictionary : Dictionary<string, string>
    {
        public void Add(string option) => Add(option, string.Empty);
    }

    public abstract class CefSettingsBase
    {
        public string CachePath { get; set; }

        public LogSeverity LogSeverity { get; set; }

        public CommandLineArgDictionary CefCommandLineArgs { get; } = new CommandLineArgDictionary();

        public void SetOffScreenRenderingBestPerformanceArgs()
        {
            CefCommandLineArgs["disable-gpu"] = "1";
            CefCommandLineArgs["disable-gpu-compositing"] = "1";
            CefCommandLineArgs["enable-begin-frame-scheduling"] = "1";
            CefCommandLineArgs["disable-gpu-vsync"] = "1";
        }
    }

    public static class Cef
    {
        private static bool initialized;

        /// <summary>
        /// Unlike CefSharp, which starts CEF with these settings, this only creates CachePath and
        /// records the call. performDependencyCheck, browserProcessHandler and the other settings
        /// are ignored.
        /// </summary>
        public static bool Initialize(CefSettingsBase settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            if (initialized)
                throw new InvalidOperationException("Cef can only be initialized once per process.");
            if (!string.IsNullOrEmpty(settings.CachePath))
                Directory.CreateDirectory(settings.CachePath);
            initialized = true;
            return true;
        }

        /// <summary>The stand-in browser is a WPF control, which already follows the system DPI.</summary>
        public static void EnableHighDPISupport()
        {
        }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(int httpStatusCode)
        {
            HttpStatusCode = httpStatusCode;
        }

        public int HttpStatusCode { get; }
    }
}
