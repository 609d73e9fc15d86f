// Part of the stand-ins for Serilog.Sinks.InfluxDB and Serilog.Sinks.Loki, which the NuGet
// registry here does not serve: sends each batch of events as one HTTP POST.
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

        public static long UnixNanoseconds(LogEvent logEvent) => (logEvent.Timestamp.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks) * 100;

        // A failed request throws, so Serilog's self-log reports it.
        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            (await client.PostAsync(url, content(batch))).EnsureSuccessStatusCode();
        }
    }
}
