using System.Collections.Concurrent;
using System.Collections.Immutable;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Storage;
using BelvoVio.Venue.Sync;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Venue.Runtime;

// The venue's reports to the cloud: its heartbeat and each synced sale's lot progress.
internal sealed partial class VenueRuntime
{
    // Well inside the 15 minutes after which the cloud clock expires without an accepted reply.
    internal static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);
    private static readonly IReadOnlySet<Guid> NoneFailing = ImmutableHashSet<Guid>.Empty;

    private readonly StillAdmissionPolicy stillAdmission = new();
    // Each synced scope's session: the coordinator keeps an item's failures by session.
    private readonly ConcurrentDictionary<SyncScope, VenueSyncSession> sessions = [];
    private SignedServingAuthority authority = null!;
    private VenueHeartbeatSender? heartbeat;
    private VenueLotTelemetrySender? lots;

    private VenueHeartbeatSequence Sequence(string name) =>
        new(VenueDirectory, enrolled.VenueId, enrolled.ServerId, enrolled.Revision, files.Check, files, name);

    private async Task<TimeSpan> HeartbeatStepAsync(CancellationToken stop)
    {
        heartbeat ??= new VenueHeartbeatSender(api, Sequence("heartbeat.json"), clock, SnapshotAsync);
        if (await heartbeat.SendAsync(stop)) return HeartbeatInterval;
        logger.LogWarning("Venue heartbeat not accepted");
        return RetryAfterFailure;
    }

    private Task<TimeSpan> LotTelemetryStepAsync(CancellationToken stop)
    {
        // A sale the plan in force no longer syncs is not reported.
        lots ??= new VenueLotTelemetrySender(api, Sequence("lots.json"), clock, scope => Volatile.Read(ref plan)?.Sync.Contains(scope) != true);
        return lots.StepAsync(Volatile.Read(ref plan)?.Sync ?? [], Measure, stop);
    }

    // A sale's lots while its committed state reads back; its failing items from the coordinator.
    private ImmutableArray<VenueLotReport>? Measure(SyncScope scope) =>
        State!.ReadCommittedSale(scope) is { } sale
            ? VenueLotTelemetry.Measure(scope, sale, Volatile.Read(ref coordinator) is { } engine && sessions.TryGetValue(scope, out var session)
                ? engine.FailingItems(session) : NoneFailing)
            : null;

    private StillServingCapabilities Capabilities() => new(State!, Volatile.Read(ref plan)?.Sync ?? [], stillAdmission);

    // The heartbeat's facts, or none while the store cannot be measured. Health: 1 serving, 2 syncing,
    // 3 degraded (low disk or a store refusal), 4 not serving.
    private async ValueTask<VenueHeartbeatSnapshot?> SnapshotAsync(CancellationToken stop)
    {
        if (budget?.MeasureStore() is not { } store) return null;
        var current = Volatile.Read(ref plan);
        var serving = await authority.HealthAsync(stop);
        var health = serving.Failure is not null ? 4 : store.LowDisk || State!.DegradedReason is not null ? 3
            : current is null || VenueSyncProgress.Syncing(State!, current.Sync) ? 2 : 1;
        var (code, count) = errors.Current(store.LowDisk);
        var stills = await Capabilities().StillsActiveAsync(stop);
        return new VenueHeartbeatSnapshot(VenueHeartbeatWire.HostVersion, health, store.CapacityBytes, store.UsedBytes, store.FreeBytes,
            code, count, stills, serving.UpgradeRequired, SyncProfile: current?.SyncProfile ?? 0);
    }
}
