using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelvoVio.Server.Core.Security;

namespace BelvoVio.Updater;

/// <summary>One swap of <c>current/</c> in progress: the tree staged in <c>incoming/</c> becomes current.</summary>
public sealed record EngineJournal(string Operation, string Version, string Sha256);

/// <summary>
/// The engine's install under <c>&lt;data-dir&gt;/engine</c>: <c>state.json</c> (the
/// <see cref="EngineState"/>), <c>journal.json</c> (a swap in progress), <c>current/</c> (the engine
/// the role runs from), <c>predecessor/</c> (a verified copy of the engine before the last swap) and
/// <c>packages/</c> (verified release packages, <c>&lt;version&gt;-&lt;sha256&gt;.tar.gz</c>). A tree's
/// hash is the SHA-256 of its files' relative paths and hashes in ordinal order. The first state takes
/// the installed engine's version from the product version of its BelvoVio.Server.dll; later ones
/// name the signed release swapped in.
/// </summary>
public sealed class EngineInstall(string dataDirectory)
{
    public const string ServerAssembly = "BelvoVio.Server.dll";
    private readonly string root = Path.Combine(dataDirectory, "engine");
    private readonly object gate = new();

    public string Current => Path.Combine(root, "current");
    public string Predecessor => Path.Combine(root, "predecessor");
    private string Incoming => Path.Combine(root, "incoming");
    private string Outgoing => Path.Combine(root, "outgoing");
    private string StatePath => Path.Combine(root, "state.json");
    private string JournalPath => Path.Combine(root, "journal.json");

    public string PackagePath(string version, string sha256) =>
        Path.Combine(root, "packages", $"{Versions.Engine(version)}-{sha256}.tar.gz");

    /// <summary>The committed state; before the first commit, the engine installed in current/.</summary>
    public EngineState Read()
    {
        lock (gate)
        {
            if (File.Exists(StatePath))
                return JsonSerializer.Deserialize(File.ReadAllBytes(StatePath), UpdateJsonContext.Default.EngineState)
                    ?? throw new UpdateRefused("recoveryFailed");
            var version = VersionOf(Current);
            return new EngineState(version, version, version, null!, null!, [], null, "idle", false);
        }
    }

    public void Commit(EngineState state)
    {
        lock (gate)
            Write(StatePath, JsonSerializer.SerializeToUtf8Bytes(state, UpdateJsonContext.Default.EngineState));
    }

    public string CurrentHash => TreeHash(Current);

    public EngineJournal? Journal => File.Exists(JournalPath)
        ? JsonSerializer.Deserialize<EngineJournal>(File.ReadAllBytes(JournalPath), JsonSerializerOptions.Web)
        : null;

    /// <summary>Copies current/ into predecessor/ and keeps the copy only when its hash is current's.</summary>
    public Task CaptureVerifiedPredecessorAsync(CancellationToken ct)
    {
        var copy = Predecessor + ".tmp";
        DeleteTree(copy);
        CopyTree(Current, copy, ct);
        if (TreeHash(copy) != CurrentHash)
            throw new UpdateRefused("recoveryFailed");
        DeleteTree(Predecessor);
        Directory.Move(copy, Predecessor);
        return Task.CompletedTask;
    }

    /// <summary>Stages the release's package, whose SHA-256 must be the release's, and swaps it into current/.</summary>
    public async Task SwapAdmittedAsync(VerifiedVenueRelease release, CancellationToken ct)
    {
        var version = release.Version.ToString();
        var package = PackagePath(version, release.Sha256);
        await using (var file = File.OpenRead(package))
        {
            if (Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct)) != release.Sha256)
                throw new UpdateRefused("trustRefused");
        }
        DeleteTree(Incoming);
        Directory.CreateDirectory(Incoming);
        await using (var file = File.OpenRead(package))
        await using (var unzipped = new GZipStream(file, CompressionMode.Decompress))
            await TarFile.ExtractToDirectoryAsync(unzipped, Incoming, overwriteFiles: false, ct);
        Finish(new EngineJournal("swap", version, release.Sha256));
    }

    /// <summary>Swaps predecessor/ back into current/ once its hash is the one recorded.</summary>
    public Task RestoreVerifiedPredecessorAsync(string version, string hash, CancellationToken ct)
    {
        if (TreeHash(Predecessor) != hash)
            throw new UpdateRefused("recoveryFailed");
        DeleteTree(Incoming);
        CopyTree(Predecessor, Incoming, ct);
        if (TreeHash(Incoming) != hash)
            throw new UpdateRefused("recoveryFailed");
        Finish(new EngineJournal("restore", version, hash));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Completes a swap the journal records (incoming/ is whole once the journal exists) and drops
    /// a stage no journal names. Returns the journal that was completed, if any.
    /// </summary>
    public EngineJournal? ReconcileJournal()
    {
        var journal = Journal;
        if (journal is not null)
            Finish(journal);
        else
            DeleteTree(Incoming);
        DeleteTree(Outgoing);
        DeleteTree(Predecessor + ".tmp");
        return journal;
    }

    // The journal is written once incoming/ is whole; current/ then moves out, incoming/ in, and
    // the journal goes last, so a crash at any step leaves a swap the journal can finish.
    private void Finish(EngineJournal journal)
    {
        if (!File.Exists(JournalPath))
            Write(JournalPath, JsonSerializer.SerializeToUtf8Bytes(journal, JsonSerializerOptions.Web));
        if (Directory.Exists(Incoming))
        {
            if (Directory.Exists(Current))
            {
                DeleteTree(Outgoing);
                Directory.Move(Current, Outgoing);
            }
            Directory.Move(Incoming, Current);
        }
        DeleteTree(Outgoing);
        File.Delete(JournalPath);
    }

    /// <summary>The product version of the tree's server assembly, as x.y.z.</summary>
    public static string VersionOf(string tree)
    {
        var assembly = Path.Combine(tree, ServerAssembly);
        if (!File.Exists(assembly))
            throw new UpdateRefused("recoveryFailed");
        var product = FileVersionInfo.GetVersionInfo(assembly).ProductVersion ?? "";
        return Versions.Engine(product.Split('+')[0]).ToString();
    }

    public static string TreeHash(string tree)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in Directory.EnumerateFiles(tree, "*", SearchOption.AllDirectories)
            .Select(f => (Path: Path.GetRelativePath(tree, f).Replace('\\', '/'), Full: f))
            .OrderBy(f => f.Path, StringComparer.Ordinal))
        {
            using var stream = File.OpenRead(file.Full);
            hash.AppendData(Encoding.UTF8.GetBytes($"{file.Path}\0{Convert.ToHexStringLower(SHA256.HashData(stream))}\n"));
        }
        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    internal static void CopyTree(string from, string to, CancellationToken ct)
    {
        foreach (var directory in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            ct.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)));
        }
    }

    private static void DeleteTree(string tree)
    {
        if (Directory.Exists(tree))
            Directory.Delete(tree, recursive: true);
    }

    // Written beside the file under a name of its own, flushed and moved over it, so a crash leaves the old
    // content or the new and two writers never share the temporary file.
    internal static void Write(string path, byte[] content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var written = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var file = new FileStream(written, FileMode.CreateNew, FileAccess.Write))
        {
            file.Write(content);
            file.Flush(flushToDisk: true);
        }
        File.Move(written, path, overwrite: true);
    }
}
