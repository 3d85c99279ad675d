/*
 * Contract for a log directory path and a hook that adjusts a Serilog LoggerConfiguration.
 */
namespace CyroTo.Abstractions
{
    public interface ISerilogWrapperConfiger
    {
        string LogDirPath { get; } 
        Serilog.LoggerConfiguration Config(Serilog.LoggerConfiguration loggerConfiguration);
    }
}
