/*
 * Builds the application's Serilog pipeline and exposes it through ISimpleLogger methods that tag
 * each event with a group and mask registered sensitive text. The constructor reads per-group
 * minimum levels from the "logging" configuration entry, routes events into three files by level,
 * lets an optional configer adjust the setup, and installs the result as the static Serilog
 * logger. AddSensitive grows a set of strings, adding host and port forms when the input is a URI.
 * Every log call replaces those strings with a placeholder in the message and in any exception
 * text before writing.
 */
using Serilog;
using Serilog.Events;
using Serilog.Filters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Utils;

namespace CyroTo.Logging
{
    internal class SerilogWrapper : ISimpleLogger
    {
        private ILogger logger;

        private ConcurrentBag<string> sensitive;
        /// <summary>
        /// Maps a group name to its minimum level; an event whose group is listed and whose level
        /// is below that minimum is dropped.
        /// </summary>
        private Dictionary<string, LogEventLevel> filterGroups;

        public SerilogWrapper(ConfigHelper confighelper, ISerilogWrapperConfiger? serilogWrapperConfiger = null)
        {
            // Example: prefix "A" gives A_Verbose.log, A_logfile.log and A_error.log, while an
            // empty prefix gives the bare names.
            var logPrefix = string.IsNullOrEmpty(GlobalConstant.ENV_SERILOGWRAPPER_PREFIX) ? string.Empty : $"{GlobalConstant.ENV_SERILOGWRAPPER_PREFIX}_";
            sensitive = new ConcurrentBag<string>();
            // Blocks until the config load finishes; an absent optional logging.json yields null
            // and therefore no group filtering.
            var fConfig = confighelper.GetJsonFileConfigAsync<LoggingConfig>("logging").GetAwaiter().GetResult();
            filterGroups = fConfig?.FilterGroups ?? new Dictionary<string, LogEventLevel>();

            //setup controll the minimumLevel
            var levelSwitch = new Serilog.Core.LoggingLevelSwitch(LogEventLevel.Debug);

            // The root minimum is Debug, so Verbose calls are dropped before any sink unless the
            // configer changes it, and Verbose.log in practice gets Debug events. Group filter
            // example: FilterGroups {"Mqtt": "Warning"} drops an Information event of group Mqtt
            // but keeps its Warning events, and unlisted groups pass. The three sub-loggers split
            // by level without overlap: below Information, Information to Warning, and Error and
            // above.
            var defaultConfig = new LoggerConfiguration()
                                        .Enrich.WithThreadId()
                                        .Enrich.WithThreadName()
                                        .Enrich.WithProperty("ThreadName", "--")
                                        .Enrich.WithProperty("ver", "1")
                                        .MinimumLevel.ControlledBy(levelSwitch)
                                        .Filter.ByExcluding(l =>
                                                    Matching.WithProperty<string>("group", g => filterGroups.ContainsKey(g) && filterGroups[g] > l.Level).Invoke(l))
                                        .WriteTo.Logger(fileLogger =>
                                                       fileLogger.MinimumLevel.Verbose()
                                                                 .Filter.ByIncludingOnly(p => (int)p.Level < (int)LogEventLevel.Information)
                                                                 .WriteTo.File(Path.Combine(serilogWrapperConfiger?.LogDirPath ?? "logs",$"{logPrefix}Verbose.log"),
                                                                               rollingInterval: RollingInterval.Day,
                                                                               outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Properties:j}] [{ThreadId},{ThreadName}] {Message:lj}{NewLine}{Exception}",
                                                                               fileSizeLimitBytes: 3145728,
                                                                               rollOnFileSizeLimit: true,
                                                                               retainedFileCountLimit: null))
                                        .WriteTo.Logger(fileLogger =>
                                                        fileLogger.MinimumLevel.Information()
                                                                  .Filter.ByIncludingOnly(p => (int)p.Level >= (int)LogEventLevel.Information && (int)p.Level < (int)LogEventLevel.Error)
                                                                  .WriteTo.File(System.IO.Path.Combine(serilogWrapperConfiger?.LogDirPath ?? "logs", $"{logPrefix}logfile.log"),
                                                                               rollingInterval: RollingInterval.Day,
                                                                               outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Properties:j}] [{ThreadId},{ThreadName}] {Message:lj}{NewLine}{Exception}",
                                                                               fileSizeLimitBytes: 3145728,
                                                                               rollOnFileSizeLimit: true,
                                                                               retainedFileCountLimit: null))
                                        .WriteTo.Logger(fileLogger =>
                                                        fileLogger.MinimumLevel.Error()
                                                                  .Filter.ByIncludingOnly(p => (int)p.Level >= (int)LogEventLevel.Error)
                                                                  .WriteTo.File(System.IO.Path.Combine(serilogWrapperConfiger?.LogDirPath ?? "logs", $"{logPrefix}error.log"),
                                                                                rollingInterval: RollingInterval.Day,
                                                                                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Properties:j}] [{ThreadId},{ThreadName}] {Message:lj}{NewLine}{Exception}",
                                                                                fileSizeLimitBytes: 3145728,
                                                                                rollOnFileSizeLimit: true,
                                                                                retainedFileCountLimit: null));

            //if exist , use end-user configuration
            if (serilogWrapperConfiger != null) defaultConfig = serilogWrapperConfiger.Config(defaultConfig);

            // The configer receives the fully built default and its return value is what gets
            // built, so it can add to the defaults or replace them.
            logger = defaultConfig.CreateLogger();
            // Replaces the process-wide static logger, so code using Serilog.Log shares this
            // pipeline and its filters, but masking only happens through this wrapper's methods.
            Serilog.Log.Logger = logger;
        }

        /// <summary>
        /// Ports assumed when the URI gives none, which happens with a scheme that has no default
        /// port.
        /// </summary>
        private int[] defaultPorts = { 80, 1883 };
        public void AddSensitive(string constent)
        {
            try
            {
                // Only absolute URIs parse; plain words throw UriFormatException and fall through
                // so that only the raw string is added.
                var uri = new Uri(constent);

                // IP hosts are stored as endpoint strings in both IPv4 and IPv6-mapped form, so
                // text that prints either form of the address with its port is masked.
                if (System.Net.IPAddress.TryParse(uri.Host, out System.Net.IPAddress? ip))
                {
                    IEnumerable<int> ports = defaultPorts;
                    // uri.Port is -1 only when no port is written and the scheme has no known
                    // default; an http URI without a port yields 80 here, not both defaults.
                    if (uri.Port != -1) ports = new int[] { uri.Port };
                    foreach (var port in ports)
                    {
                        sensitive.Add(new System.Net.IPEndPoint(ip.MapToIPv4(), port).ToString());
                        sensitive.Add(new System.Net.IPEndPoint(ip.MapToIPv6(), port).ToString());
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(uri.Host)) sensitive.Add(uri.Host);
                    IEnumerable<int> ports2 = defaultPorts;
                    if (uri.Port != -1) ports2 = new int[] { uri.Port };
                    foreach (var port in ports2) sensitive.Add($"{uri.Host}:{port}");
                }
            }
            catch (UriFormatException)
            {
                // ignore
            }

            // The input itself is added whenever it is non-empty, URI or not.
            if (!string.IsNullOrEmpty(constent)) sensitive.Add(constent);
        }

        /// <summary>
        /// Each call sets the group property that the constructor's group filter reads.
        /// </summary>
        public void Verbose(string message, string group = "DefaultVerbose") => logger.ForContext("group", group).Verbose(ToSensitive(message));

        public void Debug(string message, string group = "DefaultDebug") => logger.ForContext("group", group).Debug(ToSensitive(message));

        public void Information(string message, string group = "DefaultInformation") => logger.ForContext("group", group).Information(ToSensitive(message));

        /// <summary>
        /// Shares its default group with Information, so one FilterGroups entry for
        /// "DefaultInformation" covers both.
        /// </summary>
        public void Warning(string message, string group = "DefaultInformation", Exception? exception = default) => logger.ForContext("group", group).Warning(ToSensitive(message, exception));

        /// <summary>
        /// The exception is folded into the message text instead of being passed to Serilog, so the
        /// {Exception} slot of the output template stays empty and the stack trace gets masked too.
        /// </summary>
        public void Error(string message, Exception exception, string group = "DefaultError") => logger.ForContext("group", group).Error(ToSensitive(message, exception));

        public void Fatal(string message, Exception exception, string group = "DefaultFatal") => logger.ForContext("group", group).Fatal(ToSensitive(message, exception));

        /// <summary>
        /// Replaces every occurrence of each stored string with TextUtil.LOG_PLACEHOLDER, in bag
        /// order and case-sensitively. Enumerating the bag works on a snapshot, so concurrent
        /// AddSensitive calls do not disturb it, and duplicate entries only repeat a pass that
        /// finds nothing.
        /// </summary>
        private string ToSensitive(string content)
        {
            StringBuilder result = new StringBuilder(content);
            foreach (var item in sensitive)
            {
                result = result.Replace(item, TextUtil.LOG_PLACEHOLDER);
            }

            return result.ToString();
        }

        /// <summary>
        /// Output is the masked message line, then, for each exception down the InnerException
        /// chain, its type name, masked message and masked stack trace on separate lines. A null
        /// exception, as Warning passes by default, leaves only the message line.
        /// </summary>
        private string ToSensitive(string content, Exception exception)
        {
            StringBuilder result = new StringBuilder();

            result.AppendLine(ToSensitive(content));

            while (exception != null)
            {
                result.AppendLine(exception.GetType().FullName + ": " + ToSensitive(exception.Message));
                result.AppendLine(ToSensitive(exception.StackTrace!));
                exception = exception.InnerException!;
            }

            return result.ToString();
        }
    }
}
