/*
 * Adds two filtered file sinks to a Serilog configuration, routing transport logs by the event's
 * group property. Events whose group is VA_Trans or VirtualPcap go to VA_Trans.log, and events
 * whose group is VS_Trans or VitrulPort go to VP_Trans.log. Both sub-loggers set their minimum
 * level to Verbose.
 */
using Serilog;
using System;
using System.Linq;
using System.IO;
using CyroTo.Abstractions;

namespace CalleVia.Internals
{
    internal class SerilogWrapperConfiger : ISerilogWrapperConfiger
    {

        public string LogDirPath => "logs";

        /// <summary>
        /// Group values are compared with object equality, so a match must be exact and
        /// case-sensitive.
        /// </summary>
        string[] VA_TransFilters = new[] { "VA_Trans", "VirtualPcap" };
        string[] VS_TransFilters = new[] { "VS_Trans", "VitrulPort" };

        Serilog.LoggerConfiguration ISerilogWrapperConfiger.Config(LoggerConfiguration loggerConfiguration)
        {
            // Each file rolls daily and also on reaching 1024*1024*3 = 3,145,728 bytes, and a null
            // retained count keeps every rolled file. The logs path is relative, so it resolves
            // against the process's current directory.
            return loggerConfiguration.WriteTo.Logger(fileLogger => fileLogger.MinimumLevel.Verbose().Filter.ByIncludingOnly(p =>
              VA_TransFilters.Contains(((p.Properties["group"] as Serilog.Events.ScalarValue)?.Value))).WriteTo.File(path: Path.Combine(LogDirPath,"VA_Trans.log"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Properties:j}] [{ThreadId},{ThreadName}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1024 * 1024 * 3l, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: null ))
                .WriteTo.Logger(fileLogger => fileLogger.MinimumLevel.Verbose().Filter.ByIncludingOnly(p =>
                VS_TransFilters.Contains(((p.Properties["group"] as Serilog.Events.ScalarValue)?.Value))).WriteTo.File(path: Path.Combine(LogDirPath, "VP_Trans.log"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Properties:j}] [{ThreadId},{ThreadName}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1024 * 1024 * 3l, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: null ));
        }
    }
}
