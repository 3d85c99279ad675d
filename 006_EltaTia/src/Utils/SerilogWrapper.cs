/*
 * Sets up the main Serilog logger, writing to the console and to daily files under Log in the
 * application base directory, and drains queued LogInfo entries into it. recordLog takes items
 * from fenrinixCommon.logInfosQueue one at a time and sends each to the level method that matches
 * it. Each level method attaches a group property. The Log configuration value read at
 * construction decides whether Verbose events are kept. LogInfo is the queue item: a level, a
 * message and an optional exception.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using System;
using System.IO;
using System.Threading;
using EltaTia.Configurations;

namespace EltaTia.Utils
{
    public class SerilogWrapper : ISimpleLogger
    {
        const string LOG_TEMPLATE = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";
        private ILogger logger;
        public static SerilogWrapper instance = null;
        public System.Threading.Thread LogThread = null;
        ConfigHelper configHelper = new ConfigHelper();
        public SerilogWrapper()
        {
            // Read once in the constructor. A value of 0 lowers the logger and both sink switches
            // to Verbose; any other value leaves them at Debug, so Verbose calls are discarded.
            int logtemp= configHelper.GetConfigCoreAsync().Log;

            LoggingLevelSwitch infoMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
            var debugMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
            var verboseMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
            if (logtemp == 0)
            {
                infoMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Verbose);
                debugMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Verbose);
                verboseMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Verbose);
            }
            
            // Files roll daily, and also when one reaches 52428800 bytes (50 × 1024 × 1024).
            // retainedFileCountLimit keeps the 31 newest files and deletes older ones. The console
            // and file switches filter only after the logger-wide minimum level.
            logger = new LoggerConfiguration()
                .Enrich.WithProperty("ver", "1")
                .MinimumLevel.ControlledBy(infoMinimumLevelSwitch)
                .WriteTo.Console(outputTemplate: LOG_TEMPLATE,
                levelSwitch: debugMinimumLevelSwitch, theme: AnsiConsoleTheme.Code)
                .WriteTo.File(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Log", "logfile.log"),
                    outputTemplate: LOG_TEMPLATE,
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 31,
                    levelSwitch: verboseMinimumLevelSwitch,
                    fileSizeLimitBytes: 52428800)
                .CreateLogger();
        }
        /// <summary>
        /// The object parameter gives the method the void(object) shape that a
        /// ParameterizedThreadStart needs. The loop has no exit, so whatever thread runs it stays
        /// in it, and an exception thrown by Take ends the loop.
        /// </summary>
        public void recordLog(object b)
        {
            while (true)
            {
                LogInfo logInfo = fenrinixCommon.logInfosQueue.Take();
                switch (logInfo.LogEventLevel)
                {
                    case LogEventLevel.Verbose:
                        this.Verbose(logInfo.LogMessage, "DefaultVerbose");
                        break;
                    case LogEventLevel.Debug:
                        this.Debug(logInfo.LogMessage, "DefaultDebug");
                        break;
                    case LogEventLevel.Information:
                        this.Information(logInfo.LogMessage, "DefaultInformation");
                        break;
                    case LogEventLevel.Warning:
                        // Only the Error and Fatal cases forward logInfo.Ex; this call logs the
                        // message alone.
                        this.Warning(logInfo.LogMessage, "DefaultInformation");
                        break;
                    case LogEventLevel.Error:
                        this.Error(logInfo.LogMessage, logInfo.Ex, "DefaultError");
                        break;
                    case LogEventLevel.Fatal:
                        this.Fatal(logInfo.LogMessage, logInfo.Ex, "DefaultFatal");
                        break;
                    // Any other level is dropped without being logged.
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Each level method builds a context logger carrying group and leaves the shared logger
        /// unchanged.
        /// </summary>
        public void Verbose(string message, string group = "DefaultVerbose")
        {
            logger.ForContext("group", group).Verbose(message);
        }
        public void Debug(string message, string group = "DefaultDebug")
        {
            logger.ForContext("group", group).Debug(message);
        }
        public void Information(string message, string group = "DefaultInformation")
        {
            logger.ForContext("group", group).Information(message);
        }
        /// <summary>
        /// Uses the same default group as Information; an exception, when given, is attached to the
        /// event.
        /// </summary>
        public void Warning(string message, string group = "DefaultInformation", System.Exception exception = null)
        {
            var log = logger.ForContext("group", group);
            if (exception != null)
            {
                log.Warning(exception, message);
            }
            else
            {
                log.Warning(message);
            }
        }
        public void Error(string message, System.Exception exception, string group = "DefaultError")
        {
            logger.ForContext("group", group).Error(exception, message);
        }
        public void Fatal(string message, System.Exception exception, string group = "DefaultFatal")
        {
            logger.ForContext("group", group).Fatal(exception, message);
        }

    }

    /// <summary>
    /// Queue item for recordLog. Ex defaults to null, which Error and Fatal pass straight to
    /// Serilog as no exception.
    /// </summary>
    public class LogInfo
    {
        private LogEventLevel logEventLevel;
        private string logMessage;
        private Exception ex;

        public LogInfo(LogEventLevel logEventLevel,string logMessage,Exception ex=null)
        {
            LogEventLevel = logEventLevel;
            LogMessage = logMessage;
            Ex = ex;
        }

        public LogEventLevel LogEventLevel { get => logEventLevel; set => logEventLevel = value; }
        public string LogMessage { get => logMessage; set => logMessage = value; }
        public Exception Ex { get => ex; set => ex = value; }
    }
}
