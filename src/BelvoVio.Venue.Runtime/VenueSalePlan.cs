using System.Collections.Immutable;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Runtime;

/// <summary>A served sale's pull plan, built by the venue server AND by the host service. They must
/// agree exactly, because the host's cutover gate (LanParity) checks that the SYNCZone it serves lines
/// up with the server's plan: keep an HC alive that the server plans but the host does not build, and
/// cutover aborts BridgeCutoverMismatched. Passing one record to both sides is what keeps that gate
/// green, and keeps a future edit to one side from silently forking the other.</summary>
internal sealed record VenueSalePlan(
    ImmutableArray<SyncScope> Sync,
    ImmutableHashSet<int> Keep,
    int SyncProfile,
    ImmutableArray<string> DownloadOrigins,
    SyncScope Authority,
    bool Fresh = true,
    int DownloadLanes = VenueDesiredStateWire.DefaultDownloadLanes,
    BelvoVio.Venue.Serving.FastAuthorityPolicy? FastAuthority = null)
{
    /// <summary>
    /// Compares Sync and DownloadOrigins in order but Keep as a set, so the same kept HCs in any
    /// insertion order still count as equal; Fresh, DownloadLanes and FastAuthority take no part.
    /// </summary>
    public bool Equals(VenueSalePlan? other) =>
        other is not null && Sync.SequenceEqual(other.Sync) && Keep.SetEquals(other.Keep) &&
        SyncProfile == other.SyncProfile && DownloadOrigins.SequenceEqual(other.DownloadOrigins) &&
        Authority == other.Authority;

    /// <summary>
    /// Hashes only lengths, counts and the profile, which equal plans always share under Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Sync.Length, Keep.Count, SyncProfile, DownloadOrigins.Length);
}
