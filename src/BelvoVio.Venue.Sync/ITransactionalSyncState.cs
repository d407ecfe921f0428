/*
 * Declares the storage contracts sync commits go through: each commit takes the caller's session
 * and an expected revision and reports a bool outcome. Staged content from BeginAsync, once
 * written and sealed, becomes the verified content that CommitHeldAsync accepts.
 */
namespace BelvoVio.Venue.Sync;

public interface ISyncSession { SyncScope Scope { get; } bool IsCurrent { get; } }
public interface ITransactionalSyncBatchState : ITransactionalSyncState
{
    /// <summary>
    /// Carries a list of verified items under one expected revision rather than one entry.
    /// </summary>
    ValueTask<bool> CommitHeldBatchAsync(
        ISyncSession session, long expectedRevision,
        IReadOnlyList<VerifiedSyncItem> items,
        CancellationToken cancellation);
}
public interface ITransactionalSyncState
{
    ValueTask<SyncState> ReadAsync(SyncScope scope, CancellationToken cancellation);
    ValueTask<bool> CommitAsync(
        ISyncSession session, long expectedRevision, SyncState next,
        RemovalFence fence, CancellationToken cancellation);
    /// <summary>A newly verified safe-to-show representation. Availability does
    /// not wait for serving upgrade or relocation verification.</summary>
    ValueTask<bool> CommitHeldAsync(
        ISyncSession session, long expectedRevision, ManifestEntry entry,
        IVerifiedStagedContent content, CancellationToken cancellation);
}
public interface IVerifiedSyncStorage
{
    /// <summary>
    /// Fill the returned write with WriteAsync, then seal it with SealAsync.
    /// </summary>
    ValueTask<IStagingWrite> BeginAsync(
        ISyncSession session, Binding binding, ManifestEntry entry, CancellationToken cancellation);
}
public interface ISyncDeviceCredential { string ReadCurrent(SyncScope scope); }
