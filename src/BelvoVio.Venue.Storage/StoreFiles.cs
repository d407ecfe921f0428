using System.Runtime.InteropServices;

namespace BelvoVio.Venue.Storage;

/// <summary>The file operations every store path goes through: a store never follows a link.</summary>
public class StoreFiles
{
    /// <summary>Refuses a path whose entry is a symbolic link or reparse point; an absent entry passes.</summary>
    public virtual void Check(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (info.LinkTarget != null || (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            throw new IOException("store path link");
    }

    public virtual void CreateDirectory(string path)
    {
        Check(path);
        Directory.CreateDirectory(path);
    }

    public virtual FileStream Open(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options = FileOptions.None)
    {
        Check(path);
        return new FileStream(path, mode, access, share, bufferSize, options);
    }
}

public static class StoreDurability
{
    /// <summary>Atomically renames source over destination (which may be absent).</summary>
    public static void Replace(StoreFiles disk, string source, string destination)
    {
        disk.Check(source);
        disk.Check(destination);
        File.Move(source, destination, overwrite: true);
    }

    public static void FlushFile(FileStream stream) => stream.Flush(flushToDisk: true);

    /// <summary>Makes the directory's entries (creations, renames, deletions) durable; false when that could not be done.</summary>
    public static bool TryFlushDirectory(string? directory)
    {
        if (string.IsNullOrEmpty(directory)) return false;
        // NTFS journals its directory entries with the rename itself.
        if (OperatingSystem.IsWindows()) return true;
        var handle = open(directory, 0);
        if (handle < 0) return false;
        try { return fsync(handle) == 0; }
        finally { close(handle); }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int fsync(int handle);

    [DllImport("libc")]
    private static extern int close(int handle);
}

/// <summary>Generation-sharded placement: "x" and the first two hex digits of the generation.</summary>
internal static class StoreShards
{
    internal static string Of(Guid generation) => "x" + generation.ToString("N")[..2];

    internal static bool IsShard(string name) =>
        name.Length == 3 && name[0] == 'x' && char.IsAsciiHexDigitLower(name[1]) && char.IsAsciiHexDigitLower(name[2]);
}

/// <summary>Bounds concurrent chunk reads; an excluder drains every slot and holds them until it readmits.</summary>
internal sealed class StoreReadFence(int slots)
{
    private readonly SemaphoreSlim free = new(slots, slots);

    internal int Available => free.CurrentCount;

    internal Task EnterAsync(CancellationToken ct) => free.WaitAsync(ct);

    internal void Exit() => free.Release();

    internal async Task ExcludeAsync(CancellationToken ct)
    {
        var taken = 0;
        try
        {
            for (; taken < slots; taken++) await free.WaitAsync(ct);
        }
        catch
        {
            if (taken > 0) free.Release(taken);
            throw;
        }
    }

    internal void Readmit() => free.Release(slots);
}
