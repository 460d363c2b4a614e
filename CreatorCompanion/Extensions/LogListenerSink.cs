using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace VCCApp.Extensions;

public static class LogListenerSinkExtensions
{
    public static LoggerConfiguration LogListener(this LoggerSinkConfiguration sinkConfiguration, Action<string, LogEventLevel, DateTimeOffset> listener) =>
        sinkConfiguration.Sink(new LogListenerSink(listener));

    private class LogListenerSink(Action<string, LogEventLevel, DateTimeOffset> listener) : ILogEventSink
    {
        public void Emit(LogEvent logEvent) => listener(logEvent.RenderMessage(), logEvent.Level, logEvent.Timestamp);
    }
}
