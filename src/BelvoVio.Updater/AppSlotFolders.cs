using System.Text.Json;

namespace BelvoVio.Updater;

/// <summary>
/// The app's versions under <c>&lt;data-dir&gt;/app</c>: one folder per version, populated from the
/// download cache, the inventory hash it came from in <c>&lt;version&gt;.sha256</c> beside it, and the
/// slots in <c>slots.json</c>. Before the first commit the slots are the version folders present
/// (the newest current), each named by its recorded hash or else its tree's.
/// </summary>
public sealed class AppSlotFolders(string dataDirectory, UpdateCache cache) : IAppSlotPlatform
{
    private const UnixFileMode Owner = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private const UnixFileMode UsersExecute = UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;
    private readonly string root = Path.Combine(dataDirectory, "app");

    private string Folder(string version) => Path.Combine(root, Versions.App(version));

    /// <summary>The app is present when its current version is installed.</summary>
    public bool AppPresent => Read() is var slots && slots.Installed.Any(s => s.Version == slots.Current);

    public AppSlots Read()
    {
        var path = Path.Combine(root, "slots.json");
        if (File.Exists(path))
            return JsonSerializer.Deserialize(File.ReadAllBytes(path), UpdateJsonContext.Default.AppSlots) ?? throw new UpdateRefused("recoveryFailed");
        var installed = (Directory.Exists(root) ? Directory.GetDirectories(root) : [])
            .Select(Path.GetFileName).Where(v => IsVersion(v!)).Select(v => new AppSlot(v!, RecordedHash(v!)))
            .OrderBy(s => s.Version, Comparer<string>.Create(Versions.CompareApp)).ToArray();
        return new AppSlots(installed.LastOrDefault()?.Version ?? "0.0.0", null, installed, "0.0.0", []);
    }

    public void Commit(AppSlots state) =>
        EngineInstall.Write(Path.Combine(root, "slots.json"), JsonSerializer.SerializeToUtf8Bytes(state, UpdateJsonContext.Default.AppSlots));

    /// <summary>A process runs from the version's folder: its image or command line names it.</summary>
    public bool HasProcesses(string version)
    {
        var folder = Folder(version) + Path.DirectorySeparatorChar;
        foreach (var process in Directory.EnumerateDirectories("/proc").Select(Path.GetFileName).Where(p => p!.All(char.IsAsciiDigit)))
        {
            try
            {
                var image = File.ResolveLinkTarget($"/proc/{process}/exe", returnFinalTarget: false)?.FullName ?? "";
                if (image.StartsWith(folder, StringComparison.Ordinal)
                    || File.ReadAllText($"/proc/{process}/cmdline").Replace('\0', ' ').Contains(folder, StringComparison.Ordinal))
                    return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The process ended, or is not ours to read.
            }
        }
        return false;
    }

    /// <summary>
    /// Users may read and execute the version's files while enabled; disabled, its folder is the
    /// owner's alone, so no user can start anything in it.
    /// </summary>
    public void SetUsersExecute(string version, bool enabled)
    {
        if (enabled)
            foreach (var entry in Directory.EnumerateFileSystemEntries(Folder(version), "*", SearchOption.AllDirectories))
                File.SetUnixFileMode(entry, Owner | UsersExecute);
        File.SetUnixFileMode(Folder(version), enabled ? Owner | UsersExecute : Owner);
    }

    /// <summary>Deletes the version's folder once it is a real folder holding what that inventory populated.</summary>
    public void DeleteVerifiedDirectory(string version, string inventorySha256)
    {
        var folder = new DirectoryInfo(Folder(version));
        if (folder.Exists && (folder.LinkTarget is not null || RecordedHash(version) != inventorySha256))
            throw new UpdateRefused("trustRefused");
        if (folder.Exists)
            folder.Delete(recursive: true);
        File.Delete(folder.FullName + ".sha256");
    }

    /// <summary>Copies the cached, verified files of the inventory into a new version folder, each checked again.</summary>
    public void PopulateNew(VerifiedAppInventory inventory)
    {
        var source = cache.FolderOf(inventory.Version, inventory.Sha256);
        if (!File.Exists(source + ".json"))
            throw new UpdateRefused("trustRefused");
        var folder = Folder(inventory.Version);
        var staged = folder + ".tmp";
        if (Directory.Exists(staged))
            Directory.Delete(staged, recursive: true);
        using (var stage = InventoryStage.Create(root))
        {
            foreach (var file in inventory.Files)
            {
                using var stream = File.OpenRead(Path.Combine(source, file.Path));
                stage.CopyVerifyAndFlush(file, stream, requireAuthenticode: false);
            }
            stage.VerifyComplete(inventory.Files);
            stage.MoveTo(staged);
        }
        if (Directory.Exists(folder))
            Directory.Delete(folder, recursive: true);
        Directory.Move(staged, folder);
        File.WriteAllText(folder + ".sha256", inventory.Sha256);
        SetUsersExecute(inventory.Version, true);
    }

    private static bool IsVersion(string name)
    {
        try
        {
            return Versions.App(name) == name;
        }
        catch (UpdateRefused)
        {
            return false;
        }
    }

    private string RecordedHash(string version) => File.Exists(Folder(version) + ".sha256")
        ? File.ReadAllText(Folder(version) + ".sha256").Trim()
        : EngineInstall.TreeHash(Folder(version));
}
