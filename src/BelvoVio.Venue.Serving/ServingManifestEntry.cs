/*
 * Holds one manifest entry and compiles its member ACL once from the entry's inputs.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoVio.Venue.Serving;

public sealed record ServingManifestEntry(
    ServingMetadata Metadata,
    bool HeldAndVerified,
    bool ApprovedOrPublished,
    string AudienceKind,
    ImmutableArray<int> MemberIds,
    ImmutableArray<string> RequiredAudiences,
    long? BindingSaleEpoch = null,
    int SyncVersion = 1)
{
    /// <summary>
    /// The initializer throws JsonException when Metadata or its Identity is null, so an entry
    /// without identity cannot be built.
    /// </summary>
    private readonly CommittedMemberAcl? compiledAcl = CommittedMemberAcl.Create(
        SyncVersion,
        (Metadata?.Identity ?? throw new JsonException("serving metadata identity")).Context,
        AudienceKind,
        MemberIds,
        RequiredAudiences);

    /// <summary>
    /// A with-expression copies compiledAcl without rerunning the initializer, so the ACL is
    /// re-matched against current values and yields null if any changed.
    /// </summary>
    [JsonIgnore]
    public CommittedMemberAcl? Acl => compiledAcl is not null &&
        Metadata?.Identity is { } identity &&
        compiledAcl.Matches(
            SyncVersion,
            identity.Context,
            AudienceKind,
            MemberIds,
            RequiredAudiences)
            ? compiledAcl
            : null;
}
