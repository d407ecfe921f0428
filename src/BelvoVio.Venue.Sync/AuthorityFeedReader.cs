/*
 * Reads an authority change feed page by page and folds its member epochs, session revocations and
 * revoked key ids into the retained serving snapshot. A null checkpoint asks the feed for a full
 * snapshot read; otherwise the read continues from the retained generation and high watermark and
 * needs strictly rising sequences. A binding mismatch, regressing time or sale epochs, or a
 * repeated cursor gives SnapshotRequired. Bad bounds, headers or clocks, and thrown exceptions,
 * give Unavailable; a requested cancellation is rethrown. A supplied policy makes the reader
 * sample the clock before paging and can require the "access-v1" coverage header.
 */
using System.Collections.Immutable;
using System.Linq;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Sync;

/// <summary>
/// The maximumPages and maximumItems bounds are checked on each call, not here, and must lie within
/// 1..4096 and 1..100000.
/// </summary>
public sealed class AuthorityFeedReader
    (IAuthorityFeed feed, SyncScope scope, string deployment, Func<ServingAuthoritySnapshot?> readRetained,
     ITrustedServingClock clock, int maximumPages = 256, int maximumItems = 100000,
     Func<FastAuthorityPolicy>? policy = null) : ITrustedAuthorityChangesReader
{
    /// <summary>
    /// Raised only when coverage is required and the final page lacks exactly one matching coverage
    /// header; anything it throws is swallowed.
    /// </summary>
    public Action? CoverageMissing { get; init; }

    public async ValueTask<AuthorityChangesResult> ReadCompleteAsync(AuthorityPollState state,
        CancellationToken cancellation)
    {
        try
        {
            FastAuthorityPolicy? fastPolicy;
            // A throwing policy gives Unavailable; a null delegate or a null result turns off the
            // start clock sample and the coverage demand.
            try { fastPolicy = policy?.Invoke(); }
            catch { return new AuthorityChangesResult.Unavailable(); }
            ServingClockSample? started = null;
            if (fastPolicy is not null)
            {
                // The start sample is kept so the final reading can be checked for a monotonic
                // step backwards, and it becomes the result's watermark monotonic time.
                if ((started = clock.ReadCurrent()) is null || started.MonotonicMilliseconds < 0)
                    return new AuthorityChangesResult.Unavailable();
            }
            string? coverage = fastPolicy is { RequireCoverage: true } ? "access-v1" : null;
            var retained = readRetained();
            // Reject invalid bounds/binding as ordinary Unavailable, never escape.
            if (maximumPages is <1 or > 4096 || maximumItems is <1 or > 100_000
                || retained is null || retained.Server != state.Server
                || scope.VenueId != state.Server.VenueId || scope.VenueServerId != state.Server.ServerId
                || scope.CredentialRevision.ToString("D") != state.Server.CredentialRevision)
                return new AuthorityChangesResult.Unavailable();
            // No checkpoint means snapshot mode: per-change sequence checks are skipped and the
            // generation is allowed to differ from the retained one.
            var snapshot = state.Checkpoint is null;
            if (!snapshot && (retained.AuthorityGeneration is null || retained.AuthorityHighWatermark is null))
                return new AuthorityChangesResult.SnapshotRequired();
            var members = retained.MemberEpochs;
            var kids = retained.CompromisedKids;
            var sessions = retained.SessionRetainUntil ?? ImmutableDictionary<Guid, long>.Empty;
            // RevokedSessions is rebuilt from the retain-until keys at the end, so a revoked
            // session without a retain-until entry is refused.
            if (retained.RevokedSessions.Any(sid => !sessions.ContainsKey(sid))) return new AuthorityChangesResult.Unavailable();
            string? cursor = state.Checkpoint;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            AuthorityFeedBinding? pinned = null;
            // In incremental mode each change must exceed the retained high watermark.
            long sequence = snapshot ? -1 : retained.AuthorityHighWatermark!.Value;
            // With no retained time the start is 0, so the first page's time always passes the
            // regression check.
            long authorityTime = retained.AuthorityTimeUnixMilliseconds ?? 0;
            var total = 0;
            var previousSales = ServingSaleEpochFloor.Merge(retained.SaleEpochFloors, retained.SaleEpochs);
            for (var pageNumber = 0; pageNumber < maximumPages; pageNumber++)
            {
                var response = coverage is null
                    ? await feed.ReadPageAsync(scope, snapshot, cursor, cancellation)
                    : await feed.ReadPageAsync(scope, snapshot, cursor, coverage, cancellation);
                if (response is SyncFeedSnapshotRequired) return new AuthorityChangesResult.SnapshotRequired();
                if (response is not SyncFeedPage http) return new AuthorityChangesResult.Unavailable();
                // A parse failure throws and is turned into Unavailable by the outer catch.
                var page = AuthorityFeedWire.Parse(http.Body, snapshot);
                var binding = page.Binding;
                // Page time is in seconds and is scaled to milliseconds. For example, a retained
                // 5_500 ms against a page time of 5 s gives 5_000 < 5_500, so SnapshotRequired.
                // The first accepted binding is pinned for the rest of the call.
                if (binding.Deployment != deployment || binding.VenueId != scope.VenueId
                    || binding.ServerId != scope.VenueServerId
                    || binding.CredentialRevision != scope.CredentialRevision
                    || (pinned is not null && pinned != binding)
                    || (!snapshot && binding.Generation != retained.AuthorityGeneration)
                    || (binding.Generation == retained.AuthorityGeneration
                        && binding.HighWatermark < retained.AuthorityHighWatermark)
                    || page.AuthorityTime * 1000L < authorityTime
                    || previousSales.Any(p => page.SaleEpochs.TryGetValue(p.Key, out var e) && e < p.Value))
                    return new AuthorityChangesResult.SnapshotRequired();
                pinned = binding;
                authorityTime = page.AuthorityTime * 1000L;
                previousSales = ServingSaleEpochFloor.Merge(previousSales, page.SaleEpochs);
                // The count covers all pages and is checked before any item is applied.
                total += page.Items.Length;
                if (total > maximumItems) return new AuthorityChangesResult.Unavailable();
                foreach (var change in page.Items)
                {
                    if (!snapshot)
                    {
                        // With a high watermark of 12, sequences 11 then 12 pass, but 12 then 12
                        // fails, and so does 13.
                        if (change.Sequence is not { } changeSequence || changeSequence <= sequence
                            || changeSequence > binding.HighWatermark) return new AuthorityChangesResult.SnapshotRequired();
                        sequence = changeSequence;
                    }
                    switch (change.Kind)
                    {
                        // Max keeps epochs and retain-until values from going down, so repeated
                        // changes have no further effect; unknown kinds are ignored.
                        case "member-epoch": members = members.SetItem(change.MemberId,
                            Math.Max(members.GetValueOrDefault(change.MemberId), change.MemberEpoch)); break;
                        case "session-revoked": sessions = sessions.SetItem(change.Sid,
                            Math.Max(sessions.GetValueOrDefault(change.Sid), change.RetainUntil)); break;
                        case "kid-revoked": kids = kids.Add(change.Kid!); break;
                    }
                }
                // Intermediate pages must carry no checkpoint header and the final page exactly
                // one.
                if (members.Count + sessions.Count + kids.Count > maximumItems ||
                    http.CheckpointHeaders.IsDefault || http.CheckpointHeaders.Length != (page.Cursor is null ? 1 : 0))
                    return new AuthorityChangesResult.Unavailable();
                if (page.Cursor is not null)
                {
                    // A cursor already seen in this call means the paging would repeat.
                    if (!seen.Add(page.Cursor)) return new AuthorityChangesResult.SnapshotRequired();
                    cursor = page.Cursor;
                    continue;
                }
                var fresh = http.CheckpointHeaders[0];
                if (!AuthorityFeedWire.Opaque(fresh)) return new AuthorityChangesResult.Unavailable();
                if (coverage is not null && (http.CoverageHeaders.IsDefault || http.CoverageHeaders.Length != 1
                    || http.CoverageHeaders[0] != coverage))
                {
                    try { CoverageMissing?.Invoke(); } catch { }
                    return new AuthorityChangesResult.Unavailable();
                }
                // Missing/stepped/oversized clocks -> Unavailable.
                var now = clock.ReadCurrent();
                if (now is null || now.EarliestUnixMilliseconds < 0
                    || now.LatestUnixMilliseconds < now.EarliestUnixMilliseconds
                    || now.LatestUnixMilliseconds - now.EarliestUnixMilliseconds > 60000
                    || now.MonotonicMilliseconds < 0
                    || (started is not null && started.MonotonicMilliseconds > now.MonotonicMilliseconds)
                    || authorityTime > now.LatestUnixMilliseconds
                    || now.LatestUnixMilliseconds - authorityTime > 45000)
                    return new AuthorityChangesResult.Unavailable();
                // Retain-until is in seconds. A value of 99 gives 99_000 < Earliest 100_000, so
                // that session is dropped.
                sessions = sessions.RemoveRange(sessions.Where(p => p.Value * 1000L < now.EarliestUnixMilliseconds).Select(p => p.Key));
                // Sale epochs are replaced by the last page's values. The revoked set becomes the
                // surviving retain-until keys.
                return new AuthorityChangesResult.Complete(retained with
                {
                    Mode = ServingSyncMode.Operational, MemberEpochDefault = 0, MemberEpochs = members, SaleEpochs = page.SaleEpochs,
                    SaleEpochFloors = previousSales, RevokedSessions = sessions.Keys.ToImmutableHashSet(),
                    SessionRetainUntil = sessions, CompromisedKids = kids,
                    AuthorityGeneration = binding.Generation, AuthorityHighWatermark = binding.HighWatermark,
                    AuthorityTimeUnixMilliseconds = authorityTime,
                    AuthorityWatermarkMonotonicMilliseconds = (started ?? now).MonotonicMilliseconds
                }, fresh);
            }
            // Using up maximumPages without reaching a final page counts as Unavailable.
            return new AuthorityChangesResult.Unavailable();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch { return new AuthorityChangesResult.Unavailable(); }
    }
}
