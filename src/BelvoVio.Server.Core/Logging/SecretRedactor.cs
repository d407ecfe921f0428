/*
 * Renders log events through a formatter that masks configured secret strings, then sends them to
 * a rolling file, an optional console, an optional caller-supplied writer and, on Windows, the
 * Application event log. SecretRedactor holds the current secret list. Each RedactingFormatter
 * wraps an inner formatter and passes that formatter's fully rendered text through the redactor,
 * so message, property and exception text are all masked. Secrets can be set after the logger is
 * built, because every formatter keeps a reference to the shared redactor and reads its list on
 * each event.
 */
using Serilog;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.EventLog;

namespace BelvoVio.Server.Core.Logging;

/// <summary>
/// Masks configured secrets (six characters or longer) in rendered log output.
/// </summary>
public sealed class SecretRedactor
{
    /// <summary>
    /// SetSecrets swaps in a whole new array rather than changing this one, so a Redact call
    /// already looping keeps a consistent snapshot.
    /// </summary>
    private volatile string[] _secrets = Array.Empty<string>();

    /// <summary>
    /// Drops null values, empty values, values shorter than six characters and duplicates; each
    /// call replaces the previous list entirely.
    /// </summary>
    public void SetSecrets(params string?[] secrets) =>
        _secrets = secrets.Where(s => !string.IsNullOrEmpty(s) && s.Length >= 6)
            .Select(s => s!).Distinct().ToArray();

    public string Redact(string text)
    {
        foreach (string s in _secrets)
            if (text.Contains(s, StringComparison.Ordinal))
                text = text.Replace(s, Mask(s), StringComparison.Ordinal);
        return text;
    }

    /// <summary>
    /// A ten-character token becomes "****" followed by its last four characters; a token of eight
    /// characters or fewer becomes just "****".
    /// </summary>
    public static string Mask(string? token) =>
        string.IsNullOrEmpty(token) ? "(not set)"
            : token.Length > 8 ? "****" + token[^4..] : "****";
}

public sealed class RedactingFormatter : ITextFormatter
{
    private readonly ITextFormatter _inner;
    private readonly SecretRedactor _redactor;

    public RedactingFormatter(ITextFormatter inner, SecretRedactor redactor)
    {
        _inner = inner;
        _redactor = redactor;
    }

    public void Format(LogEvent logEvent, TextWriter output)
    {
        // Rendering into a buffer first lets the whole event text be redacted before any of it
        // reaches the sink.
        using var sw = new StringWriter();
        _inner.Format(logEvent, sw);
        output.Write(_redactor.Redact(sw.ToString()));
    }
}

public static class ServiceLogging
{
    private const string Template =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    /// <summary>
    /// Daily rolling file (20 MB per file, 30 files retained) in the log directory, plus an
    /// optional console sink, an optional extra writer, and the Windows Application event log
    /// (warning and above). Framework sources are floored at warning.
    /// </summary>
    public static Serilog.ILogger Create(
        string logDir, string filePrefix, string eventLogSource, SecretRedactor redactor,
        bool console = true, TextWriter? extraSink = null)
    {
        Directory.CreateDirectory(logDir);
        var fmt = new RedactingFormatter(
            new MessageTemplateTextFormatter(Template), redactor);
        LoggerConfiguration lc = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System", LogEventLevel.Warning)
            .MinimumLevel.Override("FellowOakDicom", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(fmt, Path.Combine(logDir, filePrefix + "-.log"),
                rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 20 * 1024 * 1024,
                retainedFileCountLimit: 30, rollOnFileSizeLimit: true,
                flushToDiskInterval: TimeSpan.FromSeconds(1));
        if (console) lc = lc.WriteTo.Console(fmt);
        if (extraSink is not null) lc = lc.WriteTo.Sink(new TextWriterSink(fmt, extraSink));
        // The event log gets a shorter template with no timestamp or level, receives only warning
        // and above, and uses its own redacting formatter.
        if (OperatingSystem.IsWindows())
            lc = lc.WriteTo.EventLog(
                new RedactingFormatter(
                    new MessageTemplateTextFormatter("{Message:lj}{NewLine}{Exception}"), redactor),
                eventLogSource, logName: "Application", manageEventSource: false,
                restrictedToMinimumLevel: LogEventLevel.Warning);
        return lc.CreateLogger();
    }
}

internal sealed class TextWriterSink : Serilog.Core.ILogEventSink
{
    private readonly ITextFormatter _fmt;
    private readonly TextWriter _w;

    public TextWriterSink(ITextFormatter fmt, TextWriter w) { _fmt = fmt; _w = w; }

    public void Emit(LogEvent logEvent)
    {
        // Locks on the writer itself, so concurrent events are formatted and flushed one at a time
        // without interleaving.
        lock (_w)
        {
            _fmt.Format(logEvent, _w);
            _w.Flush();
        }
    }
}
