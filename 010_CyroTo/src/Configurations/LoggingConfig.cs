/*
 * Shape of logging.json: per-group minimum levels that SerilogWrapper uses to filter events.
 */
using Newtonsoft.Json;
using Serilog.Events;
using System.Collections.Generic;

namespace CyroTo.Configurations
{
    public class LoggingConfig
    {
        public Dictionary<string, LogEventLevel> FilterGroups { get; set; }
    }
}
