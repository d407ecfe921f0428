using System.Collections.Immutable;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Storage;

/// <summary>Audience intern table: restored ids keep their values, and Next
/// stays above every restored id so a fresh id never collides with one.</summary>
internal sealed class AclTable
{
    /// <summary>
    /// Audiences are keyed by content, not reference, so equal audiences from separate objects
    /// share one id.
    /// </summary>
    private readonly Dictionary<Audience, int> ids = new(AudienceContent.Instance);
    internal int Next { get; private set; } = 1;

    internal bool TryGet(Audience audience, out int id) => ids.TryGetValue(audience, out id);

    internal void Add(Audience audience, int id)
    {
        ids[audience] = id;
        // Next only grows: adding a lower id never moves it back, so fresh ids stay above every
        // restored one.
        Next = Math.Max(Next, id + 1);
    }

    internal int Count => ids.Count;
}

internal sealed class AudienceContent : IEqualityComparer<Audience>
{
    internal static readonly AudienceContent Instance = new();

    public bool Equals(Audience? x, Audience? y)
    {
        if (ReferenceEquals(x, y)) return true;
        return x is not null && y is not null && string.Equals(x.Kind, y.Kind, StringComparison.Ordinal)
               && Same(x.MemberIds, y.MemberIds)
               // A restored anchor that disagrees in its REQUIRED AUDIENCES
               // (a changed credential/device composition) is fresh, never
               // the old binding: the two conservative bindings compare equal
               // only when both binding sets agree.
               && x.RequiredAudiences.IsDefault == y.RequiredAudiences.IsDefault
               && (x.RequiredAudiences.IsDefault || x.RequiredAudiences.AsSpan().SequenceEqual(
                   y.RequiredAudiences.AsSpan(), StringComparer.Ordinal));
    }

    private static bool Same(ImmutableArray<int> x, ImmutableArray<int> y) =>
        x.IsDefault == y.IsDefault && (x.IsDefault || x.AsSpan().SequenceEqual(y.AsSpan()));

    public int GetHashCode(Audience value)
    {
        var hash = new HashCode();
        hash.Add(value.Kind, StringComparer.Ordinal);
        // Default member lists add nothing, which keeps hashing consistent with Equals treating
        // two defaults as equal.
        if (!value.MemberIds.IsDefault)
        {
            hash.Add(value.MemberIds.Length);
            foreach (var member in value.MemberIds)
                hash.Add(member);
        }
        // Consistent with Equals: required audiences are part of an
        // audience's value, never an excluded "evidence" tail.
        if (!value.RequiredAudiences.IsDefault)
            foreach (var audience in value.RequiredAudiences)
                hash.Add(audience, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}

/// <summary>Everything one restart restores, built from the authoritative
/// snapshot and its hash-chained log prefix. A torn or undecodable log ends
/// its replay at the first bad record and marks the tail for discard: that
/// incarnation caused no serve, because a serve responds only after its
/// Commit — and its record's chain — returned.</summary>
internal sealed class StateModel
{
    internal long Revision;
    internal long AuthorityRevision;
    internal string? Checkpoint; internal byte[]? Authority;
    internal readonly Dictionary<int, Audience> Acls = [];
    internal readonly SortedDictionary<int, SaleModel> Sales = [];
    internal readonly ImmutableDictionary<ServingIdentity, StoredRepresentation>.Builder Objects =
        ImmutableDictionary.CreateBuilder<ServingIdentity, StoredRepresentation>();
    internal byte[]? ImportHash;

    /// <summary>Domains, usernames, coordinates and signing handles repeat
    /// across every object; interning them in a bounded table keeps the
    /// rebuilt model's managed memory closer to a function of distinct
    /// values rather than of how large a legacy file has grown.</summary>
    private readonly Dictionary<string, string> strings = new(StringComparer.Ordinal);

    internal string Intern(string value) => InternNullable(value)!;

    internal string? InternNullable(string? value)
    {
        // Only strings of 64 chars or fewer are interned, and at most 4096 of them; beyond that
        // values pass through uninterned.
        if (value is not null && value.Length <= 64)
            return strings.TryGetValue(value, out var existing) ? existing
                : strings.Count < 4096 ? strings[value] = value : value;
        return value;
    }

    internal AclTable AclTable()
    {
        var table = new AclTable();
        // Each restored id is added as it was stored, so ids in the log keep their meaning and
        // Next lands above the highest.
        foreach (var (id, audience) in Acls) table.Add(audience, id);
        return table;
    }
}
