/*
 * Admits a signed DICOM JSON sidecar only if its bytes pass a chain of checks. The size limit, a
 * bounded parse, a single-object row shape, three required UID cells and 8-hex-digit tag names
 * come first. A recursive walk then enforces duplicate-free objects, bounded arrays and no inline
 * media. `Uid` reads one UI-typed cell, and `IsUid` checks the UID grammar it relies on. Any
 * parse, type or regex-timeout failure becomes a plain `false`.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;

namespace BelvoVio.Venue.Sync;

/// Admission policy for signed DICOM JSON sidecars. The metadata is still derived,
/// but it is not a display nonce; keep it bounded, UI-only and unable to smuggle media.
public static class DicomMetadataPolicy
{
    public const string Kind = "xray-metadata";
    public const string Mime = "application/dicom+json";
    public const int MaximumBytes = 262_144;
    /// <summary>
    /// Requires two or more dot-separated numeric parts with no leading zeros. So "1.2.840.10008"
    /// matches, while "1", "1.02" and "1..2" fail. The 50 ms timeout throws instead of stalling.
    /// </summary>
    private static readonly Regex UidPattern = new(@"\A(?:0|[1-9][0-9]*)(?:\.(?:0|[1-9][0-9]*))+\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50));
    public static bool IsUid(string? value) => value is { Length: > 0 and <= 64 } && UidPattern.IsMatch(value);

    /// <summary>
    /// A non-string "vr" makes `GetString` throw `InvalidOperationException`; `Valid` catches it
    /// and returns `false`.
    /// </summary>
    public static string? Uid(JsonElement row, string tag) =>
        row.TryGetProperty(tag, out var cell) && cell.ValueKind == JsonValueKind.Object &&
        cell.TryGetProperty("vr", out var vr) && vr.GetString() == "UI" &&
        cell.TryGetProperty("Value", out var value) && value.ValueKind == JsonValueKind.Array &&
        value.GetArrayLength() == 1 && value[0].ValueKind == JsonValueKind.String && IsUid(value[0].GetString())
            ? value[0].GetString()
            : null;

    public static bool Valid(ReadOnlyMemory<byte> bytes)
    {
        // Rejects empty input and anything over 262,144 bytes before parsing.
        if (bytes.Length is < 1 or > MaximumBytes) return false;
        try
        {
            // `MaxDepth` 16 also bounds the recursion depth of `Safe`.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() != 1 || root[0].ValueKind != JsonValueKind.Object) return false;
            var row = root[0];
            // These are the Study, Series and SOP Instance UID tags; all three must hold a valid
            // UID.
            if (row.EnumerateObject().Count() > 256 ||
                Uid(row, "0020000D") is null || Uid(row, "0020000E") is null || Uid(row, "00080018") is null) return false;
            foreach (var tag in row.EnumerateObject())
            {
                // Lowercase hex passes `char.IsAsciiHexDigit`, so "0020000d" is accepted as a tag
                // name.
                if (tag.Name.Length != 8 || tag.Name.Any(c => !char.IsAsciiHexDigit(c)) || tag.Value.ValueKind != JsonValueKind.Object) return false;
            }
            return Safe(root);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or RegexMatchTimeoutException) { return false; }
    }

    private static bool Safe(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var child in value.EnumerateObject())
            {
                // `JsonDocument` keeps duplicate property names, so a repeated name is caught
                // here. This runs at every nesting level, along with the ban on inline binary
                // payloads.
                if (!names.Add(child.Name) || child.Name == "InlineBinary") return false;
                // Absolute HTTPS only - no userinfo, fragment, or bearer token; query is
                // empty or a single numeric stamp.
                if (child.Name == "BulkDataURI" &&
                    (child.Value.ValueKind != JsonValueKind.String || !Uri.TryCreate(child.Value.GetString(), UriKind.Absolute, out var retrieve) ||
                     retrieve.Scheme != "https" || retrieve.UserInfo.Length > 0 || retrieve.Fragment.Length > 0 ||
                     (retrieve.Query.Length > 0 && !Regex.IsMatch(retrieve.Query, @"\A\?stamp=[0-9]+\z", RegexOptions.CultureInvariant)))) return false;
                if (!Safe(child.Value)) return false;
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            // Caps each array at 1024 elements, applied at every depth.
            if (value.GetArrayLength() > 1024) return false;
            foreach (var child in value.EnumerateArray()) if (!Safe(child)) return false;
        }
        return true;
    }
}
