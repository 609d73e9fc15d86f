/*
 * Builds Serilog loggers for the application. It can make a single file logger from explicit
 * arguments, or a combined logger whose sinks are chosen from environment variables.
 * ConfigureFromEnvironmentVariables reads variables in named groups through LoadEnvironmentValues
 * and adds a file sink under a directory taken from the environment. It then lets each exported
 * ISerilogSinkProvider in the loaded assemblies add its own sinks, and finally adds InfluxDB and
 * Loki sinks when their variables are set. Both builders write JSON unless an output template is
 * given, and can attach a ThreadEnricher.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Debugging;
using Serilog.Formatting.Json;
using Serilog.Sinks.File;
using System;
using System.Collections.Generic;
using System.IO;

namespace Decisions.Logging
{
    /// <summary>
    /// Configures a LoggerConfiguration for Serilog for use with the main Decisions application
    /// </summary>
    public static class SerilogConfiguration
    {
        /// <summary>
        /// These hold the names of environment variables, not their values; the values are read
        /// from the process environment each time a logger is configured.
        /// </summary>
        public static readonly string FILE_PATH = "DECISIONS_LOG_FILE_PATH";
        public static readonly string INFLUXDB_ADDRESS = "DECISIONS_LOG_INFLUXDB_ADDRESS";
        public static readonly string INFLUXDB_DBNAME = "DECISIONS_LOG_INFLUXDB_DBNAME";
        public static readonly string INFLUXDB_USER = "DECISIONS_LOG_INFLUXDB_USER";
        public static readonly string INFLUXDB_PASSWORD = "DECISIONS_LOG_INFLUXDB_PASSWORD";
        public static readonly string LOKI_ADDRESS = "DECISIONS_LOG_LOKI_ADDRESS";
        /// <summary>
        /// Each list is one group of variable names handed to LoadEnvironmentValues, so each kind
        /// of sink is checked against its own group only.
        /// </summary>
        public static List<string> FILE_ENVIRONMENT_VARIABLES = new List<string> { FILE_PATH };
        public static List<string> INFLUX_ENVIRONMENT_VARIABLES = new List<string> { INFLUXDB_ADDRESS, INFLUXDB_DBNAME, INFLUXDB_USER, INFLUXDB_PASSWORD };
        public static List<string> LOKI_ENVIRONMENT_VARIABLES = new List<string> { LOKI_ADDRESS };
        /// <summary>
        /// Create and return an instance of ILogger that writes to a file
        /// </summary>
        public static ILogger ConfigureFileSink(string filePath, bool rollingOnFileSizeLimit, long? fileSizeLimitBytes = null, int? retainedFileCountLimit = null, string? outputTemplate = null, bool addThreadIdInProperty = true, bool shared = true, FileLifecycleHooks hooks = null)
        {
            var loggerConfiguration = new LoggerConfiguration();
            // Debug becomes the lowest level this logger passes on, so Verbose events are dropped.
            loggerConfiguration.MinimumLevel.Debug();

            if (addThreadIdInProperty)
            {
                loggerConfiguration = loggerConfiguration.Enrich.With(new[] { new ThreadEnricher() });
            }

            // A null or empty template selects structured JSON output through JsonFormatter; any
            // other value renders events as text using that template.
            if (string.IsNullOrEmpty(outputTemplate))
            {
                // RollingInterval.Infinite turns off time-based rolling, so new files start only
                // on size, and only when rollingOnFileSizeLimit is true.
                loggerConfiguration = loggerConfiguration.WriteTo.File(formatter: new JsonFormatter(),
                    path: filePath,
                    rollingInterval: RollingInterval.Infinite,
                    rollOnFileSizeLimit: rollingOnFileSizeLimit,
                    retainedFileCountLimit: retainedFileCountLimit,
                    fileSizeLimitBytes: fileSizeLimitBytes,
                    shared: shared,
                    hooks: hooks);
            }
            else
            {
                loggerConfiguration = loggerConfiguration.WriteTo.File(
                    path: filePath,
                    rollingInterval: RollingInterval.Infinite,
                    rollOnFileSizeLimit: rollingOnFileSizeLimit,
                    retainedFileCountLimit: retainedFileCountLimit,
                    fileSizeLimitBytes: fileSizeLimitBytes,
                    shared: shared,
                    outputTemplate: outputTemplate,
                    hooks: hooks);
            }

            return loggerConfiguration.CreateLogger();
        }

        /// <summary>
        /// Create and return an instance of ILogger that writes to all places indicated by the use of environment variables
        /// </summary>
        public static ILogger ConfigureFromEnvironmentVariables(string filePath, bool rollingOnFileSizeLimit, long? fileSizeLimitBytes = null, int? retainedFileCountLimit = null, string? outputTemplate = null, bool addThreadIdInProperty = true, bool shared = true, FileLifecycleHooks hooks = null, LoggerConfiguration configuration = null, bool ignoreFileLogger = false)
        {
            // A configuration passed in by the caller is extended and keeps its own minimum level;
            // only a newly created configuration is set to Debug.
            var loggerConfiguration = configuration;
            if (loggerConfiguration is null)
            {
                loggerConfiguration = new LoggerConfiguration();
                loggerConfiguration.MinimumLevel.Debug();
            }

            if (addThreadIdInProperty)
            {
                loggerConfiguration = loggerConfiguration.Enrich.With(new[] { new ThreadEnricher() });
            }

            // For example, a filePath of "C:\logs\app.log" gives "app". This name is passed to
            // each sink provider and as the first InfluxDB argument.
            string shortFileName = Path.GetFileNameWithoutExtension(filePath);

            var envVars = LoadEnvironmentValues(FILE_ENVIRONMENT_VARIABLES);
            // The file sink is added only when the directory variable is non-empty and
            // ignoreFileLogger is false. The directory part of filePath is replaced, so a variable
            // of "/var/log/d" with "C:\logs\app.log" writes to "/var/log/d/app.log".
            if (envVars.ContainsKey(FILE_PATH) && !ignoreFileLogger)
            {
                if (string.IsNullOrEmpty(outputTemplate))
                {
                    loggerConfiguration = loggerConfiguration.WriteTo.File(formatter: new JsonFormatter(),
                        path: Path.Combine(envVars[FILE_PATH], Path.GetFileName(filePath)),
                        rollingInterval: RollingInterval.Infinite,
                        rollOnFileSizeLimit: rollingOnFileSizeLimit,
                        retainedFileCountLimit: retainedFileCountLimit,
                        fileSizeLimitBytes: fileSizeLimitBytes,
                        shared: shared,
                        hooks: hooks);
                }
                else
                {
                    loggerConfiguration = loggerConfiguration.WriteTo.File(
                        path: Path.Combine(envVars[FILE_PATH], Path.GetFileName(filePath)),
                        rollingInterval: RollingInterval.Infinite,
                        rollOnFileSizeLimit: rollingOnFileSizeLimit,
                        retainedFileCountLimit: retainedFileCountLimit,
                        fileSizeLimitBytes: fileSizeLimitBytes,
                        shared: shared,
                        outputTemplate: outputTemplate,
                        hooks: hooks);
                }
            }

            // Any non-empty value turns on Serilog's internal diagnostics, appended to
            // ./Logs/Serilog.txt relative to the current working directory. The directory is
            // created first so that AppendAllText has a folder to write into.
            var serilogDebug = Environment.GetEnvironmentVariable("DECISIONS_LOG_SERILOG_DEBUG");
            if (!string.IsNullOrEmpty(serilogDebug))
            {
                Directory.CreateDirectory("./Logs");
                SelfLog.Enable(msg => File.AppendAllText("./Logs/Serilog.txt", msg));
            }

            // Sink providers are found by reflection over the assemblies already loaded at this
            // moment; an assembly loaded later is not scanned.
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                // The empty outer catch absorbs failures in reading an assembly's exported types,
                // such as the NotSupportedException from dynamic assemblies, so one assembly
                // cannot stop the scan.
                try
                {
                    foreach (var type in assembly.ExportedTypes)
                    {
                        // The interface itself is skipped. A type that cannot be created, or that
                        // yields null, throws inside the inner try, and that exception is caught
                        // and recorded only when diagnostics are on.
                        if (type.IsAssignableTo(typeof(ISerilogSinkProvider)) && !type.Equals(typeof(ISerilogSinkProvider)))
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(serilogDebug))
                                {

                                    SelfLog.WriteLine($"Adding {type.FullName} as a log sink\n");
                                }
                                var logProvider = assembly.CreateInstance(type.FullName) as ISerilogSinkProvider;
                                // Each provider receives the same configuration object and the
                                // short file name and adds its sinks to it directly. Providers run
                                // in the order the assemblies and types are enumerated.
                                logProvider.AddToLoggerConfiguration(loggerConfiguration, shortFileName);
                            }
                            catch (Exception e)
                            {
                                if (!string.IsNullOrEmpty(serilogDebug))
                                {
                                    SelfLog.WriteLine($"Exception in AddToLoggerConfiguration: {e.Message}\n");
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // All four InfluxDB values must be non-empty; if any one is missing, no InfluxDB sink
            // is added.
            envVars = LoadEnvironmentValues(INFLUX_ENVIRONMENT_VARIABLES);
            if (envVars.ContainsKey(INFLUXDB_ADDRESS) && envVars.ContainsKey(INFLUXDB_DBNAME) && envVars.ContainsKey(INFLUXDB_USER) && envVars.ContainsKey(INFLUXDB_PASSWORD))
            {
                loggerConfiguration = loggerConfiguration.WriteTo.InfluxDB(
                    shortFileName,
                    envVars[INFLUXDB_ADDRESS],
                    envVars[INFLUXDB_DBNAME],
                    envVars[INFLUXDB_USER],
                    envVars[INFLUXDB_PASSWORD]);
            }

            envVars = LoadEnvironmentValues(LOKI_ENVIRONMENT_VARIABLES);
            if (envVars.ContainsKey(LOKI_ADDRESS))
            {
                // The factory reads envVars when Serilog invokes it. envVars is not reassigned
                // after this point, so it still holds the Loki values, and every event carries the
                // label Application=Decisions.
                loggerConfiguration = loggerConfiguration.WriteTo.LokiHttp(() =>
                {
                    var config = new Serilog.Sinks.Loki.LokiSinkConfiguration();
                    config.LogLabelProvider = new Serilog.Sinks.Loki.Labels.DefaultLogLabelProvider(new Serilog.Sinks.Loki.Labels.LokiLabel[] { new Serilog.Sinks.Loki.Labels.LokiLabel("Application", "Decisions") });
                    config.LokiUrl = envVars[LOKI_ADDRESS];
                    return config;
                });
            }

            // Sinks are fixed when the logger is created here, so later changes to the environment
            // do not affect the returned logger.
            return loggerConfiguration.CreateLogger();
        }

        /// <summary>
        /// Only variables with non-empty values are returned, so the ContainsKey checks above mean
        /// "set and non-empty." A name listed twice produces a single key.
        /// </summary>
        public static Dictionary<string, string> LoadEnvironmentValues(List<string> environmentVariables)
        {
            var values = new Dictionary<string, string>();
            foreach (var variable in environmentVariables)
            {
                var value = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrEmpty(value))
                {
                    values[variable] = value;
                }
            }

            return values;
        }
    }
}
