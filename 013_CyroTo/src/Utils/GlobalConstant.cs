using System;

namespace CyroTo.Utils
{
    /// <summary>
    /// Values taken from environment variables at start.
    /// </summary>
    public static class GlobalConstant
    {
        /// <summary>
        /// SERILOGWRAPPER_PREFIX: prefix of the log file names.
        /// </summary>
        public static readonly string ENV_SERILOGWRAPPER_PREFIX = Environment.GetEnvironmentVariable("SERILOGWRAPPER_PREFIX");

        /// <summary>
        /// DIRECT_M_MQTT_HOST: when set, the virtual network adapter uses this MQTT broker instead
        /// of asking the device for one.
        /// </summary>
        public static readonly string ENV_DIRECT_M_MQTT_HOST = Environment.GetEnvironmentVariable("DIRECT_M_MQTT_HOST");

        /// <summary>
        /// DIRECT_M_MQTT_PORT: port of that broker, 1883 when not set.
        /// </summary>
        public static readonly int ENV_DIRECT_M_MQTT_PORT = int.TryParse(Environment.GetEnvironmentVariable("DIRECT_M_MQTT_PORT"), out var port) ? port : 1883;
    }
}
