// Part of the cloud stand-in (see Program.cs): the update feed, published from a releases folder.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelvoVio.Server.Core.Security;

namespace BelvoVio.Cloud;

/// <summary>
/// The update feed on the storage origin (https://127.0.0.1): from the releases folder
/// (app/&lt;version&gt;/… the app's files, engine/&lt;version&gt;.tar.gz, updater/&lt;version&gt;.tar.gz), each
/// version is published the first time the feed sees it: its files' hashes and lengths are kept in
/// releases.json, so a file changed afterwards no longer matches what was published. The feed answers
/// the newest published app version as an inventory signed with the app-inventory key, naming the
/// newest engine and updater packages; each engine package has a release manifest signed with the
/// release key; the files themselves are served as they are in the folder.
/// </summary>
internal static partial class ReleaseRoutes
{
    internal const string FeedPath = "/updates/feed.json";
    // The kid the updater pins its app-inventory key under (UpdaterTrustKeys.AppInventoryKid).
    internal const string AppInventoryKid = "tv-prod-app-inventory-2026-10";
    internal const string ReleaseKid = "tv-prod-release-2026-10";

    [GeneratedRegex(@"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})(-dev\.(0|[1-9][0-9]{0,8}))?\z")]
    private static partial Regex AppVersion();

    [GeneratedRegex(@"\A[A-Za-z0-9_][A-Za-z0-9._-]{0,127}\z")]
    private static partial Regex Name();

    internal sealed class Published
    {
        public Dictionary<string, List<PublishedFile>> App { get; set; } = [];
        public Dictionary<string, string> Engine { get; set; } = [];
        public Dictionary<string, string> Updater { get; set; } = [];
    }

    internal sealed record PublishedFile(string Path, string Sha256, long Length);

    internal static void Map(WebApplication app, string stateDirectory, string releasesDirectory)
    {
        var published = new StateFile<Published>(stateDirectory, "releases.json");
        var inventoryKey = SigningKeys.Open(stateDirectory, SigningKeys.AppInventoryFile);
        var releaseKey = SigningKeys.Open(stateDirectory, SigningKeys.ReleaseFile);
        var root = Path.GetFullPath(releasesDirectory);

        app.MapGet(FeedPath, () =>
        {
            var payload = published.Change(data => Inventory(Publish(data, root)));
            if (payload is null) return Results.NotFound();
            return Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(new
            {
                kid = AppInventoryKid,
                purpose = "app-inventory",
                payload = Convert.ToBase64String(payload),
                signature = Convert.ToBase64String(inventoryKey.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
            }), "application/json");
        });

        // The engine release manifest: the signature covers its canonical payload.
        app.MapGet("/updates/engine/{version}.manifest.json", (string version) =>
        {
            var sha256 = published.Change(data => Publish(data, root).Engine.GetValueOrDefault(version));
            if (sha256 is null) return Results.NotFound();
            const string minVersion = "0.0.0", channel = "prod";
            var signature = releaseKey.SignData(VenueReleaseManifestVerifier.CanonicalPayload(version, sha256, minVersion, channel, ReleaseKid),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            return Results.Json(new { version, sha256, minVersion, channel, kid = ReleaseKid, signature = Convert.ToBase64String(signature) });
        });

        app.MapGet("/updates/{**path}", (string path) =>
        {
            var file = Path.GetFullPath(Path.Combine(root, path));
            return file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file)
                ? Results.File(file, "application/octet-stream") : Results.NotFound();
        });
    }

    /// <summary>
    /// Publishes what the folder holds that was not published yet, and withdraws what it no longer holds
    /// (a version's folder or package removed).
    /// </summary>
    private static Published Publish(Published data, string root)
    {
        foreach (var gone in data.App.Keys.Where(v => !Directory.Exists(Path.Combine(root, "app", v))).ToList())
            data.App.Remove(gone);
        foreach (var (kind, packages) in new[] { ("engine", data.Engine), ("updater", data.Updater) })
            foreach (var gone in packages.Keys.Where(v => !File.Exists(Path.Combine(root, kind, v + ".tar.gz"))).ToList())
                packages.Remove(gone);
        foreach (var folder in Folders(Path.Combine(root, "app")).Where(f => AppVersion().IsMatch(Path.GetFileName(f))
            && !data.App.ContainsKey(Path.GetFileName(f))))
        {
            var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(folder, f).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(p => p.Split('/').All(Name().IsMatch)).Order(StringComparer.Ordinal)
                .Select(p => new PublishedFile(p, Sha256(Path.Combine(folder, p)), new FileInfo(Path.Combine(folder, p)).Length)).ToList();
            if (files.Count > 0) data.App[Path.GetFileName(folder)] = files;
        }
        foreach (var (kind, packages) in new[] { ("engine", data.Engine), ("updater", data.Updater) })
            foreach (var package in Folders(Path.Combine(root, kind), files: true).Where(f => f.EndsWith(".tar.gz", StringComparison.Ordinal)))
            {
                var version = Path.GetFileName(package)[..^".tar.gz".Length];
                if (AppVersion().IsMatch(version) && !version.Contains('-') && !packages.ContainsKey(version))
                    packages[version] = Sha256(package);
            }
        return data;
    }

    /// <summary>The inventory's payload, or null while the folder lacks an app version, an engine or an updater.</summary>
    private static byte[]? Inventory(Published data)
    {
        if (data.App.Count == 0 || data.Engine.Count == 0 || data.Updater.Count == 0) return null;
        var version = data.App.Keys.MaxBy(Order)!;
        static object Newest(Dictionary<string, string> packages)
        {
            var newest = packages.MaxBy(p => Order(p.Key));
            return new { version = newest.Key, sha256 = newest.Value, securityFix = false };
        }
        var (engine, updater) = (Newest(data.Engine), Newest(data.Updater));
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            version,
            engine,
            updater,
            files = data.App[version].Select(f => new { path = f.Path, sha256 = f.Sha256, length = f.Length }),
        });
    }

    private static (int, int, int, int, long) Order(string version)
    {
        var parts = version.Split("-dev.");
        var core = parts[0].Split('.').Select(int.Parse).ToArray();
        return (core[0], core[1], core[2], parts.Length == 1 ? 1 : 0, parts.Length == 1 ? 0 : long.Parse(parts[1]));
    }

    private static IEnumerable<string> Folders(string path, bool files = false) =>
        !Directory.Exists(path) ? [] : files ? Directory.EnumerateFiles(path) : Directory.EnumerateDirectories(path);

    private static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
