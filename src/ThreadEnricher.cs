/*
 * Adds the current managed thread's id to each event as property ThreadId, unless the event
 * already has one.
 */
using Serilog.Core;
using Serilog.Events;
using System.Threading;

namespace Decisions.Logging
{
    public class ThreadEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("ThreadId", Thread.CurrentThread.ManagedThreadId));
        }
    }
}
