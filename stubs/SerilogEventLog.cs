// Stand-in for Serilog.Sinks.EventLog (not served here): WriteTo.EventLog(source) writes each
// event to System.Diagnostics.EventLog under that source.
using System.Diagnostics;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
    public static class EventLogLoggerConfigurationExtensions
    {
        public static LoggerConfiguration EventLog(this LoggerSinkConfiguration sinkConfiguration, string source)
        {
            return sinkConfiguration.Sink(new EventLogSink(source));
        }

        private class EventLogSink : ILogEventSink
        {
            private readonly string _source;

            public EventLogSink(string source)
            {
                _source = source;
            }

            public void Emit(LogEvent logEvent)
            {
                var type = logEvent.Level >= LogEventLevel.Error ? EventLogEntryType.Error
                    : logEvent.Level == LogEventLevel.Warning ? EventLogEntryType.Warning
                    : EventLogEntryType.Information;
                var message = logEvent.RenderMessage();
                if (logEvent.Exception != null)
                    message += "\n" + logEvent.Exception;
                System.Diagnostics.EventLog.WriteEntry(_source, message, type);
            }
        }
    }
}
