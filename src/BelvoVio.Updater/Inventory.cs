using BelvoVio.Updater.Host;

namespace BelvoVio.Updater;

/// <summary>The engine or updater binary pinned by a signed app inventory.</summary>
public sealed record InventoryBinary(string Version, string Sha256, bool SecurityFix);

/// <summary>One file of an app version: its relative path, SHA-256 (lowercase hex) and length.</summary>
public sealed record InventoryFile(string Path, string Sha256, long Length);

/// <summary>An app inventory that has passed signature and shape checks; Sha256 is the inventory's own hash.</summary>
public sealed class VerifiedAppInventory
{
    public string Version { get; }
    public string Sha256 { get; }
    public InventoryBinary Engine { get; }
    public InventoryBinary Updater { get; }
    public IReadOnlyList<InventoryFile> Files { get; }
    /// <summary>The signed payload itself (its SHA-256 is Sha256), as the cache keeps it.</summary>
    internal byte[] Payload { get; }

    internal VerifiedAppInventory(string version, string sha256, InventoryBinary engine,
        InventoryBinary updater, IReadOnlyList<InventoryFile> files, byte[]? payload = null)
    {
        Payload = payload ?? [];
        Version = version;
        Sha256 = sha256;
        Engine = engine;
        Updater = updater;
        Files = files;
    }
}

/// <summary>The channel and signing key an app inventory is accepted from.</summary>
public sealed record AppInventoryIdentity(string Channel, string Kid)
{
    public static AppInventoryIdentity Prod { get; } =
        new(HostTrustKeys.CompiledChannel, UpdaterTrustKeys.AppInventoryKid);
}
