using System.Security.Cryptography;
using BelvoVio.Server.Core.Security;
using BelvoVio.Updater.Host;

namespace BelvoVio.Updater;

/// <summary>
/// What one apply works from: an inventory verified in the download cache, the engine release its
/// feed publishes (a manifest verified under the compiled release manifest key, its hash the
/// inventory's engine hash, its package verified into the engine's packages), the app slots and the
/// running engine.
/// </summary>
public sealed class ReleasePlan(VerifiedAppInventory inventory, VerifiedVenueRelease? engine, AppSlotFolders apps, EngineInstall install)
    : IReleasePlan
{
    public VerifiedAppInventory Inventory => inventory;

    /// <summary>Null when the inventory's engine is not newer than the running one.</summary>
    public VerifiedVenueRelease Engine => engine!;

    public AppSlots AppState => apps.Read();

    public string RunningEngineVersion => install.Read().RunningVersion;

    /// <summary>An app version runs with the engine its inventory names, or a newer one.</summary>
    public bool SupportsEngine(string version) => Versions.Engine(version) >= Versions.Engine(inventory.Engine.Version);

    /// <summary>No idle window is known for either role, so nothing defers an automatic attempt.</summary>
    public bool GatewayOutsideIdleWindow => false;

    /// <summary>The inventory names no engine floor: the engine's own floor stands.</summary>
    public string EngineFloorFor(VerifiedAppInventory inventory) => install.Read().SecurityFloor;

    public void SaveAppState(AppSlots state) => apps.Commit(state);
}

/// <summary>Builds the plan for an app version from the cache and the update feed.</summary>
public sealed class ReleasePlans(UpdateCache cache, DownloadsOrigin origin, AppSlotFolders apps, EngineInstall install)
{
    /// <summary>The kid the stand-in's release key signs engine manifests under.</summary>
    public const string ReleaseManifestKid = "tv-prod-release-2026-10";
    public const int MaximumManifestBytes = 4096;
    public const int MaximumPackageBytes = 256 * 1024 * 1024;

    /// <summary>The compiled release manifest key; none (empty) trusts no engine release.</summary>
    public static IReadOnlyList<VenueManifestKey> Keys => CompiledTrustKeys.ReleaseManifestKey == ""
        ? [] : [new VenueManifestKey(ReleaseManifestKid, Convert.FromBase64String(CompiledTrustKeys.ReleaseManifestKey), HostTrustKeys.CompiledChannel)];

    /// <summary>The plan for that version's newest verified inventory in the cache, or null when none is cached.</summary>
    public async Task<ReleasePlan?> ForAsync(string version, CancellationToken ct)
    {
        var inventory = Cached(version);
        if (inventory is null)
            return null;
        var running = Versions.Engine(install.Read().RunningVersion);
        if (Versions.Engine(inventory.Engine.Version) <= running)
            return new ReleasePlan(inventory, null, apps, install);
        var manifest = await origin.ReadAsync(new Uri(DownloadsOrigin.Feed, $"engine/{inventory.Engine.Version}.manifest.json"), MaximumManifestBytes, ct);
        VerifiedVenueRelease release;
        try
        {
            release = new VenueReleaseManifestVerifier(Keys, HostTrustKeys.CompiledChannel, Broker, new Version(0, 0, 0))
                .Verify(manifest, running);
        }
        catch (CryptographicException)
        {
            throw new UpdateRefused("trustRefused");
        }
        if (release.Sha256 != inventory.Engine.Sha256 || release.Version.ToString() != inventory.Engine.Version)
            throw new UpdateRefused("trustRefused");
        var package = install.PackagePath(inventory.Engine.Version, release.Sha256);
        if (!File.Exists(package))
        {
            var bytes = await origin.ReadAsync(AppInventoryFeed.PackageUri("engine", inventory.Engine.Version), MaximumPackageBytes, ct);
            if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != release.Sha256)
                throw new UpdateRefused("trustRefused");
            EngineInstall.Write(package, bytes);
        }
        return new ReleasePlan(inventory, release, apps, install);
    }

    /// <summary>The updater is the broker that installs engine releases.</summary>
    private static Version Broker => typeof(ReleasePlans).Assembly.GetName().Version is { } v
        ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) : new Version(0, 0, 0);

    private VerifiedAppInventory? Cached(string version)
    {
        if (!Directory.Exists(cache.Root))
            return null;
        foreach (var file in Directory.EnumerateFiles(cache.Root, Versions.App(version) + "-*.json")
            .OrderByDescending(File.GetLastWriteTimeUtc))
        {
            var payload = File.ReadAllBytes(file);
            // The payload was verified before the cache kept it; its name is its hash.
            if (Path.GetFileName(file) == $"{version}-{Convert.ToHexStringLower(SHA256.HashData(payload))}.json")
                return AppInventoryFeed.Parse(payload);
        }
        return null;
    }
}
