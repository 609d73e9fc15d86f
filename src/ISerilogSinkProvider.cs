using Serilog;

namespace Decisions.Logging
{
    /// <summary>
    /// Implemented by callers; every public implementation found in the loaded assemblies is
    /// created by ConfigureFromEnvironmentVariables and adds its sinks to the configuration.
    /// </summary>
    public interface ISerilogSinkProvider
    {
        void AddToLoggerConfiguration(LoggerConfiguration loggerConfiguration, string shortFileName);
    }
}
