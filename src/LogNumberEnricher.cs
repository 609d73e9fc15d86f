/*
 * Gives Serilog events a LogNumber property taken from a per-instance counter that increases with
 * each Enrich call.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System.Threading;


namespace Decisions.Logging
{
    public class LogNumberEnricher : ILogEventEnricher
    {
        private long currentLogEntryNumber = 0;
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // Interlocked keeps numbers unique across concurrent threads, and the first event gets
            // 1.
            var logEntryNumber = Interlocked.Increment(ref currentLogEntryNumber);
            // An event that already has LogNumber keeps its own value, but the counter still
            // advances.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("LogNumber", logEntryNumber));
        }
    }
}
