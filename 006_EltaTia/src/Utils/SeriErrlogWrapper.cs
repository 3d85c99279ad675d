/*
 * Builds a Serilog logger that writes to the console and to ErrLog/Errlogfile.log under the
 * application base directory, and exposes level methods that tag each event with a group property.
 * The constructor reads the Log setting once from ConfigHelper: 0 opens every level down to
 * Verbose, and any other value keeps Debug as the lowest level. An event must pass the logger-wide
 * minimum first and then each sink's own switch.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Sinks.SystemConsole.Themes;
using System.IO;
using EltaTia.Configurations;

namespace EltaTia.Utils
{
    public class SeriErrlogWrapper : ISimpleLogger
    {
        const string LOG_TEMPLATE = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";
        private ILogger logger;
        public static SeriErrlogWrapper instance = null;
        ConfigHelper configHelper = new ConfigHelper();
        public SeriErrlogWrapper()
        {
            // Read only once here, so a later change to the setting has no effect on this
            // instance.
            int logtemp= configHelper.GetConfigCoreAsync().Log;

            LoggingLevelSwitch infoMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
            LoggingLevelSwitch warnMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
            var debugMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
            var verboseMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
            if (logtemp == 0)
            {
                infoMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Verbose);
                warnMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Verbose);
                debugMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Verbose);
                verboseMinimumLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Verbose);
            }
            
            // The logger-wide minimum drops events before any sink sees them, so the sink switches
            // can only narrow the output further. 52428800 bytes is 50 × 1024 × 1024; with
            // rollOnFileSizeLimit, a full file continues in a new numbered file instead of writing
            // stopping.
            logger = new LoggerConfiguration()
                .Enrich.WithProperty("ver", "1")
                .MinimumLevel.ControlledBy(infoMinimumLevelSwitch)
                .WriteTo.Console(outputTemplate: LOG_TEMPLATE,levelSwitch: debugMinimumLevelSwitch,theme: AnsiConsoleTheme.Code)
                .WriteTo.File(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ErrLog", "Errlogfile.log"),
                    outputTemplate: LOG_TEMPLATE,
                    fileSizeLimitBytes: 52428800,
                    rollOnFileSizeLimit: true,
                    levelSwitch: verboseMinimumLevelSwitch)
                .CreateLogger();

        }
        /// <summary>
        /// ForContext returns a derived logger on each call, which adds the group property without
        /// changing the shared logger.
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
        /// Unlike Error and Fatal, the exception is optional here; when given, it is attached to
        /// the event and printed through {Exception} in the template.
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


}
