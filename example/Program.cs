/*
 * Writes each command-line message after the first argument through two loggers that share the log
 * file path in args[0]: a rolling file logger capped at 1048576 bytes with three files kept, and
 * one from ConfigureFromEnvironmentVariables that adds a LogNumber enricher. Both are disposed at
 * the end so their sinks flush.
 */
using Decisions.Logging;
using Serilog;
using System;

// Usage: dotnet run --project example -- <log file path> <message>...
var fileLogger = SerilogConfiguration.ConfigureFileSink(args[0], rollingOnFileSizeLimit: true, fileSizeLimitBytes: 1048576, retainedFileCountLimit: 3);
var environmentLogger = SerilogConfiguration.ConfigureFromEnvironmentVariables(args[0], rollingOnFileSizeLimit: true,
    configuration: new LoggerConfiguration().MinimumLevel.Information().Enrich.With(new LogNumberEnricher()));
// args[1..] skips the path, so with only a path nothing is logged, and with no arguments args[0]
// above throws first.
foreach (var message in args[1..])
{
    fileLogger.Information(message);
    environmentLogger.Information(message);
}
((IDisposable)fileLogger).Dispose();
((IDisposable)environmentLogger).Dispose();

/// <summary>
/// Found by ConfigureFromEnvironmentVariables: writes each event to the console.
/// </summary>
public class ConsoleSinkProvider : ISerilogSinkProvider
{
    public void AddToLoggerConfiguration(LoggerConfiguration loggerConfiguration, string shortFileName)
    {
        // Doubled braces stay as literal Serilog placeholders, while shortFileName is filled in
        // now, so "app" gives "[app #{LogNumber}] {Message:lj}{NewLine}".
        loggerConfiguration.WriteTo.Console(outputTemplate: $"[{shortFileName} #{{LogNumber}}] {{Message:lj}}{{NewLine}}");
    }
}
