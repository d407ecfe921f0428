using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Sync;

/// <summary>
/// The committed authority a poll starts from: its revision, binding and checkpoint (null: the next
/// read is a snapshot). A commit succeeds only while the store still holds this exact state.
/// </summary>
public sealed record AuthorityPollState(long Revision, ServingServerBinding Server, bool Durable, string? Checkpoint);

public abstract record AuthorityChangesResult
{
    AuthorityChangesResult() { }

    /// <summary>The feed was read to its end and folded into the retained snapshot.</summary>
    public sealed record Complete(ServingAuthoritySnapshot Snapshot, string Checkpoint) : AuthorityChangesResult;

    /// <summary>The feed cannot continue from the checkpoint; the next read must be a snapshot.</summary>
    public sealed record SnapshotRequired : AuthorityChangesResult;

    /// <summary>Nothing usable was read; the committed state stays as it is.</summary>
    public sealed record Unavailable : AuthorityChangesResult;
}

public interface ITrustedAuthorityChangesReader
{
    ValueTask<AuthorityChangesResult> ReadCompleteAsync(AuthorityPollState state, CancellationToken cancellation);
}

public interface IAuthorityChangesCommitter
{
    AuthorityPollState ReadState();
    bool TryCommit(AuthorityPollState expected, AuthorityChangesResult.Complete update, CancellationToken cancellation);
    bool TryRequireSnapshot(AuthorityPollState expected, CancellationToken cancellation);
}

/// <summary>
/// Content the staging store has written and verified, held until a commit adopts it or it is disposed.
/// </summary>
public interface IVerifiedStagedContent : IAsyncDisposable;
