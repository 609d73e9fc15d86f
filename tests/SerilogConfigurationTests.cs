/*
 * Tests SerilogConfiguration through process environment variables. Each test sets the variables
 * it needs, builds a logger, writes events and disposes the logger to flush its sinks. It then
 * checks a per-test temporary folder, the self-log file, or what an InfluxDB or HTTP endpoint
 * received. Dispose clears every variable the configuration reads, turns SelfLog off and deletes
 * the folder, so no test sees another's state. The provider classes here are found by the
 * configuration's scan for ISerilogSinkProvider implementations.
 */
using Serilog;
using Serilog.Debugging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using static Decisions.Logging.SerilogConfiguration;
using static System.Environment;

// Environment variables and SelfLog are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Decisions.Logging.Tests
{
    // Declared before RecordingProvider, so the scan meets them first.
    public class ThrowingProvider : ISerilogSinkProvider
    {
        /// <summary>
        /// Always fails; the provider test expects the self-log to report this message and the
        /// later RecordingProvider still to run.
        /// </summary>
        public void AddToLoggerConfiguration(LoggerConfiguration loggerConfiguration, string shortFileName) => throw new InvalidOperationException("provider failed");
    }

    /// <summary>
    /// Lacks a parameterless constructor; since the provider test expects exactly one recorded
    /// name, this subclass must contribute none.
    /// </summary>
    public class NoParameterlessConstructorProvider : RecordingProvider
    {
        public NoParameterlessConstructorProvider(int unused) { }
    }

    public class RecordingProvider : ISerilogSinkProvider
    {
        /// <summary>
        /// Static because the scan creates its own instances; the provider test clears it first,
        /// since other tests' scans add to it too.
        /// </summary>
        public static List<string> Names = new List<string>();

        public void AddToLoggerConfiguration(LoggerConfiguration loggerConfiguration, string shortFileName) => Names.Add(shortFileName);
    }

    public class SerilogConfigurationTests : IDisposable
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // Unsets every variable the configuration reads, plus the debug switch, so a value
            // left here cannot add sinks to the next test.
            foreach (var name in FILE_ENVIRONMENT_VARIABLES.Concat(INFLUX_ENVIRONMENT_VARIABLES).Concat(LOKI_ENVIRONMENT_VARIABLES).Append("DECISIONS_LOG_SERILOG_DEBUG"))
            {
                SetEnvironmentVariable(name, null);
            }
            SelfLog.Disable();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Disposing the logger flushes and closes its sinks, so files are complete and batched
        /// HTTP posts are sent before any assertion.
        /// </summary>
        private static void Log(ILogger logger, params string[] messages)
        {
            foreach (var message in messages)
            {
                logger.Debug(message);
            }
            ((IDisposable)logger).Dispose();
        }

        private string Read(string name) => File.ReadAllText(Path.Combine(dir, name));

        [Fact]
        public void FileSinkWritesJsonOrTemplateWithThreadIdWhenAsked()
        {
            Log(ConfigureFileSink(Path.Combine(dir, "json.log"), false), "one");
            // With addThreadIdInProperty false no ThreadId is attached, so {ThreadId} renders as
            // nothing and the file holds exactly "two " without a newline.
            Log(ConfigureFileSink(Path.Combine(dir, "text.log"), false, outputTemplate: "{Message} {ThreadId}", addThreadIdInProperty: false), "two");

            Assert.Matches("^\\{\"Timestamp\".*\"MessageTemplate\":\"one\".*\"ThreadId\":\\d+", Read("json.log"));
            Assert.Equal("two ", Read("text.log"));
        }

        [Fact]
        public void FileSinkRollsPastSizeLimitKeepingRetainedCount()
        {
            // Ten events overrun 200 bytes several times with rolling on, yet only two files may
            // remain in the folder.
            Log(ConfigureFileSink(Path.Combine(dir, "app.log"), true, fileSizeLimitBytes: 200, retainedFileCountLimit: 2), Enumerable.Repeat("message", 10).ToArray());

            Assert.Equal(2, Directory.GetFiles(dir).Length);
        }

        [Fact]
        public void EnvironmentFileOutputGoesToVariableFolderAtCallersLevel()
        {
            SetEnvironmentVariable(FILE_PATH, dir);
            // FILE_PATH replaces the caller's folder, so this writes dir/app.log; the supplied
            // Information minimum drops the Debug event that Log writes.
            var logger = ConfigureFromEnvironmentVariables("elsewhere/app.log", false, outputTemplate: "{Message}", configuration: new LoggerConfiguration().MinimumLevel.Information());
            logger.Information("kept");
            Log(logger, "dropped");
            Log(ConfigureFromEnvironmentVariables("elsewhere/debug.log", false), "debug");
            Log(ConfigureFromEnvironmentVariables("elsewhere/ignored.log", false, ignoreFileLogger: true), "x");
            // An empty FILE_PATH counts as unset: even a path inside dir then gets no file, as the
            // final listing shows.
            SetEnvironmentVariable(FILE_PATH, "");
            Log(ConfigureFromEnvironmentVariables(Path.Combine(dir, "unset.log"), false), "x");

            Assert.Equal("kept", Read("app.log"));
            Assert.Contains("\"MessageTemplate\":\"debug\"", Read("debug.log"));
            Assert.Equal(new[] { "app.log", "debug.log" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        }

        [Fact]
        public void ProvidersGetShortFileNamePastFailingOnesAndSelfLogTellsOfThem()
        {
            RecordingProvider.Names.Clear();
            // The self-log file lives under the working directory and is deleted first, so its
            // contents come from this run alone.
            if (File.Exists("./Logs/Serilog.txt"))
            {
                File.Delete("./Logs/Serilog.txt");
            }
            SetEnvironmentVariable("DECISIONS_LOG_SERILOG_DEBUG", "1");
            SetEnvironmentVariable(FILE_PATH, dir);
            // The short file name is the path's name without folder or extension:
            // "C:/logs/app.log" gives "app".
            Log(ConfigureFromEnvironmentVariables("C:/logs/app.log", false, outputTemplate: "{Message}"), "after providers");

            Assert.Equal(new[] { "app" }, RecordingProvider.Names);
            Assert.Equal("after providers", Read("app.log"));
            var selfLog = File.ReadAllText("./Logs/Serilog.txt");
            Assert.Contains("Adding Decisions.Logging.Tests.RecordingProvider as a log sink", selfLog);
            Assert.Contains("Exception in AddToLoggerConfiguration: provider failed", selfLog);
        }

        [Fact]
        public void LoadEnvironmentValuesLeavesOutEmptyAndUnset()
        {
            SetEnvironmentVariable(INFLUXDB_ADDRESS, "http://host");
            SetEnvironmentVariable(INFLUXDB_DBNAME, "");

            // An empty value is left out like an unset one, so only the address remains.
            Assert.Equal(new Dictionary<string, string> { [INFLUXDB_ADDRESS] = "http://host" }, LoadEnvironmentValues(INFLUX_ENVIRONMENT_VARIABLES));
        }

        [Fact]
        public void LogNumberEnricherNumbersFromOneAndKeepsAnEventsOwn()
        {
            SetEnvironmentVariable(FILE_PATH, dir);
            // Trace: "first" gets 1; "own" keeps its own 99 yet still advances the counter to 2;
            // "third" gets 3.
            var logger = ConfigureFromEnvironmentVariables("app.log", false, outputTemplate: "{LogNumber} ", configuration: new LoggerConfiguration().Enrich.With(new LogNumberEnricher()));
            logger.Information("first");
            logger.ForContext("LogNumber", 99).Information("own");
            logger.Information("third");
            ((IDisposable)logger).Dispose();

            Assert.Equal("1 99 3 ", Read("app.log"));

            var parallel = ConfigureFromEnvironmentVariables("parallel.log", false, outputTemplate: "{LogNumber} ", configuration: new LoggerConfiguration().Enrich.With(new LogNumberEnricher()));
            // Sorted, the numbers from ten thousand concurrent events must be exactly 1 to 10000,
            // with no gap or duplicate from a racing counter.
            Parallel.For(0, 10000, i => parallel.Information("event"));
            ((IDisposable)parallel).Dispose();
            Assert.Equal(Enumerable.Range(1, 10000), Read("parallel.log").Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).OrderBy(n => n));
        }

        [Fact]
        public async Task InfluxDBGetsEventsOnlyWhenAllFourVariablesAreSet()
        {
            var db = "logs" + Guid.NewGuid().ToString("N");
            await http.PostAsync("http://127.0.0.1:8086/query", new FormUrlEncodedContent(new Dictionary<string, string> { ["q"] = $"CREATE DATABASE {db}" }));
            SetEnvironmentVariable(INFLUXDB_ADDRESS, "http://127.0.0.1:8086");
            SetEnvironmentVariable(INFLUXDB_DBNAME, db);
            SetEnvironmentVariable(INFLUXDB_USER, "user");
            SetEnvironmentVariable(INFLUXDB_PASSWORD, "");
            // The empty password counts as unset, so this logger has no InfluxDB sink and
            // "skipped" never appears in the result.
            Log(ConfigureFromEnvironmentVariables("C:/logs/app.log", false), "skipped");
            SetEnvironmentVariable(INFLUXDB_PASSWORD, "secret");
            Log(ConfigureFromEnvironmentVariables("C:/logs/app.log", false), "one", "two");

            var result = await http.GetStringAsync($"http://127.0.0.1:8086/query?db={db}&q=" + Uri.EscapeDataString("SELECT source, message FROM log"));
            Assert.Matches("\"values\":\\[\\[\"[^\"]+\",\"app\",\"one\"\\],\\[\"[^\"]+\",\"app\",\"two\"\\]\\]", result);
        }

        [Fact]
        public async Task LokiGetsEventsWithFixedLabelAndLevel()
        {
            // Binding port 0 and then stopping obtains a free port number for the HttpListener.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var address = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            // Accepts a single request, so the assertion also proves both events went in one push.
            var push = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                var body = context.Request.Url.AbsolutePath + " " + await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.StatusCode = 204;
                context.Response.Close();
                return body;
            });
            SetEnvironmentVariable(LOKI_ADDRESS, address);
            Log(ConfigureFromEnvironmentVariables("C:/logs/app.log", false), "one", "two");

            // One stream for the Debug level, with a fixed Application label of Decisions and both
            // messages in order.
            Assert.Matches("^/loki/api/v1/push \\{\"streams\":\\[\\{\"stream\":\\{\"Application\":\"Decisions\",\"level\":\"Debug\"\\},\"values\":\\[\\[\"\\d+\",\"one\"\\],\\[\"\\d+\",\"two\"\\]\\]\\}\\]\\}$", await push);
        }
    }
}
