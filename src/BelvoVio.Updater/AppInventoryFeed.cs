using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelvoVio.Updater;

/// <summary>
/// The update feed: the signed app inventory at the feed's own address, the app's files, engine and
/// updater packages beside it (app/&lt;version&gt;/&lt;path&gt;, engine/&lt;version&gt;.tar.gz,
/// updater/&lt;version&gt;.tar.gz). The inventory's payload is
/// {"version","engine":{"version","sha256","securityFix"},"updater":{…},"files":[{"path","sha256","length"}]},
/// parsed as strictly as a device command.
/// </summary>
public sealed partial class AppInventoryFeed(DownloadsOrigin origin, SignedDocuments documents)
{
    public const int MaximumPayloadBytes = 262_144;
    public const int MaximumFiles = 4096;

    [GeneratedRegex(@"\A[A-Za-z0-9_][A-Za-z0-9._-]{0,127}(/[A-Za-z0-9_][A-Za-z0-9._-]{0,127}){0,15}\z")]
    private static partial Regex PathPattern();

    /// <summary>The inventory the last read verified; null when it was refused.</summary>
    public VerifiedAppInventory? Latest { get; private set; }

    /// <summary>Takes the feed's cloud time (a first-hand answer with a Date), then reads and verifies the inventory.</summary>
    public async Task<VerifiedAppInventory?> ReadAsync(CancellationToken ct)
    {
        Latest = null;
        await origin.ReadAsync(ct);
        return Latest = Verify(await origin.ReadAsync(DownloadsOrigin.Feed, MaximumPayloadBytes * 2 + 1024, ct));
    }

    public VerifiedAppInventory Verify(ReadOnlyMemory<byte> signed)
    {
        documents.Verify(signed, "app-inventory", MaximumPayloadBytes).Dispose();
        // The signature holds; the payload's own bytes are what the inventory hash names.
        using var envelope = StrictJson.Parse(signed, MaximumPayloadBytes * 2 + 1024);
        return Parse(SignedDocuments.Base64(StrictJson.String(envelope.RootElement, "payload"), MaximumPayloadBytes));
    }

    /// <summary>Parses a verified payload (also one kept in the cache, named by its hash).</summary>
    public static VerifiedAppInventory Parse(byte[] payload)
    {
        using var document = StrictJson.Parse(payload, MaximumPayloadBytes);
        var root = document.RootElement;
        StrictJson.Fields(root, "version", "engine", "updater", "files");
        var files = root.GetProperty("files");
        if (files.ValueKind != JsonValueKind.Array || files.GetArrayLength() is 0 or > MaximumFiles)
            throw new UpdateRefused("trustRefused");
        var list = new List<InventoryFile>();
        var paths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in files.EnumerateArray())
        {
            StrictJson.Fields(file, "path", "sha256", "length");
            var path = StrictJson.String(file, "path");
            var length = file.GetProperty("length");
            // Relative paths of plain names only (no "..", no empty or rooted parts), each once.
            if (!PathPattern().IsMatch(path) || !paths.Add(path)
                || length.ValueKind != JsonValueKind.Number || !length.TryGetInt32(out var bytes) || bytes < 0)
                throw new UpdateRefused("trustRefused");
            list.Add(new InventoryFile(path, Hash(file), bytes));
        }
        return new VerifiedAppInventory(Versions.App(StrictJson.String(root, "version")),
            Convert.ToHexStringLower(SHA256.HashData(payload)), Binary(root, "engine"), Binary(root, "updater"),
            list.AsReadOnly(), payload);
    }

    public static Uri FileUri(string version, string path) => new(DownloadsOrigin.Feed, $"app/{version}/{path}");

    public static Uri PackageUri(string kind, string version) => new(DownloadsOrigin.Feed, $"{kind}/{version}.tar.gz");

    private static InventoryBinary Binary(JsonElement root, string name)
    {
        var binary = root.GetProperty(name);
        StrictJson.Fields(binary, "version", "sha256", "securityFix");
        var fix = binary.GetProperty("securityFix");
        if (fix.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new UpdateRefused("trustRefused");
        var version = StrictJson.String(binary, "version");
        Versions.Engine(version);
        return new InventoryBinary(version, Hash(binary), fix.GetBoolean());
    }

    private static string Hash(JsonElement element)
    {
        var hash = StrictJson.String(element, "sha256");
        Versions.Hash(hash);
        return hash;
    }
}
