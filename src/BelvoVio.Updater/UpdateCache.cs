using System.Security.Cryptography;

namespace BelvoVio.Updater;

/// <summary>
/// The download cache under &lt;data-dir&gt;/updater/cache: one folder &lt;version&gt;-&lt;inventory sha256&gt;
/// holding exactly the inventory's files, and beside it &lt;version&gt;-&lt;sha256&gt;.json, the inventory's
/// signed payload, written last: a version is in the cache only once that file is there.
/// </summary>
public sealed class UpdateCache(string dataDirectory, DownloadsOrigin origin) : IUpdateCache
{
    public string Root { get; } = Path.Combine(dataDirectory, "updater", "cache");

    public string FolderOf(string version, string inventorySha256) => Path.Combine(Root, $"{version}-{inventorySha256}");

    public Task<bool> HasVerifiedAsync(string version, string inventorySha256, CancellationToken ct) =>
        Task.FromResult(File.Exists(FolderOf(version, inventorySha256) + ".json"));

    public async Task DownloadAndVerifyAsync(VerifiedAppInventory inventory, CancellationToken ct)
    {
        Directory.CreateDirectory(Root);
        using var stage = InventoryStage.Create(Root);
        stage.RequireProtected();
        foreach (var file in inventory.Files)
        {
            var bytes = await origin.ReadAsync(AppInventoryFeed.FileUri(inventory.Version, file.Path), (int)file.Length, ct);
            // Authenticode is a Windows facility: on Linux no file asks for it.
            stage.CopyVerifyAndFlush(file, new MemoryStream(bytes, writable: false), requireAuthenticode: false);
        }
        stage.VerifyComplete(inventory.Files);
        var folder = FolderOf(inventory.Version, inventory.Sha256);
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
        stage.MoveTo(folder);
        File.WriteAllBytes(folder + ".json.tmp", inventory.Payload);
        File.Move(folder + ".json.tmp", folder + ".json", overwrite: true);
    }
}

/// <summary>
/// A staging folder, owner-only, that takes each file by length and SHA-256 and flushes it to disk;
/// deleted on dispose unless it was moved into the cache.
/// </summary>
public sealed class InventoryStage : IInventoryStage
{
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private string path;
    private bool kept;

    private InventoryStage(string path) => this.path = path;

    public static InventoryStage Create(string parent) =>
        new(OwnerOnlyFolder(Path.Combine(parent, ".stage-" + Guid.NewGuid().ToString("N"))).FullName);

    // The stage's protection is a Unix folder mode; Windows would need its ACLs, which this class does not set.
    private static DirectoryInfo OwnerOnlyFolder(string folder) =>
        OperatingSystem.IsWindows() ? throw new PlatformNotSupportedException() : Directory.CreateDirectory(folder, OwnerOnly);

    /// <summary>The folder must be this process's user's, not a link, and open to no one else.</summary>
    public void RequireProtected()
    {
        var info = new DirectoryInfo(path);
        if (info.LinkTarget is not null || info.UnixFileMode != OwnerOnly
            || Mono.Unix.UnixFileSystemInfo.GetFileSystemEntry(path).OwnerUserId != Mono.Unix.Native.Syscall.geteuid())
            throw new UpdateRefused("trustRefused");
    }

    public void CopyVerifyAndFlush(InventoryFile file, Stream source, bool requireAuthenticode)
    {
        // No signature check exists here to satisfy a file that asks for one.
        if (requireAuthenticode)
            throw new UpdateRefused("trustRefused");
        var target = Path.Combine(path, file.Path);
        OwnerOnlyFolder(Path.GetDirectoryName(target)!);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = 0;
        using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
        {
            var buffer = new byte[65536];
            for (int read; (read = source.Read(buffer)) > 0;)
            {
                length += read;
                if (length > file.Length)
                    break;
                hash.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
            }
            output.Flush(flushToDisk: true);
        }
        if (length != file.Length || Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Sha256)
        {
            File.Delete(target);
            throw new UpdateRefused("trustRefused");
        }
    }

    /// <summary>The stage holds exactly the inventory's files: none missing, none extra.</summary>
    public void VerifyComplete(IReadOnlyList<InventoryFile> files)
    {
        var present = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(path, f).Replace(Path.DirectorySeparatorChar, '/'));
        if (!present.ToHashSet(StringComparer.Ordinal).SetEquals(files.Select(f => f.Path)))
            throw new UpdateRefused("trustRefused");
    }

    public void MoveTo(string folder)
    {
        Directory.Move(path, folder);
        (path, kept) = (folder, true);
    }

    public void Dispose()
    {
        if (!kept && Directory.Exists(path))
            Directory.Delete(path, recursive: true);
    }
}
