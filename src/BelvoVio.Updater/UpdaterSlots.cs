using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;

namespace BelvoVio.Updater;

/// <summary>
/// The updater's own slots <c>a</c> and <c>b</c> under &lt;data-dir&gt;/updater/, each holding one
/// unpacked updater package (its version in &lt;slot&gt;.version beside it), and the service record the
/// service manager runs it from. The running slot is the one whose folder the process was started from.
/// </summary>
public sealed class UpdaterSlots(string dataDirectory, DownloadsOrigin origin, UpdaterServiceRecord service, string runningFolder)
    : IUpdaterSlots
{
    public const int MaximumPackageBytes = 256 * 1024 * 1024;
    private readonly string folder = Path.Combine(dataDirectory, "updater");

    public string Current =>
        Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(runningFolder))) == folder
            ? Path.GetFileName(Path.TrimEndingDirectorySeparator(runningFolder)) : "";

    public string CurrentVersion => VersionOf(Current) ?? Three(typeof(UpdaterSlots).Assembly.GetName().Version!);

    /// <summary>The version in the inactive slot while the service record is armed to run it, else null.</summary>
    public string? PendingVersion =>
        service.Read() is { FailureAction: "revert" } record && record.Slot != Current ? VersionOf(record.Slot) : null;

    /// <summary>The running slot was started from an image-and-revert record: its health is yet to be confirmed.</summary>
    public bool ConfirmPending => service.Read() is { FailureAction: "revert" } record && record.Slot == Current;

    public async Task<string> AdmitInactiveAsync(VerifiedAppInventory inventory, CancellationToken ct)
    {
        var next = Current == "a" ? "b" : "a";
        var package = await origin.ReadAsync(AppInventoryFeed.PackageUri("updater", inventory.Updater.Version), MaximumPackageBytes, ct);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(package));
        if (sha256 != inventory.Updater.Sha256)
            return sha256;
        var slot = Path.Combine(folder, next);
        if (Directory.Exists(slot))
            Directory.Delete(slot, recursive: true);
        Directory.CreateDirectory(slot);
        File.Delete(slot + ".version");
        using (var unzip = new GZipStream(new MemoryStream(package), CompressionMode.Decompress))
            await TarFile.ExtractToDirectoryAsync(unzip, slot, overwriteFiles: false, ct);
        File.WriteAllText(slot + ".version", inventory.Updater.Version);
        return sha256;
    }

    public void SetImageAndRevertAction(string newSlot, string oldSlot) => service.Write(Armed(newSlot, oldSlot));

    public void RequireImageAndRevertReadback(string newSlot, string oldSlot)
    {
        if (service.Read() != Armed(newSlot, oldSlot))
            throw new UpdateRefused("recoveryFailed");
    }

    public void SetRestartOnlyAndClearRevert() => service.Write(RestartOnly());

    public void RequireRestartOnlyReadback()
    {
        if (service.Read() != RestartOnly())
            throw new UpdateRefused("recoveryFailed");
    }

    /// <summary>Notes the running slot and its version as the last one confirmed healthy.</summary>
    public void CommitHealthy() => File.WriteAllText(Path.Combine(folder, "healthy"), $"{Current} {CurrentVersion}");

    public string Image(string slot) => Path.Combine(folder, slot, "BelvoVio.Updater.dll");

    private UpdaterServiceConfig Armed(string newSlot, string oldSlot) => new(newSlot, Image(newSlot), "revert", oldSlot, Image(oldSlot));

    private UpdaterServiceConfig RestartOnly() => new(Current, Image(Current), "restart", null, null);

    private string? VersionOf(string slot) =>
        slot is "a" or "b" && File.Exists(Path.Combine(folder, slot + ".version"))
            ? File.ReadAllText(Path.Combine(folder, slot + ".version")).Trim() : null;

    private static string Three(Version version) => $"{version.Major}.{version.Minor}.{version.Build}";
}
