namespace BelvoVio.Updater;

/// <summary>
/// The updater's UpdateStatus, as the pipe and the heartbeat report it: the installed app (its slots)
/// and engine (its state), the updater's own version, the versions the cache holds verified, then the
/// pending update of the offered version and the engine's service fields. A hold from the cloud shows
/// as state "held" (reason "operatorHold"); otherwise the state is the engine's phase and the reason its
/// held reason, else the last apply's outcome.
/// </summary>
public sealed class UpdaterStatusSource(ICommandLedger ledger, IEnginePlatform engine, EngineUpdates engines, AppSlotFolders apps,
    UpdaterSlots updater, AppInventoryFeed feed, UpdateCache cache, ReleasePlans plans, UpdateCoordinator coordinator,
    UpdateApplyPath applied, IUpdaterCloudTime cloudTime, IBootClock clock)
{
    public async Task<UpdateStatus> ReadAsync(CancellationToken ct)
    {
        var cloudUtc = await CloudUtcAsync(ct);
        var state = engine.Read();
        // Offered: the inventory the feed last verified, once the cache holds its files verified.
        var inventory = feed.Latest is { } latest && await cache.HasVerifiedAsync(latest.Version, latest.Sha256, ct) ? latest : null;
        var held = ledger.Read().Held;
        return new UpdateStatus(apps.Read().Current, inventory?.Version!, state.RunningVersion, updater.CurrentVersion,
                inventory?.Engine.Version!, held ? "held" : state.Phase, held ? "operatorHold" : state.HeldReason ?? applied.LastOutcome?.Outcome!,
                null, cloudUtc ?? DateTimeOffset.UtcNow)
            .WithServiceFields(engines.StatusFields(cloudUtc), cloudUtc is { } utc && inventory is not null ? await PendingAsync(inventory, utc, ct) : null);
    }

    // The offered version's plan, as the apply path builds it; none while it cannot be built.
    private async Task<PendingUpdateStatus?> PendingAsync(VerifiedAppInventory inventory, DateTimeOffset cloudUtc, CancellationToken ct)
    {
        try
        {
            return await plans.ForAsync(inventory.Version, ct) is { } plan ? coordinator.PendingUpdate(cloudUtc, plan) : null;
        }
        catch (Exception failure) when (failure is HttpRequestException or UpdateRefused or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    // Cloud time carried to now on the boot clock; none when the feed's origin cannot be read.
    private async Task<DateTimeOffset?> CloudUtcAsync(CancellationToken ct)
    {
        try
        {
            var sample = await cloudTime.ReadAsync(ct);
            var now = clock.Milliseconds;
            return sample.BootId == clock.BootId && now >= sample.ReceivedAt ? sample.Utc.AddMilliseconds(now - sample.ReceivedAt) : null;
        }
        catch (Exception failure) when (failure is HttpRequestException or UpdateRefused or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }
}

/// <summary>
/// The launcher's reports of app starts and failed starts, counted per app version over the last
/// WindowMinutes for the heartbeat.
/// </summary>
public sealed class AppStartCounter(TimeProvider time)
{
    public const int WindowMinutes = 60;
    private readonly Dictionary<string, List<(DateTimeOffset At, bool Failed)>> seen = new(StringComparer.Ordinal);
    private string? latest;

    public void Record(string version, bool failed)
    {
        lock (seen)
        {
            (seen.TryGetValue(Versions.App(version), out var events) ? events : seen[version] = []).Add((time.GetUtcNow(), failed));
            latest = version;
        }
    }

    /// <summary>The counts of the version the launcher last reported, else of the given current version.</summary>
    public AppStartReport Report(string? current)
    {
        lock (seen)
        {
            var version = latest ?? current ?? "0.0.0";
            var since = time.GetUtcNow().AddMinutes(-WindowMinutes);
            foreach (var events in seen.Values)
                events.RemoveAll(e => e.At < since);
            var counted = seen.GetValueOrDefault(version) ?? [];
            return new AppStartReport(version, counted.Count(e => e.Failed), counted.Count(e => !e.Failed), WindowMinutes);
        }
    }
}
