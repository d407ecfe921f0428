using System.Text.RegularExpressions;

namespace BelvoVio.Venue.Storage;

// A store's on-disk shape, named by a marker in its master-key directory.
// TVK2 is the shardless layout an unsharded predecessor understands; TVK3 is
// generation-sharded; TVK3-migrating records an interrupted predecessor's
// rewrite so its leftovers are finished and shardless code knows to leave
// the store alone. A missing marker is a first run, not a layout.
public static class StoreLayout
{
    public const string MarkerName = "layout";
    public const string Current = "TVK3";
    public const string Flat = "TVK2";
    public const string Migrating = "TVK3-migrating";

    // antivirus and indexers open entries without delete sharing; a short
    // backoff absorbs ordinary contention instead of failing the migration
    internal const int MoveRetries = 5;

    // Brings a store to the current layout, always before any storage is
    // opened: under the shardless key code an interrupted startup migration
    // leaves favourable looking but broken hybrid state. Legacy files are
    // sharded from the flat roots, and marker last, so any stopping point
    // leaves the next start able to finish.
    public static bool EnsureCurrent(StoreFiles files, string keyRoot, params string[] dataRoots)
    {
        var disk = files ?? new StoreFiles();
        var marker = Path.Combine(keyRoot, MarkerName);
        disk.Check(marker);
        // The key root is checked along with the data roots, so a shred journal in any of them can
        // make the marker untrusted.
        var roots = dataRoots.Prepend(keyRoot).Select(Path.GetFullPath).ToArray();
        // the marker is believed only while every shred journal left in a
        // root is still readable
        var layout = roots
            .Select(r => Path.Combine(r, "shred.journal"))
            .All(j => { disk.Check(j); return !File.Exists(j) || ShredJournal.IsReadable(j, disk); })
            && File.Exists(marker) && new FileInfo(marker).Length < 64
                ? File.ReadAllText(marker, System.Text.Encoding.ASCII) : null;
        // An untrusted or unreadable marker becomes null and falls to the reset below. A marker of
        // 64 bytes or more is never read.
        if (layout == Current) return false;
        if (layout is Flat or Migrating)
        {
            // Migrating is written before any move, so a stop mid-rewrite resumes here rather than
            // being read as flat.
            if (layout == Flat) WriteMarker(disk, keyRoot, marker, Migrating);
            try
            {
                // Only the first data root is sharded; the other roots are only emptied on reset.
                MigrateFlat(disk, Path.GetFullPath(keyRoot), dataRoots.Take(1).Select(Path.GetFullPath).ToArray());
                WriteMarker(disk, keyRoot, marker, Current);
                return false;
            }
            // a collision falls through to the reset below
            catch (ShardCollision) { }
        }

        // a store without a believed layout is emptied and marked current
        var removed = false;
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (var entry in Directory.EnumerateFileSystemEntries(root))
            {
                removed = true;
                disk.Check(entry);
                var info = new DirectoryInfo(entry);
                // Real directories are removed recursively; links and reparse points are removed
                // alone, so their targets are never traversed.
                if (info.Exists && info.LinkTarget == null
                    && !info.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
                    Directory.Delete(entry, recursive: true);
                else if (info.Exists) Directory.Delete(entry); // a link deletes itself
                else File.Delete(entry);
            }
        }
        // Written last, so an interrupted reset is repeated at the next start.
        WriteMarker(disk, keyRoot, marker, Current);
        return removed;
    }

    private static void WriteMarker(StoreFiles disk, string keyRoot, string marker, string layout)
    {
        disk.CreateDirectory(keyRoot);
        var next = marker + ".next";
        disk.Check(next);
        using (var stream = disk.Open(next, FileMode.Create,
            FileAccess.Write, FileShare.None, 4096, System.IO.FileOptions.None))
        {
            stream.Write(System.Text.Encoding.ASCII.GetBytes(layout));
            stream.Flush(true);
        }
        // Written to a side file and then swapped in, so a crash never leaves a torn marker.
        StoreDurability.Replace(disk, next, marker);
        StoreDurability.TryFlushDirectory(keyRoot);
    }

    /// <summary>
    /// Names must be a sale id of up to 10 digits without a leading zero, then a lowercase 32-hex
    /// Guid. Other names are left in place.
    /// </summary>
    private static readonly Regex Generation = new(
        @"\A[1-9][0-9]{0,9}_([0-9a-f]{32})\z", RegexOptions.CultureInvariant);

    // a shard that already holds a file the rewrite wanted for it: the store
    // belongs to a generation deployed after a predecessor resumed a fully
    // sharded root, and neither root may move under the other
    private sealed class ShardCollision : IOException
    {
        public ShardCollision() : base("shard collision") { }
    }

    // moves one entry, retrying while the move is refused by transient
    // sharing; a move that keeps failing is surfaced
    internal static void MoveWithRetry(string entry, string target, bool directory,
        Action<string, string, bool> move = null)
    {
        move ??= (from, to, folder) =>
        {
            if (folder) Directory.Move(from, to); else File.Move(from, to);
        };
        for (var attempt = 0; ; attempt++)
        {
            try { move(entry, target, directory); break; }
            catch (Exception failure) when (attempt < MoveRetries
                && TransientMoveFailure(failure, OperatingSystem.IsWindows()))
            {
                // Linear backoff: waits of 50, 100, 150, 200 and 250 ms, 750 ms in all, then the
                // sixth failure propagates.
                Thread.Sleep(50 * (attempt + 1));
            }
        }
    }

    // a sharing-refused move; other platforms refuse with other codes
    internal static bool TransientMoveFailure(Exception failure, bool windows) => failure switch
    {
        UnauthorizedAccessException => windows,
        // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
        IOException io => (io.HResult & 0xffff) is 32 or 33,
        _ => false,
    };

    // the shardless-to-sharded rewrite: keys and protected backups move into
    // shards under the same names; a collision with an existing target is
    // refused
    internal static int MigrateFlat(StoreFiles disk, string keyRoot, IReadOnlyList<string> dataRoots)
    {
        var moved = 0;

        void Move(string root, string entry, string name, bool directory)
        {
            var match = Generation.Match(name);
            if (!match.Success) return;
            disk.Check(entry);
            var info = directory ? (FileSystemInfo)new DirectoryInfo(entry) : new FileInfo(entry);
            if (info.LinkTarget != null || info.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint))
                throw new StoreException(StoreRefusal.Unavailable); // links are never followed
            // The shard is "x" plus the first two hex digits of the generation, for example x3f
            // for a generation beginning 3f.
            var target = Path.Combine(root, "x" + match.Groups[1].Value[..2]);
            disk.CreateDirectory(target);
            var targetPath = Path.Combine(target, Path.GetFileName(entry));
            disk.Check(targetPath);
            // An existing target is never overwritten; the collision aborts the migration and
            // EnsureCurrent resets the store.
            if (File.Exists(targetPath) || Directory.Exists(targetPath))
                throw new ShardCollision();
            MoveWithRetry(entry, targetPath, directory, null);
            moved++;
        }

        void MoveTier(string root, string extension, bool directories)
        {
            if (!Directory.Exists(root)) return;
            var entries = directories
                ? Directory.EnumerateDirectories(root)
                : Directory.EnumerateFiles(root, "*" + extension);
            // A snapshot is taken before moving, so moved entries are not enumerated again.
            foreach (var entry in entries.ToArray())
                Move(root, entry,
                    directories ? Path.GetFileName(entry) : Path.GetFileNameWithoutExtension(entry),
                    directories);
        }

        MoveTier(keyRoot, ".key", false);
        foreach (var root in dataRoots) MoveTier(root, "", true);

        // the moves are flushed before the marker flips
        foreach (var root in dataRoots.Prepend(keyRoot))
            if (Directory.Exists(root)) StoreDurability.TryFlushDirectory(root);
        return moved;
    }
}
