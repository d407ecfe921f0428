/*
 * Turns download exceptions into short reason codes under the "download:failed" prefix. The
 * inherited `Failed` method uses those codes to deduplicate repeats per sale and reason. `Token`
 * builds the same line text directly. `DownloadHoldEvent` formats hold start and end transitions.
 */
using System.Globalization;

namespace BelvoVio.Venue.Sync;

/// Signed-download damage, reported under the download failure prefix.
public sealed class DownloadFailureLog : SaleFailureLog
{
    private const string Prefix = "download:failed";

    public DownloadFailureLog(TimeProvider time, Action<string> note) : base(time, note, Prefix) { }

    /// <summary>
    /// `SaleFailureLog.Failed` calls this to get the key it counts repeats under.
    /// </summary>
    protected override string ReasonOf(Exception error) => Reason(error);

    /// <summary>
    /// For example, `Token(7, "hash")` gives "download:failed:hash:sale-7", and with `repeats` 3 it
    /// appends ":repeats-3".
    /// </summary>
    public static string Token(int saleId, string reason, int repeats = 0) => Line(Prefix, saleId, reason, repeats);

    /// <summary>
    /// Exceptions that are not `SyncRefusedException`, and unlisted failure kinds, both map to
    /// "other". An HTTP status of 404 maps to "http-4xx", and a null status maps to "http-other".
    /// </summary>
    public static string Reason(Exception error) => error is SyncRefusedException refusal ? refusal.DownloadFailure switch
    {
        DownloadFailure.RefusedHeaders => "refused-headers",
        DownloadFailure.RefusedOrigin => "refused-origin",
        DownloadFailure.HttpStatus => StatusClass(refusal.Status),
        DownloadFailure.TimeoutTtfb => "timeout-ttfb",
        DownloadFailure.TimeoutIdle => "timeout-idle",
        DownloadFailure.TimeoutTotal => "timeout-total",
        DownloadFailure.AuthorizationWindow => "authorization-window",
        DownloadFailure.Length => "length",
        DownloadFailure.Hash => "hash",
        DownloadFailure.Signature => "signature",
        DownloadFailure.AuthorizationMismatch => "authorization-mismatch",
        DownloadFailure.AuthorizationMalformed => "authorization-malformed",
        DownloadFailure.AuthorizeStatus => refusal.ServerError ? "authorize-5xx" : "authorize-status",
        DownloadFailure.AuthorizeTimeout => "authorize-timeout",
        DownloadFailure.AuthorizeThrottled => "authorize-throttled",
        DownloadFailure.AuthorizeUnavailable => "authorize-unavailable",
        DownloadFailure.AuthorizeDenied => "authorize-denied",
        DownloadFailure.AuthorizeBatchRejected => "authorize-batch-rejected",
        _ => "other",
    } : "other";
}

public sealed record DownloadHoldEvent(bool Started, DownloadHoldCause Cause, int Seconds)
{
    /// <summary>
    /// For example, a start caused by throttling with `Seconds` 4 gives
    /// "download-hold:start:throttled:4s". Any cause other than `Throttled` prints as
    /// "server-error".
    /// </summary>
    public string Token => $"download-hold:{(Started ? "start" : "end")}:{(Cause == DownloadHoldCause.Throttled ? "throttled" : "server-error")}:{Seconds.ToString(CultureInfo.InvariantCulture)}s";
}
