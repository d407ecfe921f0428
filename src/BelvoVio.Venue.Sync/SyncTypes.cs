/*
 * Shared value types for a venue sync run: limits on a run, the outcomes of one feed fetch,
 * verified downloaded items, rebind audit records and the exception that refuses a sync. A feed
 * fetch is reported as one of the SyncFeedResult records, with status and failure details carried
 * only by the unavailable case.
 */
using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace BelvoVio.Venue.Sync;

/// <summary>
/// Token uses invariant formatting and only the first 8 hex digits of each GUID, so a profile
/// switch yields a "profile-rebind" segment in an otherwise same-shaped string.
/// </summary>
public sealed record SyncRebind(
    int SaleId,
    Guid From,
    Guid To,
    int Kept,
    int Dropped,
    bool ProfileSwitch = false) {
    /// <summary>Bounded audit value.</summary>
    public string Token =>
        FormattableString.Invariant(
            $"sync:{(ProfileSwitch ? "profile-rebind" : "rebind")}:sale-{SaleId}:from-{From.ToString("N")[..8]}:to-{To.ToString("N")[..8]}:kept-{Kept}:dropped-{Dropped}");
}

public sealed record SyncLimits(
    int MaximumPages,
    int MaximumEntries,
    int DownloadsPerRun,
    long DownloadBytesPerRun,
    int ChunkBytes,
    int DownloadConcurrency = 1);

public abstract record SyncFeedResult;
/// <summary>
/// CoverageHeaders defaults to an uninitialized ImmutableArray, so readers must check IsDefault
/// before enumerating it.
/// </summary>
public sealed record SyncFeedPage(ReadOnlyMemory<byte> Body, ImmutableArray<string> CheckpointHeaders, int SyncVersion = 1, bool UpgradeRequired = false, ImmutableArray<string> CoverageHeaders = default) : SyncFeedResult;
public sealed record SyncFeedSnapshotRequired : SyncFeedResult;
public sealed record SyncFeedUnavailable : SyncFeedResult {
    public SyncFailure Failure { get; init; }
    public int? Status { get; init; }
}
public sealed record SyncFeedUpgradeRequired : SyncFeedResult;

public sealed record VerifiedSyncItem(
    ManifestEntry Entry,
    IVerifiedStagedContent Content);

public sealed class SyncRefusedException : Exception {
    public DownloadFailure DownloadFailure { get; }

    /// <summary>
    /// Without an argument the refusal is classified as DownloadFailure.Other.
    /// </summary>
    public SyncRefusedException()
        : this(DownloadFailure.Other)
    {
    }

    public SyncRefusedException(DownloadFailure downloadFailure)
        : base("Venue sync unavailable") {
        DownloadFailure = downloadFailure;
    }

    public TimeSpan? RetryAfter { get; init; }
    public bool ServerError { get; init; }
    public bool LocalHold { get; init; }
    public bool BatchStopped { get; init; }

    public int? Status { get; init; }

    public SyncFailure? SyncFailure { get; init; }
}
