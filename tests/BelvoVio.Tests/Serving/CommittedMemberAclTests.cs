/*
 * Checks CommittedMemberAcl.Create, which returns null for any input outside the grammar, along
 * with Allows and Matches. From the table, a valid input has a version from 1 to 4. "catalogue"
 * pairs with "public-catalogue" with no members or audiences. "repository" pairs with "member-acl"
 * and needs members that are positive, strictly ascending and within Limit(v), plus at least one
 * of "consultant" or "vet" in that order.
 */
using System.Collections.Immutable;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Tests.Serving;

public sealed class CommittedMemberAclTests
{
    [Fact]
    public void BuildsOnlyWhatTheWireGrammarAccepts()
    {
        // One member more than Limit(1), so version 1's member limit is exceeded by exactly one.
        var many = Enumerable.Range(1, CommittedMemberAcl.Limit(1) + 1).ToImmutableArray();
        (int V, string Context, string Kind, int[] Members, string[] Required, bool Valid)[] cases =
        [
            (1, "catalogue", "public-catalogue", [], [], true),
            (4, "repository", "member-acl", [3, 9], ["consultant", "vet"], true),
            (1, "catalogue", "public-catalogue", [3], [], false),
            (1, "repository", "public-catalogue", [], [], false),
            (1, "catalogue", "member-acl", [3], ["vet"], false),
            (1, "repository", "member-acl", [], ["vet"], false),
            (1, "repository", "member-acl", [9, 3], ["vet"], false),
            (1, "repository", "member-acl", [3, 3], ["vet"], false),
            (1, "repository", "member-acl", [0, 3], ["vet"], false),
            (1, "repository", "member-acl", [3], [], false),
            (1, "repository", "member-acl", [3], ["buyer"], false),
            (1, "repository", "member-acl", [3], ["vet", "consultant"], false),
            (0, "repository", "member-acl", [3], ["vet"], false),
            (5, "catalogue", "public-catalogue", [], [], false),
            (1, "repository", "member-acl", [.. many], ["vet"], false),
        ];
        foreach (var (v, context, kind, members, required, valid) in cases)
            Assert.Equal(valid, CommittedMemberAcl.Create(v, context, kind, [.. members], [.. required]) is not null);
    }

    [Fact]
    public void AllowsListedMembersWithARequiredAudience()
    {
        var acl = CommittedMemberAcl.Create(2, "repository", "member-acl", [3, 9], ["consultant", "vet"])!;
        // Allows needs the member in the list and at least one of the caller's audiences among the
        // required ones. Extra audiences such as sales-company do no harm, while none at all is
        // refused.
        Assert.True(acl.Allows(9, ["vet"]));
        Assert.True(acl.Allows(3, ["consultant", "sales-company"]));
        Assert.False(acl.Allows(4, ["vet"]));
        Assert.False(acl.Allows(9, ["sales-company"]));
        Assert.False(acl.Allows(9, []));
        // A public catalogue allows any member, even with no audiences.
        Assert.True(CommittedMemberAcl.Create(2, "catalogue", "public-catalogue", [], [])!.Allows(9, []));
        // Matches compares every input exactly: one different member or a different version makes
        // it false.
        Assert.True(acl.Matches(2, "repository", "member-acl", [3, 9], ["consultant", "vet"]));
        Assert.False(acl.Matches(2, "repository", "member-acl", [3, 10], ["consultant", "vet"]));
        Assert.False(acl.Matches(3, "repository", "member-acl", [3, 9], ["consultant", "vet"]));
    }
}
