using System.Collections.Immutable;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Sync;

public interface ISyncFeed
{
    ValueTask<SyncFeedResult> ManifestAsync(SyncScope scope, string cursor, CancellationToken cancellation);
    ValueTask<SyncFeedResult> ChangesAsync(SyncScope scope, string cursor, CancellationToken cancellation);
}
public interface ISyncDownloads
{
    ValueTask<ReadOnlyMemory<byte>> AuthorizeAsync(
        SyncScope scope, Guid representationId, string version, CancellationToken cancellation);
    ValueTask<Stream> OpenAsync(DownloadAuthorization authorization, CancellationToken cancellation);
}
public interface ISyncBatchDownloads : ISyncDownloads
{
    /// <summary>
    /// The fixed absolute batch maximum plus this enrolment's committed ACL
    /// maximum — the same total for every item.
    /// </summary>
    int BatchLimit(SyncScope scope);
    /// <summary>
    /// Paired with the request by construction: one optional authorization per
    /// requested item.
    /// </summary>
    ValueTask<ImmutableArray<ReadOnlyMemory<byte>?>> AuthorizeBatchAsync(
        SyncScope scope,
        IReadOnlyList<(Guid Representation, string Version)> items,
        CancellationToken cancellation);
}
public interface IStagingWrite : IAsyncDisposable
{
    ValueTask WriteAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellation);
    ValueTask<IVerifiedStagedContent> SealAsync(CancellationToken cancellation);
}
public static class SyncWire
{
    private static readonly string[] BindingKeys =
    [
        "v", "venueId", "venueServerId", "saleId", "credentialRevision",
        "assignmentRevision", "generation", "highWatermark", "saleEpoch"
    ];

    // The closed member-visible name set — identical to the serving wire's.
    private static readonly HashSet<string> Names =
    [
        "venue-scoped", "repository", "catalogue",
        "scope-video", "approved-pdf", "xray-htj2k", "scope-poster",
        "xray-still", "study-image", "catalogue-image", "catalogue-video",
        "catalogue-pdf", "study-video", "xray-preview", "original",
        "preview", "full", "thumbnail", "public-catalogue", "member-acl",
        "consultant", "sales-company", "vet",
        "application/octet-stream", "application/pdf", "image/jpeg",
        "image/png", "image/webp", "video/mp4",
        "video/quicktime"
    ];

    public static ManifestPage Manifest(ReadOnlyMemory<byte> bytes)
    {
        using var document = Document(bytes);
        var root = document.RootElement;
        // Keys is exact: every listed member must be present and nothing else may appear, so a
        // missing binding field refuses before any read.
        Keys(root, [.. BindingKeys, "entries", "nextCursor"]);
        var binding = ReadBinding(root);
        var shared = new Shared();
        // Decoding owns each item's representation; the decoded facts are the
        // one source.
        var entries = Array(root.GetProperty("entries"), 256)
            .Select(e => Entry(e, binding.SaleId, binding.V, shared)).ToImmutableArray();
        // The reconciler identifies rows by representation id: a repeated id
        // would let one row overwrite another mid-page, a removal delete a row
        // an upsert already named, and the final manifest's digest count
        // diverge from the ids it claims. The feed
        // attests each row only alone, so the page boundary is this invariant's
        // one place.
        if (entries.Select(e => e.Representation.RepresentationId).Distinct().Count() != entries.Length)
        {
            // Rows are keyed by representation id downstream, so a page naming one id twice is
            // refused as a whole rather than letting a later row overwrite an earlier one.
            throw Refused();
        }

        return new ManifestPage(binding, entries, Cursor(root.GetProperty("nextCursor")));
    }

    public static ChangePage Changes(ReadOnlyMemory<byte> bytes)
    {
        using var document = Document(bytes);
        var root = document.RootElement;
        Keys(root, [.. BindingKeys, "changes", "nextCursor", "completeThrough"]);
        var binding = ReadBinding(root);
        var shared = new Shared();
        var changes = Array(root.GetProperty("changes"), 256)
            .Select(e =>
            {
                // Kind is read before Keys so each branch can require its own exact member set;
                // any kind other than the two below refuses.
                var kind = Text(Member(e, "kind"));
                if (kind == "upsert")
                {
                    Keys(e, ["sequence", "kind", "entry"]);
                    return new Change(Epoch(e.GetProperty("sequence")), kind,
                        Entry(e.GetProperty("entry"), binding.SaleId, binding.V, shared), null, null);
                }
                if (kind == "remove")
                {
                    Keys(e, ["sequence", "kind", "representationId", "itemRevision"]);
                    return new Change(Epoch(e.GetProperty("sequence")), kind, null,
                        GuidValue(e.GetProperty("representationId")),
                        Epoch(e.GetProperty("itemRevision")));
                }

                throw Refused();
            }).ToImmutableArray();
        // A null completeThrough means the page does not close a range; otherwise it is a
        // validated epoch string.
        var complete = root.GetProperty("completeThrough");
        return new ChangePage(binding, changes, Cursor(root.GetProperty("nextCursor")),
            complete.ValueKind == JsonValueKind.Null ? null : Epoch(complete));
    }

    public static DownloadAuthorization Authorization(ReadOnlyMemory<byte> bytes)
    {
        using var document = Document(bytes);
        var root = document.RootElement;
        Keys(root, ["representationId", "version", "length", "mime",
            "cloudETag", "downloadUrl", "expiresAt"]);
        var url = Text(root.GetProperty("downloadUrl"));
        // Only absolute https URLs without user info or fragment, at most 8192 characters, are
        // accepted as download targets.
        if (url.Length > 8192 || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
        {
            throw Refused();
        }

        // Upper bound 8640000000000 is the largest millisecond offset a DateTime-style epoch range
        // admits; anything outside refuses.
        var expires = Integer(root.GetProperty("expiresAt"), 0, 8640000000000);
        // Proven here: a malformed identifier or epoch is the
        // server misbehaving against a valid credential — refused, session and
        // engagement kept — not a bad credential (Forbidden).
        return new DownloadAuthorization(
            GuidValue(root.GetProperty("representationId")),
            Sha(root.GetProperty("version")),
            Integer(root.GetProperty("length"), 0, 536870912),
            Mime(root.GetProperty("mime")), ETag(root.GetProperty("cloudETag")),
            uri, expires);
    }

    private static JsonDocument Document(ReadOnlyMemory<byte> bytes)
    {
        // Empty or over 1 MiB bodies refuse before parsing; MaxDepth 16 makes deeper nesting fail
        // inside Parse with a JsonException rather than a refusal.
        if (bytes.Length == 0 || bytes.Length > 1024 * 1024)
        {
            throw Refused();
        }
        return JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
    }

    /// <summary>
    /// The protocol version v is limited to 1 through 4 and gates later rendition rules, for
    /// example study-video needs v 3 or higher.
    /// </summary>
    private static Binding ReadBinding(JsonElement row) => new(
        (int)Integer(row.GetProperty("v"), 1, 4),
        GuidValue(row.GetProperty("venueId")),
        GuidValue(row.GetProperty("venueServerId")),
        Id(row.GetProperty("saleId")),
        GuidValue(row.GetProperty("credentialRevision")),
        GuidValue(row.GetProperty("assignmentRevision")),
        GuidValue(row.GetProperty("generation")),
        Epoch(row.GetProperty("highWatermark")),
        Epoch(row.GetProperty("saleEpoch")));

    /// <summary>
    /// Returns the interned copy from Names for known spellings so repeated rows share one string;
    /// unknown values pass through unchanged and are judged later.
    /// </summary>
    private static string Name(string value) => Names.TryGetValue(value, out var kept) ? kept : value;

    private static ManifestEntry Entry(JsonElement row, int saleId, int syncVersion, Shared shared)
    {
        Keys(row, ["representation", "resource", "lotId", "itemRevision", "audience"]);
        var representation = row.GetProperty("representation");
        Keys(representation,
            ["representationId", "version", "length", "mime", "localETag", "cloudETag"]);
        // Canonical lowercase digest with the agreed quotes, so the local
        // projection's validators and the catalogue's are byte-identical and
        // survive the ledger round trip unchanged.
        var sha = Sha(representation.GetProperty("version"));
        var mime = Name(Mime(representation.GetProperty("mime")));
        var localETag = Text(representation.GetProperty("localETag"));
        // The local ETag must equal the quoted "sha256-" plus the version digest exactly, so it
        // cannot drift from the content hash it names.
        if (localETag != "\"sha256-" + sha + "\"")
        {
            throw Refused();
        }

        var asset = new Representation(
            GuidValue(representation.GetProperty("representationId")), sha,
            Integer(representation.GetProperty("length"), 0, 536870912),
            mime, localETag, ETag(representation.GetProperty("cloudETag")));

        var resourceRow = row.GetProperty("resource");
        Keys(resourceRow, ["class", "saleId", "sourceId", "context", "kind", "rendition"]);
        // The CLR carrier is only ever `venue-scoped`: every serving projection
        // fixes that class, and the applier's gate is the same equality
        // (ReconciliationApplierState.cs:51). An older build read any other class
        // into a context/kind pair and refused it only at admission — the wire
        // and the reconciler must agree.
        var resource = new Resource(
            Name(Text(resourceRow.GetProperty("class"))),
            Id(resourceRow.GetProperty("saleId")), Id(resourceRow.GetProperty("sourceId")),
            Name(Text(resourceRow.GetProperty("context"))),
            Name(Text(resourceRow.GetProperty("kind"))),
            Name(Text(resourceRow.GetProperty("rendition"))));
        // Only venue-scoped rows for this page's own sale are admitted; a row from another sale
        // refuses the whole page.
        if (resource.Class != "venue-scoped" || resource.SaleId != saleId)
        {
            throw Refused();
        }

        // The medium rendition table, entry by entry — the mirror of the server
        // participant's Verified gate (reserved §7.3): a row its grammar admits
        // but whose medium falls outside the closed table is refused before it
        // can reserve a target or reach the admitted queue.
        var accepted = (resource.Context, resource.Kind, resource.Rendition) switch
        {
            ("repository", "scope-video", "original" or "preview" or "full") =>
                mime.StartsWith("video/", StringComparison.Ordinal),
            ("repository", "approved-pdf", "original") => mime == "application/pdf",
            ("repository", "xray-htj2k", "original") => mime == "application/octet-stream",
            ("repository", "xray-metadata", "original" or "preview") =>
                syncVersion >= 4 && mime == "application/dicom+json" && asset.Length is > 0 and <= DicomMetadataPolicy.MaximumBytes,
            ("repository", "scope-poster", "original") => mime == "image/jpeg" && asset.Length <= 2097152,
            ("repository", "xray-still", "thumbnail") => mime == "image/jpeg" && asset.Length <= 1048576,
            ("repository", "xray-still", "preview") => mime == "image/jpeg" && asset.Length <= 33554432,
            ("repository", "study-image", "original") =>
                (mime is "image/jpeg" or "image/png" or "image/webp") && asset.Length <= 33554432,
            ("repository", "study-video", "original") => syncVersion >= 3 && mime == "video/mp4",
            ("repository", "xray-preview", "original") =>
                syncVersion >= 3 && mime == "image/jpeg" && asset.Length is >= 3 and <= 33554432,
            ("catalogue", "catalogue-image", "original" or "thumbnail") =>
                mime.StartsWith("image/", StringComparison.Ordinal),
            ("catalogue", "catalogue-video", "original") => mime.StartsWith("video/", StringComparison.Ordinal),
            ("catalogue", "catalogue-pdf", "original") => mime == "application/pdf",
            _ => false,
        };
        if (!accepted)
        {
            throw Refused();
        }

        var audienceRow = row.GetProperty("audience");
        var kind = Name(Text(Member(audienceRow, "kind")));
        Audience audience;
        // The audience grammar (§5.5) mirrors the coordinator's half:
        // a public audience admits no member ids at all; a member
        // set is a non-empty, ascending, duplicate-free, bounded set of
        // strictly-positive ids, and a "required" audience outside the closed
        // three-value set refuses — a validly shaped but forged constraint
        // does not become local authority.
        if (kind == "public-catalogue" && resource.Context == "catalogue")
        {
            // A public audience must carry only kind; member ids or required audiences present
            // alongside it refuse.
            Keys(audienceRow, ["kind"]);
            audience = new Audience(kind, [], []);
        }
        else if (kind == "member-acl" && resource.Context == "repository")
        {
            Keys(audienceRow, ["kind", "memberIds", "requiredAudiences"]);
            var members = Array(audienceRow.GetProperty("memberIds"),
                    CommittedMemberAcl.Limit(syncVersion))
                .Select(Id)
                .ToImmutableArray();
            var required = Array(audienceRow.GetProperty("requiredAudiences"), 3)
                .Select(e => Name(Text(e))).ToImmutableArray();
            // Order() on the ids compares them as integers, so [3,5,9] passes while [5,3] or [3,3]
            // refuses; required names are ordered by ordinal comparison, so "consultant" comes
            // before "vet".
            if (members.Length == 0 || !members.SequenceEqual(members.Distinct().Order())
                || required.Length == 0
                || required.Any(audience => audience is not ("consultant"
                    or "sales-company" or "vet"))
                || !required.SequenceEqual(required.Distinct().Order(StringComparer.Ordinal)))
            {
                throw Refused();
            }

            audience = new Audience(kind, members, required);
        }
        else
        {
            throw Refused();
        }

        // The stable catalogue import contract (§5.2): a lot association splits
        // the two shapes — a lot-scoped entry names its lot, a sale-scoped (or
        // catalogue) entry reports `null`, which is the wire's sentinel-free
        // shape for "not lot-scoped" (§5.7) — no respecified zero manufactures
        // an association that does not exist.
        var lotRow = row.GetProperty("lotId");
        return new ManifestEntry(
            asset, resource,
            lotRow.ValueKind == JsonValueKind.Null ? null : Id(lotRow),
            Epoch(row.GetProperty("itemRevision")), shared.Audience(audience));
    }

    private static void Keys(JsonElement row, string[] keys)
    {
        if (row.ValueKind != JsonValueKind.Object)
        {
            throw Refused();
        }

        var names = row.EnumerateObject().Select(p => p.Name).ToArray();
        // `Distinct` as well: a duplicate member such as
        // `{"v":1,"v":4}` is refused rather than taken by whichever value a
        // keyed read returns; the duplicate never counts as its own key.
        if (names.Length != keys.Length
            || names.Distinct(StringComparer.Ordinal).Count() != names.Length
            || names.Except(keys, StringComparer.Ordinal).Any())
        {
            throw Refused();
        }
    }

    private static IEnumerable<JsonElement> Array(JsonElement row, int maximum)
    {
        // The array length is checked before enumerating, so an oversized array refuses without
        // decoding its elements.
        if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() > maximum)
        {
            throw Refused();
        }

        return row.EnumerateArray();
    }

    // A member read before the row's shape is checked: absent, or a row that is no object, reads as undefined.
    private static JsonElement Member(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) ? value : default;

    private static string Text(JsonElement row)
    {
        if (row.ValueKind != JsonValueKind.String)
        {
            throw Refused();
        }

        return row.GetString()!;
    }

    private static long Integer(JsonElement row, long minimum, long maximum)
    {
        if (row.ValueKind != JsonValueKind.Number || !row.TryGetInt64(out var value)
            || value < minimum || value > maximum)
        {
            throw Refused();
        }

        return value;
    }

    private static int Id(JsonElement row) => (int)Integer(row, 1, int.MaxValue);

    // Canonical lowercase hyphenated form only, and never the empty identifier.
    private static Guid GuidValue(JsonElement row)
    {
        var value = Text(row);
        // Round-tripping through ToString("D") rejects uppercase or braced forms that
        // TryParseExact would otherwise accept.
        if (!Guid.TryParseExact(value, "D", out var id) || id == Guid.Empty || value != id.ToString("D"))
        {
            throw Refused();
        }

        return id;
    }

    // Epochs are decimal strings in the signed 64-bit range — no sign, no
    // leading zero, no whitespace; a non-string JSON value (number, true)
    // refuses like any other malformed field.
    internal static long Number(string epoch) =>
        long.Parse(epoch, System.Globalization.CultureInfo.InvariantCulture);

    private static string Epoch(JsonElement row)
    {
        var value = Text(row);
        // The regex allows up to 19 digits, which can exceed long.MaxValue (9223372036854775807);
        // TryParse catches that overflow.
        if (!Regex.IsMatch(value, "\\A(?:0|[1-9][0-9]{0,18})\\z") || !long.TryParse(value, out _))
        {
            throw Refused();
        }

        return value;
    }

    private static string Sha(JsonElement row)
    {
        var value = Text(row);
        if (!Regex.IsMatch(value, "\\A[0-9a-f]{64}\\z"))
        {
            throw Refused();
        }

        return value;
    }

    // One bounded token grammar. RFC 6838: type/subtype of lowercase
    // restricted-name characters — so uppercase-containing tokens and
    // parameter-shaped values stay out — and XML-suffixed types are refused.
    private static string Mime(JsonElement row)
    {
        var value = Text(row);
        if (value.Length > 256 || !Regex.IsMatch(value, "\\A[a-z0-9!#$&^_.+-]+/[a-z0-9!#$&^_.+-]+\\z")
            || value.EndsWith("+xml", StringComparison.Ordinal))
        {
            throw Refused();
        }

        return value;
    }

    // One conservative syntax, not a new catalogue permission model. HTTP entity
    // tags are ASCII, quoted, and weak-marker capable; control characters and the
    // obsolete string quoting are outside the accepted wire shape.
    private static string ETag(JsonElement row)
    {
        var value = Text(row);
        // Only a strong quoted tag of 1 to 240 visible ASCII characters, excluding a double quote,
        // matches; a W/ prefix fails this pattern.
        if (!Regex.IsMatch(value, "\\A\"[\\x21\\x23-\\x7e]{1,240}\"\\z"))
        {
            throw Refused();
        }

        return value;
    }

    private static string? Cursor(JsonElement row)
    {
        if (row.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        var value = Text(row);
        // Bounded and opaque, with no control characters. Server-side validity
        // is the server's business.
        if (value.Length is 0 || Encoding.UTF8.GetByteCount(value) > 2048
            || value.Any(char.IsControl))
        {
            throw Refused();
        }

        return value;
    }

    private static SyncRefusedException Refused() => new();

    // One share per distinct audience within a page: entries
    // naming the same audience carry the same immutable instance.
    private sealed class Shared
    {
        private readonly Dictionary<Audience, Audience> audiences = new(AudienceValue.Instance);

        /// <summary>
        /// The first audience seen becomes the kept instance; later equal audiences in the same
        /// page return that one.
        /// </summary>
        public Audience Audience(Audience value) =>
            audiences.TryGetValue(value, out var kept) ? kept : audiences[value] = value;
    }

    // Value equality (sequence-compare, not `SequenceEqual`'s default reference
    // identity): the fields are immutable ImmutableArrays and nothing in this
    // DTO is authority before acceptance, so sharing the member list and
    // audience bucket array across entries is safe and removes one array per
    // partition per item on a catalogue-size page.
    private sealed class AudienceValue : IEqualityComparer<Audience>
    {
        public static readonly AudienceValue Instance = new();
        /// <summary>
        /// Member ids are compared element by element through spans, so two separately built arrays
        /// with equal contents count as equal.
        /// </summary>
        public bool Equals(Audience? a, Audience? b) => ReferenceEquals(a, b)
            || (a is not null && b is not null && a.Kind == b.Kind
                && a.MemberIds.AsSpan().SequenceEqual(b.MemberIds.AsSpan())
                && a.RequiredAudiences.SequenceEqual(b.RequiredAudiences, StringComparer.Ordinal));
        public int GetHashCode(Audience value)
        {
            var hash = new HashCode();
            hash.Add(value.Kind, StringComparer.Ordinal);
            foreach (var id in value.MemberIds) { hash.Add(id); }
            foreach (var name in value.RequiredAudiences) { hash.Add(name, StringComparer.Ordinal); }
            return hash.ToHashCode();
        }
    }
}
