// Stand-in for the package Serilog.Sinks.InfluxDB, which the NuGet registry here does not serve:
// only WriteTo.InfluxDB(...), writing InfluxDB 1.x line protocol.
using Serilog.Configuration;
using Serilog.Events;
using System;
using System.Linq;
using System.Net.Http;

namespace Serilog
{
    public static class InfluxDBLoggerConfigurationExtensions
    {
        /// <summary>
        /// Writes each event as a point of measurement "log", tagged with source and level.
        /// </summary>
        public static LoggerConfiguration InfluxDB(this LoggerSinkConfiguration sinkConfiguration, string source, string address, string dbName, string username, string password)
        {
            var url = $"{address.TrimEnd('/')}/write?db={Uri.EscapeDataString(dbName)}&u={Uri.EscapeDataString(username)}&p={Uri.EscapeDataString(password)}";
            return HttpPostSink.WriteTo(sinkConfiguration, url, batch => new StringContent(string.Join("\n", batch.Select(e => Point(source, e)))));
        }

        // Line protocol: a tag value escapes commas, equals signs and spaces; a string field
        // escapes backslashes and double quotes.
        private static string Point(string source, LogEvent logEvent)
        {
            var tag = source.Replace(",", "\\,").Replace("=", "\\=").Replace(" ", "\\ ");
            var message = logEvent.RenderMessage().Replace("\\", "\\\\").Replace("\"", "\\\"");
            return $"log,source={tag},level={logEvent.Level} message=\"{message}\" {HttpPostSink.UnixNanoseconds(logEvent)}";
        }
    }
}
