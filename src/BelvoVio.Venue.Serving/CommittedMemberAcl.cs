using System.Collections.Immutable;

namespace BelvoVio.Venue.Serving;

/// <summary>
/// A manifest entry's audience, built only from the grammar the sync wire accepts: a public catalogue
/// entry names no members, a repository entry names a bounded ascending set of member ids and one to
/// three required audiences in ordinal order.
/// </summary>
public sealed class CommittedMemberAcl
{
    /// <summary>
    /// The most member ids one entry may list under a supported sync version.
    /// </summary>
    public const int MaximumMembers = 4096;

    readonly int version;
    readonly string context, kind;
    readonly ImmutableArray<int> members;
    readonly ImmutableArray<string> required;

    CommittedMemberAcl(int version, string context, string kind, ImmutableArray<int> members, ImmutableArray<string> required)
    {
        this.version = version;
        this.context = context;
        this.kind = kind;
        this.members = members;
        this.required = required;
    }

    /// <summary>
    /// The member-id bound for a sync version; 0 for a version no ACL may be built under.
    /// </summary>
    public static int Limit(int syncVersion) => syncVersion is >= 1 and <= 4 ? MaximumMembers : 0;

    /// <summary>
    /// Null when the values break the grammar. The member list is shared through the entered
    /// <see cref="MemberListPool"/>, if any.
    /// </summary>
    public static CommittedMemberAcl? Create(int syncVersion, string context, string audienceKind, ImmutableArray<int> memberIds, ImmutableArray<string> requiredAudiences)
    {
        var valid = Limit(syncVersion) > 0 && (audienceKind, context) switch
        {
            ("public-catalogue", "catalogue") => memberIds.IsDefaultOrEmpty && requiredAudiences.IsDefaultOrEmpty,
            ("member-acl", "repository") => !memberIds.IsDefault && memberIds.Length is > 0 && memberIds.Length <= Limit(syncVersion)
                && Ascending(memberIds) && !requiredAudiences.IsDefault && requiredAudiences.Length is >= 1 and <= 3
                && requiredAudiences.All(a => a is "consultant" or "sales-company" or "vet")
                && Enumerable.Range(1, requiredAudiences.Length - 1).All(i => string.CompareOrdinal(requiredAudiences[i - 1], requiredAudiences[i]) < 0),
            _ => false,
        };
        return valid ? new(syncVersion, context, audienceKind, MemberListPool.Share(memberIds), requiredAudiences) : null;
    }

    static bool Ascending(ImmutableArray<int> ids)
    {
        for (int index = 0; index < ids.Length; index++)
            if (ids[index] <= (index == 0 ? 0 : ids[index - 1])) return false;
        return true;
    }

    /// <summary>
    /// True when this ACL was built from exactly these values.
    /// </summary>
    public bool Matches(int syncVersion, string context, string audienceKind, ImmutableArray<int> memberIds, ImmutableArray<string> requiredAudiences) =>
        version == syncVersion && this.context == context && kind == audienceKind
        && Same(members, memberIds) && Same(required, requiredAudiences);

    static bool Same<T>(ImmutableArray<T> left, ImmutableArray<T> right) =>
        left.IsDefaultOrEmpty ? right.IsDefaultOrEmpty : !right.IsDefault && left.SequenceEqual(right);

    /// <summary>
    /// A public catalogue entry admits every grant for its sale; a repository entry admits a listed
    /// member whose grant carries at least one of the required audiences.
    /// </summary>
    public bool Allows(int memberId, ImmutableArray<string> grantAudiences) =>
        kind == "public-catalogue"
        || ImmutableArray.BinarySearch(members, memberId) >= 0 && !grantAudiences.IsDefault && grantAudiences.Any(required.Contains);
}

/// <summary>
/// Shares equal member lists among the ACLs built on this thread while the pool is entered, up to
/// <paramref name="capacity"/> member ids in all; lists past that are kept unshared.
/// </summary>
public sealed class MemberListPool(int capacity)
{
    [ThreadStatic] static MemberListPool? entered;
    readonly Dictionary<ImmutableArray<int>, ImmutableArray<int>> lists = new(MemberList.Instance);
    readonly int limit = capacity;
    int held;

    public IDisposable Enter()
    {
        var scope = new Scope(this, entered);
        entered = this;
        return scope;
    }

    internal static ImmutableArray<int> Share(ImmutableArray<int> ids)
    {
        if (entered is not { } pool || ids.IsDefaultOrEmpty) return ids;
        if (pool.lists.TryGetValue(ids, out var kept)) return kept;
        if (pool.held + ids.Length > pool.limit) return ids;
        pool.held += ids.Length;
        pool.lists.Add(ids, ids);
        return ids;
    }

    sealed class Scope(MemberListPool pool, MemberListPool? previous) : IDisposable
    {
        public void Dispose()
        {
            if (entered == pool) entered = previous;
        }
    }

    sealed class MemberList : IEqualityComparer<ImmutableArray<int>>
    {
        public static readonly MemberList Instance = new();
        public bool Equals(ImmutableArray<int> a, ImmutableArray<int> b) => a.AsSpan().SequenceEqual(b.AsSpan());
        public int GetHashCode(ImmutableArray<int> ids)
        {
            var hash = new HashCode();
            foreach (var id in ids) hash.Add(id);
            return hash.ToHashCode();
        }
    }
}
