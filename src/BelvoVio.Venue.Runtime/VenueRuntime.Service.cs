using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using BelvoVio.Server.Core.Hosting;
using BelvoVio.Venue.Pairing;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Storage;
using BelvoVio.Venue.Sync;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Venue.Runtime;

/// <summary>
/// The venue role's runtime. Once the venue is enrolled it runs from the enrollment record: the
/// encrypted store under <c>&lt;data-dir&gt;/venue</c>, the desired-state poller and, for each sale the
/// plan syncs, its sync passes and downloads; sales the plan no longer keeps are retired, their keys
/// shredded and their files reclaimed. It serves the held items over HTTPS (VenueRuntime.Serving.cs).
/// </summary>
internal sealed partial class VenueRuntime(VenuePairing pairing, string dataDirectory, IVenueSecretProtector protector,
    ILogger<VenueRuntime> logger) : BackgroundService
{
    private const string StoreMaster = "store-master";
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(1);
    // A pass yields the sync lane to other sales' polls after this long, once it has committed a page.
    private static readonly TimeSpan PassBudget = TimeSpan.FromMinutes(2);
    // Within the coordinator's own bounds: its page and entry maxima, one feed pass of downloads per
    // run, 2 GiB and one encrypted chunk at a time.
    private static readonly SyncLimits Limits = new(SyncCoordinator.MaximumSnapshotPages, SyncCoordinator.MaximumSaleEntries,
        SyncCoordinator.PagesPerSync, 2_147_483_648, EncryptedSaleStore.ChunkBytes, VenueDesiredStateWire.DefaultDownloadLanes);
    private const int ReclaimBatch = 256;

    private readonly StoreFiles files = new();
    private readonly VenueCloudClock clock = new();
    private readonly SemaphoreSlim maintenance = new(1, 1);
    private readonly Dictionary<SyncScope, Task> sales = [];
    private Enrollment enrolled = null!;
    private SyncFailureLog syncLog = null!;
    private DownloadFailureLog downloadLog = null!;
    private DownloadPacer pacer = null!;
    private VenueSyncCredential credential = null!;
    private VenueDeviceApi api = null!;
    private VenueDesiredStatePoller poller = null!;
    private VenueSalePlan? plan;
    private VenueSealedSecrets secrets = null!;
    private SaleKeyHierarchy? keys;
    private VenueStoreBudget? budget;
    private SyncStagingStore staging = null!;
    // The sync engine of the plan's download origins, and the stop of its sale loops.
    private ImmutableArray<string> origins;
    private HttpSyncTransport? transport;
    private SyncCoordinator? coordinator;
    private CancellationTokenSource? syncing;

    // The venue's own files: sealed secrets, and the key, object and state roots of the store.
    private string VenueDirectory => Path.Combine(dataDirectory, "venue");

    /// <summary>The venue's durable state, once the runtime has opened the store.</summary>
    internal DurableVenueState? State { get; private set; }

    /// <summary>The encrypted object store, once the runtime has opened it.</summary>
    internal EncryptedSaleStore? Bytes { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        await pairing.Enrolled.WaitAsync(stop);
        using (var record = pairing.Read() ?? throw new VenueRuntimeRefusal())
            enrolled = new(record.VenueId, record.ServerId, record.Revision, record.Issuer, Encoding.ASCII.GetString(record.Credential));
        if (!VenueDeviceApi.ValidCredential(enrolled.Credential, enrolled.ServerId)) throw new VenueRuntimeRefusal();
        Action<string> note = line => logger.LogWarning("{Note}", line);
        (syncLog, downloadLog) = (new(TimeProvider.System, note), new(TimeProvider.System, note));
        pacer = new DownloadPacer(TimeProvider.System, report: hold => note(hold.Token));
        credential = new VenueSyncCredential(enrolled.Credential, enrolled.ServerId, enrolled.Revision);
        api = new VenueDeviceApi(() => enrolled.Credential, clock);
        poller = new VenueDesiredStatePoller(new VenueDesiredStateClient(api), enrolled.VenueId, enrolled.ServerId, enrolled.Revision,
            enrolled.Issuer, TrustedNow, note);
        try
        {
            await OpenStoreAsync(stop);
            OpenServing();
            logger.LogInformation("Venue runtime started: venue {VenueId}, server {ServerId}", enrolled.VenueId, enrolled.ServerId);
            await Task.WhenAll(Loop("desired-state", DesiredStateStepAsync, stop), Loop("authority", AuthorityStepAsync, stop),
                Loop("grant-keys", KeysStepAsync, stop), CertificateAsync(stop), Loop("listener", ListenerStepAsync, stop),
                Loop("heartbeat", HeartbeatStepAsync, stop), Loop("lot-telemetry", LotTelemetryStepAsync, stop),
                Loop("discovery", DiscoveryStepAsync, stop), PresenceAsync(stop));
        }
        finally
        {
            await StopSalesAsync();
            await StopServingAsync();
            State?.Dispose();
            keys?.Dispose();
            budget?.Dispose();
            api.Dispose();
        }
    }

    // The store, composed before anything opens it: the sealed store master (created once), the
    // layout of the key, object and state roots, the key hierarchy, the budget, the encrypted object
    // store, its staging sink and the durable state, then one sweep of orphans.
    private async Task OpenStoreAsync(CancellationToken stop)
    {
        var (keyRoot, objectRoot, stateRoot) = (Path.Combine(VenueDirectory, "keys"), Path.Combine(VenueDirectory, "objects"),
            Path.Combine(VenueDirectory, "state"));
        files.CreateDirectory(VenueDirectory);
        secrets = new VenueSealedSecrets(VenueDirectory, new VenueSecretBinding(PairingOptions.ServiceName, pairing.Options.ServiceSid,
            pairing.Options.InstallationId, enrolled.Issuer, enrolled.VenueId, enrolled.ServerId), protector, files.Check, files);
        if (secrets.Inspect(StoreMaster) != VenueSecretState.Current)
        {
            // Nothing sealed under an earlier master opens under a new one: the store starts empty.
            if (Directory.Exists(keyRoot)) File.Delete(Path.Combine(keyRoot, StoreLayout.MarkerName));
            secrets.WriteNew(StoreMaster, RandomNumberGenerator.GetBytes(32));
        }
        if (StoreLayout.EnsureCurrent(files, keyRoot, objectRoot, stateRoot)) logger.LogWarning("Venue store emptied: no trusted layout");
        var master = secrets.Read(StoreMaster);
        try { keys = new SaleKeyHierarchy(keyRoot, master, files); }
        finally { CryptographicOperations.ZeroMemory(master); }
        files.CreateDirectory(objectRoot);
        budget = new VenueStoreBudget(objectRoot, VenueStorageBudget.MaximumBytes(null)!.Value, VenueStorageBudget.MinimumFreeBytes,
            checkPath: files.Check);
        Bytes = new EncryptedSaleStore(objectRoot, keys, budget, files);
        staging = new SyncStagingStore(Bytes);
        State = new DurableVenueState(stateRoot, staging, new ServingAuthoritySnapshot(Server, ServingSyncMode.Operational, 0, 0,
            ImmutableDictionary<int, long>.Empty, ImmutableDictionary<int, long>.Empty, [], [],
            ImmutableDictionary<string, ServingPublicKey>.Empty, ImmutableDictionary<ServingIdentity, ServingManifestEntry>.Empty), files);
        Action<string, string> storeEvent = (code, detail) => logger.LogInformation("Venue store {Code}: {Detail}", code, detail);
        foreach (var (code, detail) in State.StartupEvents) storeEvent(code, detail);
        State.StoreEvent = storeEvent;
        await State.SweepOrphansAsync(stop);
    }

    // One step method driven at the interval it returns; a failed step is logged and tried again.
    private async Task Loop(string name, Func<CancellationToken, Task<TimeSpan>> step, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TimeSpan wait;
            try { wait = await step(stop); }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception failure)
            {
                logger.LogWarning("Venue {Loop} step failed: {Reason}", name, failure.Message);
                wait = RetryAfterFailure;
            }
            try { await Task.Delay(wait, stop); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task<TimeSpan> DesiredStateStepAsync(CancellationToken stop)
    {
        var wait = await poller.StepAsync(stop);
        if (poller.CurrentPlan() is { } next) await ApplyAsync(next, stop);
        await MaintainAsync(stop);
        return wait;
    }

    // The plan in force: sales it no longer keeps are retired, and each sale it syncs has its loop on
    // the sync engine of the plan's download origins.
    private async Task ApplyAsync(VenueSalePlan next, CancellationToken stop)
    {
        var changed = !next.Equals(plan);
        // Sessions read the plan, so a sale left out stops before its state is retired.
        Volatile.Write(ref plan, next);
        if (changed)
        {
            logger.LogInformation("Desired state: {Sync} sale(s) to sync, {Keep} kept", next.Sync.Length, next.Keep.Count);
            var retired = State!.Snapshot.Sales.Keys.Where(id => !next.Keep.Contains(id)).Order().ToArray();
            if (!State.RetireSalesExcept(next.Keep, stop)) logger.LogWarning("Venue store refused to retire sales");
            else if (retired.Length > 0) logger.LogInformation("Sales retired: {Sales}", string.Join(", ", retired));
        }
        if (transport is not null && !origins.SequenceEqual(next.DownloadOrigins)) await StopSalesAsync();
        // The authority feed reads through the same transport, for as long as the plan names a sale.
        if (next.Sync.IsEmpty && next.Authority is null) return;
        if (transport is null)
        {
            origins = next.DownloadOrigins;
            transport = new HttpSyncTransport(new Uri(VenueDeviceApi.ApiOrigin), origins.Select(o => new Uri(o)), credential, TimeProvider.System);
            coordinator = new SyncCoordinator(Limits, transport, State, transport, staging, TimeProvider.System, pacer: pacer);
            syncing = CancellationTokenSource.CreateLinkedTokenSource(stop);
        }
        coordinator!.SetDownloadConcurrency(next.DownloadLanes);
        foreach (var ended in sales.Where(sale => sale.Value.IsCompleted).Select(sale => sale.Key).ToArray()) sales.Remove(ended);
        foreach (var scope in next.Sync.Where(scope => !sales.ContainsKey(scope)))
        {
            var session = sessions[scope] = new VenueSyncSession(scope, () => Volatile.Read(ref plan));
            var (engine, token) = (coordinator, syncing!.Token);
            sales[scope] = Task.Run(() => SaleLoop(session, engine, token));
        }
    }

    private async Task StopSalesAsync()
    {
        syncing?.Cancel();
        await Task.WhenAll(sales.Values);
        sales.Clear();
        transport?.Dispose();
        syncing?.Dispose();
        (transport, coordinator, syncing) = (null, null, null);
    }

    // One sale while the plan syncs it: a snapshot while it has no state or needs one, else a change
    // poll, then its pending downloads; again at the desired state's poll interval, or at once while
    // the feed has more pages.
    private async Task SaleLoop(VenueSyncSession session, SyncCoordinator engine, CancellationToken stop)
    {
        var scope = session.Scope;
        while (session.IsCurrent && !stop.IsCancellationRequested)
        {
            var more = false;
            try
            {
                var current = await State!.ReadAsync(scope, stop);
                if (current is null || current.Phase is SyncPhase.Snapshot or SyncPhase.SnapshotRequired)
                    await engine.SnapshotAsync(session, PassBudget, stop);
                else await engine.PollChangesAsync(session, PassBudget, stop);
                more = (await State.ReadAsync(scope, stop))?.Phase is not SyncPhase.Ready;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception failure) { syncLog.Failed(scope.SaleId, failure); }
            await MaintainAsync(stop);
            await DownloadAsync(session, engine, stop);
            if (more) continue;
            try { await Task.Delay(TimeSpan.FromSeconds(poller.Last?.PollSeconds ?? 60), stop); }
            catch (OperationCanceledException) { return; }
        }
    }

    // Download runs repeat while they commit; downloads stop while retired generations await shredding.
    private async Task DownloadAsync(VenueSyncSession session, SyncCoordinator engine, CancellationToken stop)
    {
        var committed = 0;
        try
        {
            for (var run = 1; run > 0 && session.IsCurrent; committed += run)
            {
                using var downloads = CancellationTokenSource.CreateLinkedTokenSource(stop, State!.DownloadCancellation);
                run = await engine.DownloadPendingAsync(session, downloads.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception failure) { downloadLog.Failed(session.Scope.SaleId, failure); }
        if (committed > 0 && await State!.ReadAsync(session.Scope, CancellationToken.None) is { } sale)
            logger.LogInformation("Sale {SaleId}: {Committed} download(s) committed, {Held} of {Total} held",
                session.Scope.SaleId, committed, sale.Held.Count, sale.Entries.Count);
    }

    // Retired generations are shredded, then their files reclaimed, while any are pending.
    private async Task MaintainAsync(CancellationToken stop)
    {
        try { await maintenance.WaitAsync(stop); }
        catch (OperationCanceledException) { return; }
        try
        {
            var shredded = State!.HasPendingPurges;
            while (State.HasPendingPurges) await State.PurgeRetiredAsync(stop);
            if (shredded) logger.LogInformation("Keys of retired generations shredded");
            var reclaimed = State.PendingReclaim;
            while (State.PendingReclaim > 0) await State.ReclaimAsync(ReclaimBatch, stop);
            if (reclaimed > 0) logger.LogInformation("Files of {Count} retired generation(s) reclaimed", reclaimed);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception failure) { logger.LogWarning("Venue store maintenance failed: {Reason}", failure.Message); }
        finally { maintenance.Release(); }
    }

    private ServingServerBinding Server => new(enrolled.VenueId, enrolled.ServerId, enrolled.Revision.ToString("D"));

    // The latest time the cloud's clock allows, or null without a recent cloud reading.
    private DateTimeOffset? TrustedNow() =>
        clock.ReadCurrent() is { } now ? DateTimeOffset.FromUnixTimeMilliseconds(now.LatestUnixMilliseconds) : null;

    // What the runtime starts from: the enrollment's venue, server, credential revision, issuer and credential.
    private sealed record Enrollment(Guid VenueId, Guid ServerId, Guid Revision, string Issuer, string Credential)
    {
        public override string ToString() => "[enrollment redacted]";
    }
}
