// Stand-in for the package Serilog.Sinks.Loki, which the NuGet registry here does not serve:
// only WriteTo.LokiHttp(...) and the types that it is configured with, pushing JSON to Loki.
using Serilog.Configuration;
using Serilog.Sinks.Loki;
using Serilog.Sinks.Loki.Labels;
using System;
using System.Linq;
using System.Net.Http.Json;

namespace Serilog
{
    public static class LokiLoggerConfigurationExtensions
    {
        /// <summary>
        /// Pushes events to {LokiUrl}/loki/api/v1/push, one stream per level, labelled with the
        /// provider's labels and level.
        /// </summary>
        public static LoggerConfiguration LokiHttp(this LoggerSinkConfiguration sinkConfiguration, Func<LokiSinkConfiguration> configure)
        {
            var config = configure();
            return HttpPostSink.WriteTo(sinkConfiguration, $"{config.LokiUrl.TrimEnd('/')}/loki/api/v1/push", batch => JsonContent.Create(new
            {
                streams = batch.GroupBy(e => e.Level).Select(level => new
                {
                    stream = config.LogLabelProvider.Labels.Append(new LokiLabel("level", level.Key.ToString())).ToDictionary(l => l.Key, l => l.Value),
                    values = level.Select(e => new[] { HttpPostSink.UnixNanoseconds(e).ToString(), e.RenderMessage() })
                })
            }));
        }
    }
}

namespace Serilog.Sinks.Loki
{
    public class LokiSinkConfiguration
    {
        public string LokiUrl { get; set; }
        public Labels.DefaultLogLabelProvider LogLabelProvider { get; set; }
    }
}

namespace Serilog.Sinks.Loki.Labels
{
    public record LokiLabel(string Key, string Value);

    public record DefaultLogLabelProvider(LokiLabel[] Labels);
}
