using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Sync;

/// <summary>The sync runner's bounded log: classified failure reasons only — never
/// a body, cursor, path, URL, or credential.</summary>
public sealed class SyncFailureLog : SaleFailureLog
{
    // Name-compatible helper: reuses the exact family {saleId, reason, repeats}.
    public static string Token(int saleId, string reason, int repeats = 0) =>
        Line("sync:failed", saleId, reason, repeats);

    // The signal is the `sync:failed` prefix: one site, one name.
    public static string Reason(Exception error) => error switch
    {
        OperationCanceledException => "timeout",
        SyncRefusedException { SyncFailure: { } kind } => kind switch
        {
            SyncFailure.Binding => "refused-binding",
            SyncFailure.AwaitingRebind => "awaiting-rebind",
            SyncFailure.SnapshotRequired => "snapshot-required",
            SyncFailure.UpgradeRequired => "upgrade-required",
            SyncFailure.SnapshotRefused => "snapshot-refused",
            SyncFailure.ChangesRefused => "changes-refused",
            SyncFailure.HttpStatus => StatusClass(
                ((SyncRefusedException)error).Status),
            SyncFailure.Timeout => "timeout",
            SyncFailure.Network => "network",
            SyncFailure.Store => "store",
            _ => "other",
        },
        _ => "other",
    };

    /// <summary>
    /// Every line this log writes carries the sync:failed prefix, which is the single family name
    /// that downstream filtering relies on.
    /// </summary>
    public SyncFailureLog(TimeProvider time, Action<string> note)
        : base(time, note, "sync:failed")
    {
    }

    /// <summary>
    /// A refusal with no SyncFailure set, or any exception that is not a refusal, is logged as
    /// "other".
    /// </summary>
    protected override string ReasonOf(Exception error) => Reason(error);
}
