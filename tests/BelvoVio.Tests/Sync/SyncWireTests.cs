/*
 * Tests the sync wire reader. `SyncWire.Manifest` and `SyncWire.Changes` each take a UTF-8 JSON
 * page body and return a typed page, or throw `SyncRefusedException` when the page is malformed.
 * Each test builds one valid page from the `Page` and `Entry` helpers and checks its parsed
 * fields. It then runs a list of bodies that differ from the valid one in a single detail and
 * expects every one of them to be refused.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Tests.Sync;

public sealed class SyncWireTests
{
    /// <summary>
    /// A 64-character hex string used as both the representation version and the body of the local
    /// ETag.
    /// </summary>
    static readonly string Sha = new('b', 64);
    /// <summary>
    /// Every entry built by `Entry` shares this representation id, so two entries on one page name
    /// the same representation.
    /// </summary>
    static readonly Guid Item = Guid.NewGuid();

    static JsonObject Entry(string context = "repository", object? audience = null) => (JsonObject)JsonSerializer.SerializeToNode(new
    {
        representation = new { representationId = Item.ToString("D"), version = Sha, length = 2048, mime = "video/mp4", localETag = $"\"sha256-{Sha}\"", cloudETag = "\"c1\"" },
        resource = new { @class = "venue-scoped", saleId = 5, sourceId = 11, context, kind = "scope-video", rendition = "original" },
        lotId = 3, itemRevision = "4",
        audience = audience ?? new { kind = "member-acl", memberIds = new[] { 3, 9 }, requiredAudiences = new[] { "vet" } },
    })!;

    /// <summary>
    /// Builds a version-2 page with fresh GUIDs for every revision field, then adds or overwrites
    /// keys from `rest`.
    /// </summary>
    static JsonObject Page(params (string Key, JsonNode? Value)[] rest)
    {
        var page = (JsonObject)JsonSerializer.SerializeToNode(new
        {
            v = 2, venueId = Guid.NewGuid().ToString("D"), venueServerId = Guid.NewGuid().ToString("D"), saleId = 5,
            credentialRevision = Guid.NewGuid().ToString("D"), assignmentRevision = Guid.NewGuid().ToString("D"),
            generation = Guid.NewGuid().ToString("D"), highWatermark = "12", saleEpoch = "2",
        })!;
        // A null value stores an explicit JSON null. Leaving a key out of `rest` leaves it absent,
        // and the refusal cases treat those two differently.
        foreach (var (key, value) in rest) page[key] = value;
        return page;
    }

    static byte[] Bytes(JsonNode node) => JsonSerializer.SerializeToUtf8Bytes(node);

    [Fact]
    public void ManifestPageIsReadAndMalformedPagesAreRefused()
    {
        // The valid manifest: one entry and a string `nextCursor`.
        var page = SyncWire.Manifest(Bytes(Page(("entries", new JsonArray(Entry())), ("nextCursor", "c-2"))));
        Assert.Equal(5, page.Binding.SaleId);
        Assert.Equal("c-2", page.NextCursor);
        var entry = Assert.Single(page.Entries);
        Assert.Equal(Item, entry.Representation.RepresentationId);
        Assert.Equal([3, 9], entry.Audience.MemberIds.ToArray());

        // Refused in turn: two entries with the same representation id; context "catalogue";
        // member ids given as 9,3 instead of 3,9; a public-catalogue audience; no `nextCursor` key
        // at all; and an unknown "extra" property.
        JsonNode[] refused =
        [
            Page(("entries", new JsonArray(Entry(), Entry())), ("nextCursor", null)),
            Page(("entries", new JsonArray(Entry("catalogue"))), ("nextCursor", null)),
            Page(("entries", new JsonArray(Entry(audience: new { kind = "member-acl", memberIds = new[] { 9, 3 }, requiredAudiences = new[] { "vet" } }))), ("nextCursor", null)),
            Page(("entries", new JsonArray(Entry(audience: new { kind = "public-catalogue" }))), ("nextCursor", null)),
            Page(("entries", new JsonArray())),
            Page(("entries", new JsonArray()), ("nextCursor", null), ("extra", 1)),
        ];
        foreach (var body in refused)
            Assert.Throws<SyncRefusedException>(() => SyncWire.Manifest(Bytes(body)));
    }

    [Fact]
    public void ChangesPageIsReadAndMalformedPagesAreRefused()
    {
        var removed = Guid.NewGuid();
        // Builds a change that names only the representation id and revision, with the given kind.
        JsonNode Remove(string kind) => JsonSerializer.SerializeToNode(new { sequence = "12", kind, representationId = removed.ToString("D"), itemRevision = "5" })!;
        var upsert = new JsonObject { ["sequence"] = "11", ["kind"] = "upsert", ["entry"] = Entry() };
        // Sequences 11 and 12, with `completeThrough` "12", matching the last sequence.
        var page = SyncWire.Changes(Bytes(Page(("changes", new JsonArray(upsert, Remove("remove"))), ("nextCursor", null), ("completeThrough", "12"))));
        Assert.Equal("12", page.CompleteThrough);
        Assert.Equal(["upsert", "remove"], page.Changes.Select(c => c.Kind));
        Assert.Equal(Item, page.Changes[0].Entry.Representation.RepresentationId);
        Assert.Equal(removed, page.Changes[1].RepresentationId);

        // Refused in turn: kind "delete" with a null `completeThrough`; `completeThrough` written
        // with a leading zero as "012"; and no `completeThrough` key.
        JsonNode[] refused =
        [
            Page(("changes", new JsonArray(Remove("delete"))), ("nextCursor", null), ("completeThrough", null)),
            Page(("changes", new JsonArray()), ("nextCursor", null), ("completeThrough", "012")),
            Page(("changes", new JsonArray()), ("nextCursor", null)),
        ];
        foreach (var body in refused)
            Assert.Throws<SyncRefusedException>(() => SyncWire.Changes(Bytes(body)));
    }
}
