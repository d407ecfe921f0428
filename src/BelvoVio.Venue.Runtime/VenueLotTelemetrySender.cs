using System.Collections.Immutable;
using System.Text.Json;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Runtime;

internal sealed class VenueLotTelemetrySender(VenueDeviceApi api, VenueHeartbeatSequence sequence,
    VenueCloudClock clock, Func<SyncScope, bool> saleUnassigned, TimeProvider? time = null, Func<double>? jitter = null)
{
    internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(120);
    internal static readonly TimeSpan Spacing = TimeSpan.FromSeconds(2);
    internal static readonly TimeSpan Recheck = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan OtherHold = TimeSpan.FromHours(1);
    internal const string RefusalToken = "venue_telemetry_refused";
    /// <summary>
    /// Only 200 counts as success. Any other status surfaces as VenueApiStatus.
    /// </summary>
    private static readonly HashSet<int> Ok = [200];

    private readonly Dictionary<int, Sale> sales = [];
    private readonly TimeProvider clockTime = time ?? TimeProvider.System;
    /// <summary>
    /// Now counts from construction. A new Sale's Due and Held default to zero, so it is due on its
    /// first turn.
    /// </summary>
    private readonly long epoch = (time ?? TimeProvider.System).GetTimestamp();
    private TimeSpan held;
    private TimeSpan? otherRefused;
    private int lane;

    private TimeSpan Now => clockTime.GetElapsedTime(epoch);

    // One refusal of the optional field withholds it on every report for an hour.
    internal bool OtherWithheld => otherRefused is { } at && Now - at < OtherHold;

    internal IReadOnlyList<int[]> Pending(int saleId) => sales.TryGetValue(saleId, out var state)
        ? [.. state.Batches] : [];
    internal IReadOnlyCollection<int> Excluded(int saleId) => sales.TryGetValue(saleId, out var state)
        ? state.Excluded.Where(e => Now < e.Value).Select(e => e.Key).ToArray() : [];

    private TimeSpan Jitter(double seconds) => TimeSpan.FromSeconds(seconds *
        ((jitter ?? Random.Shared.NextDouble)() is var fraction && double.IsFinite(fraction) && fraction is >= 0 and < 1 ? fraction : 0));

    // One step of the round-robin. Returns how long the loop may sleep before the next step.
    // measure yields the current lot reports of a scope; null defers the scope by Recheck.
    internal async Task<TimeSpan> StepAsync(IReadOnlyList<SyncScope> scopes,
        Func<SyncScope, ImmutableArray<VenueLotReport>?> measure, CancellationToken cancellation)
    {
        var now = Now;
        // A hold set by Hold pauses every sale, not just the one that failed. Per-sale holds use
        // sale.Held instead.
        if (now < held)
            return held - now;
        // State for a sale no longer in scope is dropped here.
        var gone = sales.Keys.Where(id => scopes.All(s => s.SaleId != id)).ToArray();
        foreach (var id in gone)
            sales.Remove(id);
        if (scopes.Count == 0)
            return Recheck;
        for (var turn = 0; turn < scopes.Count; turn++)
        {
            // lane keeps advancing across calls, so each step starts its scan one sale after the
            // sale served last and no sale can starve the others.
            var scope = scopes[lane++ % scopes.Count];
            if (!sales.TryGetValue(scope.SaleId, out var sale))
                sales[scope.SaleId] = sale = new() { Assignment = scope.AssignmentRevision };
            // A changed assignment discards what was kept for the previous one.
            if (sale.Assignment != scope.AssignmentRevision)
            {
                sale.Batches.Clear();
                sale.Excluded.Clear();
                sale.Held = sale.Due = default;
                sale.Assignment = scope.AssignmentRevision;
            }
            if (now < sale.Held || saleUnassigned(scope))
                continue;
            ImmutableArray<VenueLotReport>? current = null;
            if (sale.Batches.Count == 0)
            {
                // The interval is taken from when coverage began, not from when it ended, so
                // a steady trickle cannot postpone the next report indefinitely.
                if (now < sale.Due)
                    continue;
                if (measure(scope) is not { } lots)
                {
                    sale.Due = now + Recheck;
                    continue;
                }
                current = lots;
                // Exclusions that have expired are lifted.
                foreach (var id in sale.Excluded.Where(e => now >= e.Value).Select(e => e.Key).ToArray())
                    sale.Excluded.Remove(id);
                var eligible = lots.Select(l => l.HorseId).Where(id => !sale.Excluded.ContainsKey(id)).ToArray();
                sale.Due = now + Interval;
                // Each batch holds at most 200 horses. For example, 450 eligible horses make
                // batches of 200, 200 and 50.
                foreach (var chunk in eligible.Chunk(VenueLotTelemetry.MaximumLots))
                    sale.Batches.AddLast(chunk);
                if (sale.Batches.Count == 0)
                    continue;
            }
            // Keeps lane small. It is reduced only after a sale is picked, so the next step starts
            // just past this sale.
            lane %= scopes.Count;
            // current is null when this sale still had batches queued from an earlier step, so the
            // reports are measured fresh for this send.
            return await SendAsync(scope, sale, current ?? measure(scope), cancellation);
        }
        return Wait(now);
    }

    private async Task<TimeSpan> SendAsync(SyncScope scope, Sale sale,
        ImmutableArray<VenueLotReport>? current, CancellationToken cancellation)
    {
        // Callers reach this only with at least one batch queued. The batch is taken off now and
        // put back at the front on any retryable failure.
        var ids = sale.Batches.First!.Value;
        sale.Batches.RemoveFirst();
        // Nothing measurable any more: drop the pending batches and look again after Recheck.
        if (current is not { } lots)
        {
            sale.Batches.Clear();
            sale.Due = Now + Recheck;
            return Spacing;
        }
        var wanted = ids.ToHashSet();
        // The optional field goes out only to sync version 3 or later, and only while no recent
        // refusal is withholding it.
        var other = scope.SyncVersion >= 3 && !OtherWithheld;
        var reports = lots.Where(l => wanted.Contains(l.HorseId) && !sale.Excluded.ContainsKey(l.HorseId))
            .Select(l => other ? l : l with { Other = null }).ToArray();
        // Every horse in the batch was excluded after it was queued, so the batch is spent without
        // a request.
        if (reports.Length == 0)
            return Spacing;
        var stamp = sequence.Next(clock.ReadCurrent()?.LatestUnixMilliseconds);
        var body = VenueLotTelemetry.Build(stamp, scope.SaleId, scope.AssignmentRevision, reports);
        if (body is null)
        {
            if (reports.Length == 1)
                // One report past the cap: nothing can carry this horse.
                throw new VenueRuntimeRefusal();
            // Over the bytes budget despite the count cap: split now, before a refusal is paid.
            Split(sale, reports.Select(l => l.HorseId).ToArray());
            // Zero lets the first half go out on the very next step without spacing.
            return TimeSpan.Zero;
        }
        try
        {
            var reply = await api.ExchangeAsync(HttpMethod.Post, VenueLotTelemetry.Path, body, Ok, cancellation,
                maximumPayload: VenueLotTelemetry.MaximumBodyBytes);
            using var document = JsonDocument.Parse(reply.Body, new() { MaxDepth = 4 });
            // A reply with duplicate keys, or not one row per report, is refused.
            var results = document.RootElement;
            VenueWire.NoDuplicates(results);
            if (results.ValueKind != JsonValueKind.Array || results.GetArrayLength() != reports.Length)
                throw new VenueRuntimeRefusal();
            // Every row must echo this request's sequence, carry a UTC receipt time and a
            // boolean duplicate flag.
            foreach (var result in results.EnumerateArray())
            {
                VenueWire.Fields(result, null, ["sequence", "receivedUtc", "duplicate"]);
                if (result.GetProperty("sequence").GetInt64() != stamp
                    || result.GetProperty("receivedUtc").GetDateTimeOffset().Offset != TimeSpan.Zero
                    || result.GetProperty("duplicate").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    throw new VenueRuntimeRefusal();
            }
            return Spacing;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch (VenueApiStatus problem) when (problem.Status == 400 && other)
        {
            // An older cloud refuses the optional field: withhold it for a while and retry.
            otherRefused = Now;
            // The same batch is retried at once, and OtherWithheld now strips the optional field.
            sale.Batches.AddFirst(ids);
            return Spacing;
        }
        catch (VenueApiStatus problem) when (problem.Status == 404 && problem.Error == RefusalToken)
        {
            // A single refused report is excluded for a while; a larger batch is halved to
            // find the one the cloud refuses.
            if (reports.Length == 1)
                sale.Excluded[reports[0].HorseId] = Now + VenueSaleTelemetry.UnassignedReprobe;
            else
                Split(sale, reports.Select(l => l.HorseId).ToArray());
            return Spacing;
        }
        catch (VenueApiStatus problem) when (problem.Status == 409)
        {
            sale.Batches.AddFirst(ids);
            // A conflict holds only this sale for the backoff plus up to 30 s. Other sales keep
            // sending.
            sale.Held = Now + VenueSaleTelemetry.ConflictBackoff + Jitter(30);
            return Spacing;
        }
        catch (VenueApiStatus problem)
        {
            sale.Batches.AddFirst(ids);
            var seconds = problem.Status switch
            {
                429 => Math.Min(86_400d, Math.Max(60, problem.RetryAfter?.TotalSeconds ?? 60)),
                503 => 60d,
                _ => 300,
            };
            return Hold(TimeSpan.FromSeconds(seconds) + Jitter(30));
        }
        catch (Exception)
        {
            sale.Batches.AddFirst(ids);
            return Hold(TimeSpan.FromMinutes(1) + Jitter(30));
        }
    }

    private static void Split(Sale sale, int[] ids)
    {
        // The halves go back at the front in order, with the first half sent first. For example, 5
        // ids split into [0,1] and then [2,3,4]. An odd count puts the extra id in the second
        // half.
        var mid = ids.Length / 2;
        sale.Batches.AddFirst(ids[mid..]);
        sale.Batches.AddFirst(ids[..mid]);
    }

    private TimeSpan Hold(TimeSpan delay)
    {
        held = Now + delay;
        return delay;
    }

    private TimeSpan Wait(TimeSpan now)
    {
        // A sale with queued batches waits only for its hold. An idle sale waits for the later of
        // its due time and its hold.
        var earliest = sales.Count == 0 ? Recheck : sales.Values.Min(s => s.Batches.Count > 0 ? s.Held
            : s.Due > s.Held ? s.Due : s.Held) - now;
        // The sleep is clamped to between Spacing and Recheck. For example, 40 s becomes 15 s, and
        // an already past time becomes 2 s.
        return earliest < Spacing ? Spacing
            : earliest > Recheck ? Recheck
            : earliest;
    }

    private sealed class Sale
    {
        internal TimeSpan Due;
        internal TimeSpan Held;
        internal Guid Assignment;
        internal readonly LinkedList<int[]> Batches = [];
        internal readonly Dictionary<int, TimeSpan> Excluded = [];
    }
}
