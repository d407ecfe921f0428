// Sale-storage budget measurement at drive scope. Free space is measured through DriveInfo against the
// install drive with a reserved minimum margin; sale usage is a crawl of the Venue's own sale subtree,
// reconciled with the store's reservations so completed sales keep their counted bytes and a pruned
// subtree cannot go negative.
namespace BelvoVio.Venue.Runtime;

using BelvoVio.Venue.Storage;

/// <summary>Immutable storage measure for the management display (bytes, not estimates).</summary>
internal sealed record VenueStoreMeasure(long CapacityBytes, long UsedBytes, long FreeBytes, bool LowDisk);

/// <summary>
/// The operator storage ceilings and their validation: the storage parameter is one of six listed GiB
/// counts; an absent choice takes the 128 GiB default and anything else is refused.
/// </summary>
internal static class VenueStorageBudget
{
    internal static readonly int[] Choices = [64, 128, 256, 512, 1024, 2048];
    internal const int DefaultGibibytes = 128;
    /// <summary>
    /// 8L &lt;&lt; 30 = 8 GiB, reserved free space on the drive.
    /// </summary>
    internal const long MinimumFreeBytes = 8L << 30;

    internal static long? MaximumBytes(string? choice)
    {
        // An absent choice means 128 GiB: 128 << 30 = 137438953472 bytes.
        if (choice is null) return (long)DefaultGibibytes << 30;
        foreach (var gib in Choices)
        {
            // The match is exact and culture-invariant, so text such as "0128" or " 128" is
            // refused with null.
            if (choice == gib.ToString(System.Globalization.CultureInfo.InvariantCulture)) return (long)gib << 30;
        }
        return null;
    }
}

/// <summary>
/// IStoreBudget, IStoreUsage and the management measure for the running Venue: reservations against the
/// ceiling, a crawl of the sale subtree with periodic background reconciliation, and the shared measure
/// the management display reads.
/// </summary>
internal class VenueStoreBudget : IStoreBudget, IStoreUsage, IDisposable
{
    private static readonly EnumerationOptions ScanOptions = new() { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false };
    internal const long ReconcileIntervalMs = 60_000;
    internal const long IdleReconcileIntervalMs = 30 * 60_000;
    internal const int FaultAfterFailures = 3;
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly string root;
    private readonly long maximum;
    private readonly long minimumFree;
    private readonly Func<long> free;
    private readonly Func<long> total;
    private readonly Func<long> ticks;
    private readonly Action<string> checkPath;
    private readonly Func<Exception> refuse;
    private long used;
    private long reserved;
    private long lastScan;
    private bool reconciling;
    private bool changed;
    private long completedDuringScan;
    private long publishes;
    private int consecutiveFailures;
    private readonly Action<Exception>? reconcileFailed;

    internal VenueStoreBudget(string root, long maximum, long minimumFree, Func<long>? free = null, Func<long>? ticks = null, Action<string>? checkPath = null, Func<Exception>? refuse = null, Func<long>? total = null, Action<Exception>? reconcileFailed = null)
    {
        this.reconcileFailed = reconcileFailed;
        this.root = root;
        this.maximum = maximum;
        this.minimumFree = minimumFree;
        this.checkPath = checkPath ?? (_ => { });
        this.refuse = refuse ?? VenueRuntimeRefusal.Create;
        // When a free-space probe is injected without a total probe, the total is unbounded, so
        // the ceiling alone sets the capacity.
        this.total = total ?? (free is null ? () => new DriveInfo(root).TotalSize : () => long.MaxValue);
        this.free = free ?? (() => new DriveInfo(root).AvailableFreeSpace);
        this.ticks = ticks ?? (() => Environment.TickCount64);
        used = Scan(CancellationToken.None);
        lastScan = this.ticks();
    }

    /// <summary>The background reconciliation's completion task, observable without blocking checkout.</summary>
    internal Task Reconcile { get; private set; }

    internal long Used { get { lock (gate) return used; } }

    internal int ReconcileFailures { get; private set; }

    /// <summary>Three consecutive reconciliation failures fault the directory. A cancelled shutdown
    /// measurement is neither a completed failure nor a fault.</summary>
    internal bool DirectoryFault { get { lock (gate) return consecutiveFailures >= FaultAfterFailures; } }

    private void ReconcileIfDue()
    {
        // Only one crawl runs at a time. While reservations are outstanding, crawls are skipped,
        // because a crawl then would count half-written files, unless an earlier crawl failed.
        // Nothing new starts after shutdown.
        if (reconciling || reserved != 0 && consecutiveFailures == 0 || lifetime.IsCancellationRequested) return;
        // The crawl runs at most once a minute after changes and once every thirty minutes when idle, and
        // not while reservations are outstanding unless earlier crawls failed.
        if (ticks() - lastScan < (changed ? ReconcileIntervalMs : IdleReconcileIntervalMs)) return;
        reconciling = true;
        changed = false;
        completedDuringScan = 0;
        lastScan = ticks();
        Reconcile = Task.Run(ReconcileAsync);
    }

    internal Task ReconcileAsync()
    {
        long measured;
        try { measured = Scan(lifetime.Token); }
        catch (Exception failure)
        {
            var cancelled = failure is OperationCanceledException;
            lock (gate)
            {
                reconciling = false;
                changed = true;
                ReconcileFailures++;
                // A cancelled crawl still counts toward ReconcileFailures and marks the state
                // changed, but it does not advance the consecutive count that faults the
                // directory.
                if (!cancelled) consecutiveFailures++;
            }
            if (!cancelled)
            {
                try { reconcileFailed?.Invoke(failure); }
                catch (Exception callbackFailure) when (callbackFailure is not OutOfMemoryException) { }
            }
            return Task.CompletedTask;
        }
        lock (gate)
        {
            try
            {
                // Bytes completed while the crawl ran may have been missed by the enumeration, so
                // they are added back. The crawl result becomes the new baseline.
                used = checked(measured + completedDuringScan);
                publishes++;
                lastScan = ticks();
                consecutiveFailures = 0;
            }
            finally { reconciling = false; }
        }
        return Task.CompletedTask;
    }

    /// <summary>Immutable management measure (null on a broken system probe — fail closed with reservations).</summary>
    internal VenueStoreMeasure? MeasureStore()
    {
        lock (gate)
        {
            try
            {
                ReconcileIfDue();
                // Overflow throws and the catch below returns null. A negative total also returns
                // null, so the display fails closed rather than showing a wrong figure.
                var accounted = checked(used + reserved);
                if (accounted < 0) return null;
                var remaining = checked(free() - minimumFree - reserved);
                var capacity = Math.Min(maximum, total());
                // Free space is the smaller of the room left under the ceiling and the drive space
                // above the margin, floored at 0. For example, with a 128 GiB ceiling, 100 GiB
                // accounted, 50 GiB free on the drive and an 8 GiB margin, the result is min(28,
                // 42) = 28 GiB.
                return new VenueStoreMeasure(capacity, accounted, Math.Max(0, Math.Min(capacity - accounted, remaining)), remaining <= 0);
            }
            catch { return null; }
        }
    }

    private long Scan(CancellationToken cancellation)
    {
        if (!Directory.Exists(root)) return 0;
        long sum = 0, seen = 0;
        foreach (var info in new DirectoryInfo(root).EnumerateFiles("*", ScanOptions))
        {
            // Cancellation is checked every 1024 files. A shutdown therefore interrupts a long
            // crawl without paying for a check on each file.
            if ((++seen & 1023) == 0) cancellation.ThrowIfCancellationRequested();
            checkPath(info.FullName);
            sum += info.Length;
        }
        return sum;
    }

    public ValueTask<IStoreReservation?> ReserveAsync(SaleGeneration sale, long bytes, CancellationToken cancellation)
    {
        lock (gate)
        {
            cancellation.ThrowIfCancellationRequested();
            ReconcileIfDue();
            // A request is refused when it exceeds either the ceiling or the drive's free space above the
            // reserved margin, both net of outstanding reservations.
            if (bytes < 0 || bytes > maximum - used - reserved || bytes > free() - minimumFree - reserved) return ValueTask.FromResult<IStoreReservation?>(null);
            reserved += bytes;
            return ValueTask.FromResult<IStoreReservation?>(new Reservation(this, bytes));
        }
    }

    private sealed class Reservation : IStoreReservation
    {
        private readonly VenueStoreBudget owner;
        private long bytes;
        private bool done;

        public Reservation(VenueStoreBudget owner, long bytes)
        {
            this.owner = owner;
            this.bytes = bytes;
        }

        public ValueTask CompleteAsync(long retainedBytes)
        {
            lock (owner.gate)
            {
                // A reservation completes exactly once, and it may keep no more than it reserved.
                // Every other call is refused.
                if (done || retainedBytes < 0 || retainedBytes > bytes) throw owner.refuse();
                owner.used += retainedBytes;
                owner.reserved -= bytes;
                done = true;
                owner.changed = true;
                // Retained bytes are recorded while a crawl is in flight so that publishing the
                // crawl result does not lose them.
                if (owner.reconciling) owner.completedDuringScan += retainedBytes;
                return ValueTask.CompletedTask;
            }
        }
    }

    public long Epoch { get { lock (gate) return publishes; } }

    public void Released(long encryptedBytes, long epoch)
    {
        // A zero or negative release still marks nothing as changed, because no bytes were
        // removed.
        if (encryptedBytes <= 0) return;
        lock (gate)
        {
            changed = true;
            // A reconciliation published since this prune's epoch already measured the files: counting the
            // removal again could go negative — the crawl is the authority for that interval.
            if (epoch == publishes) used = Math.Max(0, used - encryptedBytes);
        }
    }

    public void Dispose() => lifetime.Cancel();
}
