/*
 * Admits and later revalidates requests that carry signed venue grants, judging each one against a
 * snapshot and clock reading from injected providers. Every admission, revalidation and health
 * call first runs Current, which holds one lock while it checks the clock reading and the
 * snapshot. It also refuses a snapshot that rolls back from the last accepted one, kept as a
 * floor, and pins each key id to one fingerprint. Admission parses and verifies the grant, applies
 * Policy, and returns a Lease. That lease records the key fingerprint, metadata and sync version,
 * and revalidation demands all three stay unchanged.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace BelvoVio.Venue.Serving;

public sealed class SignedServingAuthority : IServingAuthority, IServingHealthAuthority
{
    /// <summary>
    /// stateGate serializes every read and write of the clock high-water marks, the floor snapshot
    /// and the key history, so concurrent calls cannot interleave their updates.
    /// </summary>
    ServingAuthorityOptions? opt; ITrustedServingSnapshotProvider? snapshotProvider; ITrustedServingClock? clockSource; Func<FastAuthorityPolicy>? policyFactory; readonly object stateGate = new();
    /// <summary>
    /// Maps each current or still-remembered retired kid to its fingerprint. A kid listed here may
    /// never come back with a different fingerprint.
    /// </summary>
    Dictionary<string,string> keyHistory = new(StringComparer.Ordinal);
    string[] currentKids = []; string[] retiredKids = [];
    /// <summary>
    /// The last snapshot that passed the rollback checks. Later snapshots must not fall below it.
    /// </summary>
    ServingAuthoritySnapshot? authorityFloor;
    /// <summary>
    /// A value of -1 means no clock sample has been accepted yet, so the first sample always passes
    /// the backwards checks.
    /// </summary>
    long lastMonotonic = -1, lastEarliest = -1;
    public SignedServingAuthority(ServingAuthorityOptions? options = null, ITrustedServingSnapshotProvider? snapshots = null, ITrustedServingClock? clock = null, Func<FastAuthorityPolicy>? policy = null)
    { opt = options; snapshotProvider = snapshots; clockSource = clock; policyFactory = policy; }
    long FreshnessMilliseconds()
    {
        FastAuthorityPolicy? policy;
        // A throwing policy factory yields a fixed 5000 ms window. A missing factory, or one
        // returning null, yields the policy maximum.
        try { policy = policyFactory?.Invoke(); } catch { return 5000L; }
        return policy is not null ? (long)policy.Freshness.TotalMilliseconds : FastAuthorityPolicy.MaximumFreshnessMilliseconds;
    }
    static ServingAdmission Refuse(ServingFailure failure) => new(failure, null, null, null);
    /// <summary>
    /// Deployment must be 1 to 32 characters from lowercase letters, digits and hyphen, because it
    /// is spliced into the issuer and audience URNs that Policy compares.
    /// </summary>
    bool Configured()
        => opt is { Server: { } s }
        && Regex.IsMatch(opt.Deployment ?? "", @"\A[a-z0-9-]{1,32}\z", RegexOptions.CultureInvariant)
        && s.VenueId != Guid.Empty && s.ServerId != Guid.Empty && !string.IsNullOrEmpty(s.CredentialRevision) && s.CredentialRevision.Length <= 256
        && opt.NotBeforeLeewaySeconds is >= 0 and <= 60 && opt.MaximumRememberedKeys is >= 1 and <= 4096;
    ServingFailure? Current(out ServingAuthoritySnapshot? snapshot, out ServingClockSample? sample) => Current(out snapshot, out sample, out _);
    ServingFailure? Current(out ServingAuthoritySnapshot? snapshot, out ServingClockSample? sample, out long? age)
    {
        lock (stateGate) return CurrentLocked(out snapshot, out sample, out age);
    }
    ServingFailure? CurrentLocked(out ServingAuthoritySnapshot? snapshot, out ServingClockSample? sample, out long? age)
    {
        snapshot = null; sample = null; age = null;
        if (!Configured() || snapshotProvider is null) return ServingFailure.AuthorityUnavailable;
        try { sample = clockSource?.ReadCurrent(); }
        catch { return ServingFailure.ClockUncertain; }
        // The clock's uncertainty window, latest minus earliest, may be at most 60000 ms. A wider
        // or inverted window counts as an uncertain clock.
        if (sample is null || sample.EarliestUnixMilliseconds < 0 || sample.LatestUnixMilliseconds < sample.EarliestUnixMilliseconds || sample.LatestUnixMilliseconds > 9007199254740991 || sample.LatestUnixMilliseconds - sample.EarliestUnixMilliseconds > 60000 || sample.MonotonicMilliseconds < 0) return ServingFailure.ClockUncertain;
        // Neither clock may go backwards. For example, if an earlier sample had earliest 1000 and
        // this one has latest 990, the call fails. The high-water marks advance even when the
        // snapshot checks below fail.
        if (sample.MonotonicMilliseconds < lastMonotonic || sample.LatestUnixMilliseconds < lastEarliest) return ServingFailure.ClockUncertain;
        lastMonotonic = sample.MonotonicMilliseconds;
        lastEarliest = Math.Max(lastEarliest, sample.EarliestUnixMilliseconds);
        try { snapshot = snapshotProvider.ReadCurrent(); }
        catch { return ServingFailure.AuthorityUnavailable; }
        // Age is worked out before the snapshot is validated, so HealthAsync can report it
        // alongside a failure.
        if (snapshot is not null
            && snapshot.AuthorityWatermarkMonotonicMilliseconds >= 0
            && snapshot.AuthorityWatermarkMonotonicMilliseconds <= sample.MonotonicMilliseconds)
            age = sample.MonotonicMilliseconds - snapshot.AuthorityWatermarkMonotonicMilliseconds;
        // Serving mode skips the freshness and authority-time checks. Operational mode needs a
        // watermark within the policy window and an authority time no later than latest and no
        // more than 45000 ms behind it. The member epoch default must be null or 0.
        if (snapshot is null || snapshot.Server != opt!.Server
            || snapshot.Mode is not (ServingSyncMode.Operational or ServingSyncMode.Serving)
            || snapshot.AuthorityWatermarkMonotonicMilliseconds < 0
            || snapshot.AuthorityWatermarkMonotonicMilliseconds > sample.MonotonicMilliseconds
            || snapshot.Mode == ServingSyncMode.Operational
            && (sample.MonotonicMilliseconds - snapshot.AuthorityWatermarkMonotonicMilliseconds > FreshnessMilliseconds()
                || snapshot.AuthorityTimeUnixMilliseconds is not { } authorityTime
                || authorityTime < 0 || authorityTime > sample.LatestUnixMilliseconds || sample.LatestUnixMilliseconds - authorityTime > 45000)
            || snapshot.MemberEpochs is null || snapshot.SaleEpochs is null || snapshot.RevokedSessions is null || snapshot.CompromisedKids is null || snapshot.Manifest is null
            || snapshot.MemberEpochs.Any(p => p.Key <= 0 || p.Value < 0)
            || snapshot.SaleEpochs.Any(p => p.Key <= 0 || p.Value < 0)
            || snapshot.SaleEpochFloors?.Any(p => p.Key <= 0 || p.Value < 0) == true
            ||
            snapshot.MemberEpochDefault is not (null or 0L)
            || snapshot.RevokedSessions.Contains(Guid.Empty) || snapshot.CompromisedKids.Any(k => !VenueGrantVerifier.IsKid(k)))
            return ServingFailure.AuthorityUnavailable;
        // When retention times are given, their keys must match the revoked sessions exactly, with
        // the same count and no extra key, and each value must be a valid numeric date.
        if (snapshot.SessionRetainUntil is not null &&
            (snapshot.SessionRetainUntil.Count != snapshot.RevokedSessions.Count ||
             snapshot.SessionRetainUntil.Keys.Except(snapshot.RevokedSessions).Any() ||
             snapshot.SessionRetainUntil.Any(p => p.Value < 0 || p.Value > VenueGrantVerifier.MaximumNumericDate)))
            return ServingFailure.AuthorityUnavailable;
        // When the snapshot carries no floors, its own sale epochs act as its floors. Any current
        // sale epoch below the merged floor for its sale is refused.
        var saleFloor = ServingSaleEpochFloor.Merge(authorityFloor?.SaleEpochFloors, snapshot.SaleEpochFloors ?? snapshot.SaleEpochs);
        if (snapshot.SaleEpochs.Any(p => saleFloor.TryGetValue(p.Key, out var required) && p.Value < required))
            return ServingFailure.AuthorityUnavailable;
        var observed = snapshot; var earliest = sample.EarliestUnixMilliseconds;
        // Rollback guard. Authority time may not vanish or decrease, and member and sale epochs
        // may not drop. A member missing from the map passes only when the default is 0 and the
        // floor epoch was 0. A revoked session may vanish only once its retention has passed. With
        // a retention of 1000 s and earliest at 1000001 ms, 1000000 < 1000001, so it may drop.
        // Retention times may not shrink, and compromised kids may only grow.
        if (authorityFloor is not null
            && (authorityFloor.AuthorityTimeUnixMilliseconds is { } floorTime
                && (snapshot.AuthorityTimeUnixMilliseconds is null
                    || snapshot.AuthorityTimeUnixMilliseconds < floorTime)
                || authorityFloor.MemberEpochs.Any(p => (observed.MemberEpochs.TryGetValue(p.Key, out var current) ? current < p.Value : observed.MemberEpochDefault != 0 || p.Value != 0))
                || authorityFloor.SaleEpochs.Any(p => observed.SaleEpochs.TryGetValue(p.Key, out var current) && current < p.Value)
                || authorityFloor.RevokedSessions.Any(sid => !observed.RevokedSessions.Contains(sid)
                    && (authorityFloor.SessionRetainUntil is null || !authorityFloor.SessionRetainUntil.TryGetValue(sid, out var expires) || expires * 1000 >= earliest))
                || (authorityFloor.SessionRetainUntil?.Any(p => observed.RevokedSessions.Contains(p.Key) && (observed.SessionRetainUntil is null || !observed.SessionRetainUntil.TryGetValue(p.Key, out var expires) || expires < p.Value)) == true)
                || !authorityFloor.CompromisedKids.IsSubsetOf(snapshot.CompromisedKids)))
            return ServingFailure.AuthorityUnavailable;
        // The floor moves to this snapshot before the key checks. A key failure below still leaves
        // the floor advanced.
        authorityFloor = snapshot with { SaleEpochFloors = ServingSaleEpochFloor.Merge(saleFloor, snapshot.SaleEpochs) };
        // Keys must have synced within 900000 ms in Operational mode or 43200000 ms in Serving
        // mode. The key count may not exceed the remembered-key limit.
        if (snapshot.Keys is null || snapshot.Keys.Count == 0 || snapshot.Keys.Count > opt.MaximumRememberedKeys || snapshot.KeysSyncedMonotonicMilliseconds < 0 || snapshot.KeysSyncedMonotonicMilliseconds > sample.MonotonicMilliseconds
            || sample.MonotonicMilliseconds - snapshot.KeysSyncedMonotonicMilliseconds > (snapshot.Mode == ServingSyncMode.Operational ? 900000 : 43200000))
            return ServingFailure.KeyUnavailable;
        // Normalize key objects before mutating history.
        Dictionary<string, string> currentKeys = new(StringComparer.Ordinal);
        foreach (var pair in snapshot.Keys)
        {
            // Each entry must carry a key whose Kid equals its map key and whose fingerprint can
            // be computed.
            if (pair.Value is null || pair.Key != pair.Value.Kid || VenueGrantVerifier.KeyFingerprint(pair.Value) is not { } fp || !currentKeys.TryAdd(pair.Key, fp))
                return ServingFailure.KeyUnavailable;
        }
        // A known kid showing a new fingerprint fails, and history is left untouched.
        if (currentKeys.Any(p => keyHistory.TryGetValue(p.Key, out var old) && old != p.Value)) return ServingFailure.KeyUnavailable;
        // Kids that left the current set are listed first, then older retired kids, keeping only
        // ones still in history. The list is capped at the limit. For example, current [a,b] with
        // new keys {b,c} and no retired kids gives retired [a].
        retiredKids = currentKids.Except(currentKeys.Keys).Concat(retiredKids).Where(k => !currentKeys.ContainsKey(k) && keyHistory.ContainsKey(k)).Distinct(StringComparer.Ordinal).Take(opt.MaximumRememberedKeys).ToArray();
        // A retired kid evicted by the cap is dropped here, so its fingerprint is no longer
        // pinned.
        keyHistory = currentKeys.Concat(retiredKids.Select(k => new KeyValuePair<string, string>(k, keyHistory[k]))).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        currentKids = currentKeys.Keys.ToArray();
        return null;
    }
    /// <summary>
    /// A grant newer than the snapshot's epochs yields AuthorityUnavailable, meaning the snapshot
    /// is behind. An older grant yields GrantStale. Any claim, revocation, time or manifest
    /// mismatch yields Denied.
    /// </summary>
    ServingFailure? Policy(ParsedGrant grant, ServingIdentity identity, ServingAuthoritySnapshot state, ServingClockSample now, out ServingManifestEntry? entry)
    {
        entry = null;
        if (grant.Issuer != "urn:belvovio:venue-grant:" + opt!.Deployment || grant.Audience != "urn:belvovio:venue-server:" + opt.Deployment
            || grant.VenueId != opt.Server!.VenueId || state.RevokedSessions.Contains(grant.Session) || state.CompromisedKids.Contains(grant.Kid))
            return ServingFailure.Denied;
        // Expiry is judged against the latest clock bound and not-before against the earliest plus
        // leeway. With leeway 30, nbf 100 and earliest 70000 ms, 70000 + 30000 is not below
        // 100000, so the grant passes.
        if (now.LatestUnixMilliseconds >= grant.Expires * 1000L || now.EarliestUnixMilliseconds + opt.NotBeforeLeewaySeconds * 1000L < grant.NotBefore * 1000L)
            return ServingFailure.Denied;
        var sale = grant.Sales.FirstOrDefault(s => s.SaleId == identity.SaleId);
        if (sale is null) return ServingFailure.Denied;
        // A member absent from the map is treated as epoch 0 only when the default is exactly 0.
        if (!state.MemberEpochs.TryGetValue(grant.MemberId, out var memberEpoch))
        {
            if (state.MemberEpochDefault is not 0L) return ServingFailure.AuthorityUnavailable;
            memberEpoch = 0;
        }
        if (!state.SaleEpochs.TryGetValue(identity.SaleId, out var saleEpoch)) return ServingFailure.AuthorityUnavailable;
        // The manifest's epoch for the sale must lie between 0 and the current sale epoch.
        if (state.ManifestSaleEpochs is null || !state.ManifestSaleEpochs.TryGetValue(identity.SaleId, out var manifestEpoch) || manifestEpoch < 0 || manifestEpoch > saleEpoch)
            return ServingFailure.AuthorityUnavailable;
        if (grant.MemberEpoch > memberEpoch || sale.Epoch > saleEpoch) return ServingFailure.AuthorityUnavailable;
        if (grant.MemberEpoch < memberEpoch || sale.Epoch < saleEpoch) return ServingFailure.GrantStale;
        // The entry must be bound at an epoch no later than the manifest's, describe this same
        // identity, and be held, verified and approved or published.
        if (!(state.Manifest.TryGetValue(identity, out entry) && entry is not null && entry.BindingSaleEpoch is { } bindingEpoch && bindingEpoch >= 0 && bindingEpoch <= manifestEpoch)
            || entry.Metadata?.Identity != identity || !entry.HeldAndVerified || !entry.ApprovedOrPublished)
            return ServingFailure.Denied;
        // A sale missing from the version map, or a missing map, uses version 1. The entry must
        // match that version, and its ACL must allow the member for the grant's audiences.
        int version = state.ManifestSyncVersions?.GetValueOrDefault(identity.SaleId, 1) ?? 1;
        if (CommittedMemberAcl.Limit(version) is 0 || entry.SyncVersion != version || entry.Acl is not { } acl || !acl.Allows(grant.MemberId, sale.Audiences)) return ServingFailure.Denied;
        return null;
    }
    public ValueTask<ServingHealth> HealthAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (Current(out var state, out var now, out var age) is { } failure) return ValueTask.FromResult(new ServingHealth(failure, null, false) { AuthorityAgeMilliseconds = age });
        // Health fails unless at least one synced key is not compromised.
        if (!state!.Keys.Keys.Any(k => !state.CompromisedKids.Contains(k))) return ValueTask.FromResult(new ServingHealth(ServingFailure.KeyUnavailable, null, false) { AuthorityAgeMilliseconds = age });
        long? secondsValue = state.LastSyncedAtUnixSeconds;
        // LastSyncedAtUnixSeconds must be a valid numeric date no later than the clock's latest
        // bound.
        if (secondsValue is { } seconds && (seconds < 0 || seconds > VenueGrantVerifier.MaximumNumericDate) || secondsValue is not null && secondsValue.Value * 1000 > now!.LatestUnixMilliseconds) return ValueTask.FromResult(new ServingHealth(ServingFailure.AuthorityUnavailable, null, false) { AuthorityAgeMilliseconds = age });
        return ValueTask.FromResult(new ServingHealth(null, state.LastSyncedAtUnixSeconds, state.UpgradeRequired) { AuthorityAgeMilliseconds = age });
    }
    public ValueTask<ServingAdmission> AdmitAsync(ServingIdentity identity, string token, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (Current(out var state, out var now) is { } failure) return ValueTask.FromResult(Refuse(failure));
        if (VenueGrantVerifier.Parse(token) is not { } grant) return ValueTask.FromResult(Refuse(ServingFailure.Denied));
        // A compromised kid is Denied before the key lookup, so it is never reported as
        // KeyUnavailable.
        if (state!.CompromisedKids.Contains(grant.Kid)) return ValueTask.FromResult(Refuse(ServingFailure.Denied));
        if (!state.Keys.TryGetValue(grant.Kid, out var publicKey) || publicKey.Kid != grant.Kid) return ValueTask.FromResult(Refuse(ServingFailure.KeyUnavailable));
        if (!VenueGrantVerifier.Verify(grant, publicKey)) return ValueTask.FromResult(Refuse(ServingFailure.Denied));
        if (Policy(grant, identity, state, now!, out var entry) is { } denied) return ValueTask.FromResult(Refuse(denied));
        // The lease captures the key fingerprint and sync version in force now, and
        // RevalidateAsync compares against them.
        var lease = new Lease(this, grant, entry!.Metadata!, opt!.Server!, VenueGrantVerifier.KeyFingerprint(publicKey)!, entry.SyncVersion);
        return ValueTask.FromResult(new ServingAdmission(null, entry.Metadata!, lease, grant.Session));
    }
    public ValueTask<ServingFailure?> RevalidateAsync(IServingLease lease, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Only leases issued by this same instance are accepted, as checked by reference on Owner.
        if (lease is not Lease current || !ReferenceEquals(current.Owner, this)) return ValueTask.FromResult<ServingFailure?>(ServingFailure.Denied);
        if (Current(out var state, out var now) is { } failure) return ValueTask.FromResult<ServingFailure?>(failure);
        // Ties the snapshot to the server recorded at admission as well as the configured one.
        if (state!.Server != current.Server) return ValueTask.FromResult<ServingFailure?>(ServingFailure.AuthorityUnavailable);
        if (state.CompromisedKids.Contains(current.Grant.Kid)) return ValueTask.FromResult<ServingFailure?>(ServingFailure.Denied);
        if (!state.Keys.TryGetValue(current.Grant.Kid, out var publicKey) || publicKey.Kid != current.Grant.Kid || VenueGrantVerifier.KeyFingerprint(publicKey) != current.KeyFingerprint)
            return ValueTask.FromResult<ServingFailure?>(ServingFailure.KeyUnavailable);
        if (Policy(current.Grant, current.Metadata.Identity, state, now!, out var entry) is { } denied)
            return ValueTask.FromResult<ServingFailure?>(denied);
        // Record equality on the metadata, plus the sync version, must still match what was
        // admitted.
        if (entry!.Metadata != current.Metadata || entry.SyncVersion != current.SyncVersion)
            return ValueTask.FromResult<ServingFailure?>(ServingFailure.Denied);
        return ValueTask.FromResult<ServingFailure?>(null);
    }
    /// <summary>
    /// Owner identifies the issuing instance, so RevalidateAsync can reject leases from any other
    /// instance.
    /// </summary>
    sealed record Lease(SignedServingAuthority Owner, ParsedGrant Grant, ServingMetadata Metadata, ServingServerBinding Server, string KeyFingerprint, int SyncVersion) : IServingLease;
}
