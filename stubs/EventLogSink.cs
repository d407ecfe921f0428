// Stand-in for the Serilog.Sinks.EventLog package, which no registry here serves: the one
// WriteTo.EventLog overload that ServiceLogging calls (reached on Windows only), writing each
// formatted event to the Windows event log through System.Diagnostics.EventLog.
using System.Diagnostics;
using System.Runtime.Versioning;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace Serilog.Sinks.EventLog;

public static class EventLogLoggerConfigurationExtensions
{
    [SupportedOSPlatform("windows")]
    public static LoggerConfiguration EventLog(
        this LoggerSinkConfiguration sinkConfiguration, ITextFormatter formatter, string source,
        string logName = "Application", bool manageEventSource = false,
        LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
    {
        if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source))
            System.Diagnostics.EventLog.CreateEventSource(source, logName);
        return sinkConfiguration.Sink(new EventLogSink(formatter, source, logName), restrictedToMinimumLevel);
    }
}

[SupportedOSPlatform("windows")]
internal sealed class EventLogSink(ITextFormatter formatter, string source, string logName) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        using var text = new StringWriter();
        formatter.Format(logEvent, text);
        var type = logEvent.Level >= LogEventLevel.Error ? EventLogEntryType.Error
            : logEvent.Level == LogEventLevel.Warning ? EventLogEntryType.Warning
            : EventLogEntryType.Information;
        using var log = new System.Diagnostics.EventLog(logName) { Source = source };
        // The event log refuses messages longer than 31839 characters.
        var message = text.ToString();
        log.WriteEntry(message.Length > 31839 ? message[..31839] : message, type);
    }
}
