/*
 * Defines the records passed through serving admission (identity, metadata, limits, admission
 * outcome, health and overload counts) and a per-session read budget. SessionReadBudget counts
 * each session's concurrent reads under one lock. Every successful TryAcquire needs a matching
 * Release for the same session, or that session keeps its slot.
 */
namespace BelvoVio.Venue.Serving;

public sealed record ServingIdentity(int SaleId,Guid RepresentationId,string Version,string Context);

public sealed record ServingMetadata(ServingIdentity Identity,long Length,string? Mime,MediaKind Kind);

public sealed record ServingLimits(
    int MaximumConcurrentReads,
    int ChunkBytes,
    TimeSpan OperationTimeout,
    int MaximumReadsPerSession = 0,
    int MaximumAdmissionsPerPeer = 0)
{
    public static ServingLimits Pilot { get; } = new(64,65536,TimeSpan.FromSeconds(10),16,32);
}

public sealed record ServingAdmission(
    ServingFailure? Failure,
    ServingMetadata? Metadata=null,
    IServingLease? Lease=null,
    Guid? VerifiedSession=null);

public sealed record ServingHealth(
    ServingFailure? Failure,
    long? LastSyncedAt,
    bool UpgradeRequired=false)
{
    public long? AuthorityAgeMilliseconds { get; init; }
}

public interface IServingCapabilities
{
    ValueTask<bool> StillsActiveAsync(CancellationToken cancellation);

    /// <summary>
    /// This default implementation reports false; an implementing type may supply its own.
    /// </summary>
    public bool BrowserActive => false;
}

public sealed record ServingOverloadCounts(
    long Admission,
    long SmallReads,
    long LargeReads,
    long ClientReads,
    long PeerAdmissions);

internal sealed class SessionReadBudget(int maximumPerSession,int maximumSessions)
{
    int PerSession=maximumPerSession;
    int Sessions=maximumSessions;
    readonly object gate=new();
    readonly Dictionary<Guid,int> active=new();

    internal int ActiveSessions { get { lock(gate) return active.Count; } }

    internal bool TryAcquire(Guid session)
    {
        lock(gate)
        {
            int count=active.GetValueOrDefault(session);
            // An empty session is always refused, and a new session is refused once the table is
            // full. With PerSession 16 and Sessions 2 and two sessions active, a third session
            // fails, while an existing session at 3 reads goes to 4.
            if(session==Guid.Empty||count>=PerSession||(count==0&&active.Count>=Sessions))
                return false;
            active[session]=count+1;
            return true;
        }
    }

    internal void Release(Guid session)
    {
        lock(gate)
        {
            // Releasing an unknown session does nothing, so surplus releases cannot drive a count
            // negative.
            if(!active.TryGetValue(session,out int count))
                return;
            // Removing the entry on its last read frees a session slot for another session.
            if(count<=1)
                active.Remove(session);
            else
                active[session]=count-1;
        }
    }
}
