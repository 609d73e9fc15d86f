// Part of the stand-ins for Serilog.Sinks.InfluxDB and Serilog.Sinks.Loki, which the NuGet
// registry here does not serve: sends each batch of events as one HTTP POST.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Serilog
{
    internal class HttpPostSink(string url, Func<IReadOnlyCollection<LogEvent>, HttpContent> content) : IBatchedLogEventSink
    {
        private static readonly HttpClient client = new HttpClient();

        // The first event waits for its batch too, so a logger's events go in one request.
        public static LoggerConfiguration WriteTo(LoggerSinkConfiguration sinkConfiguration, string url, Func<IReadOnlyCollection<LogEvent>, HttpContent> content) =>
            sinkConfiguration.Sink(new HttpPostSink(url, content), new BatchingOptions { EagerlyEmitFirstEvent = false });

        public static long UnixNanoseconds(LogEvent logEvent) => (logEvent.Timestamp.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) * 100;

        // A failed request throws, so Serilog's self-log reports it.
        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            (await client.PostAsync(url, content(batch))).EnsureSuccessStatusCode();
        }
    }
}
