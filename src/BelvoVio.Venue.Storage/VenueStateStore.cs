using System.Numerics;
using System.Security.Cryptography;

namespace BelvoVio.Venue.Storage;

/// <summary>Publication state is durable before use: a versioned snapshot plus
/// a framed append-only delta log whose every record is crc-checked and
/// hash-chained from the snapshot, so a crash between versions replays only
/// committed whole records, and a torn tail never poisons older state.</summary>
public sealed partial class StateCorruptException : IOException
{
    public string Reason { get; }
}

internal sealed partial class VenueStateStore(string directory, StoreFiles disk) : IDisposable
{
    internal const int FormatVersion = 1;
    internal const string BaseName = "state.base";
    internal const string LogName = "state.log";
    internal const string BaseTempName = "state.base.next";
    internal const string LogTempName = "state.log.next";
    internal const string LegacyName = "state.json";
    internal const string ImportedName = "state.json.imported";
    internal const string PendingName = "transaction.pending";
    internal const long MinimumCompactBytes = 4 * 1024 * 1024;
    internal const long MaximumLogBytes = 512 * 1024 * 1024;
    internal const int MaximumRecordBytes = 256 * 1024 * 1024;
    internal const long MaximumBaseBytes = 64L * 1024 * 1024 * 1024;
    /// <summary>
    /// Base and log headers: 4 magic bytes, 4 version, 8 generation, then a 32-byte bound hash, 48
    /// in all.
    /// </summary>
    private const int HeaderBytes = 48;
    /// <summary>
    /// Record header: 4 magic, 4 payload length, 4 header CRC, 32 chain hash, 44 in all.
    /// </summary>
    private const int RecordHeaderBytes = 44;
    private const int HashBytes = 32;
    private static ReadOnlySpan<byte> BaseMagic => "TVSB"u8;
    private static ReadOnlySpan<byte> LogMagic => "TVSL"u8;
    private static ReadOnlySpan<byte> RecordMagic => "TVSR"u8;

    private readonly object gate = new();
    private long generation;
    private byte[] baseHash = new byte[HashBytes];
    private long baseBytes;
    private FileStream? log;
    private long logBytes;
    private byte[] chain = new byte[HashBytes];
    private bool logCurrent;

    /// <summary>Overrides the log size at which a commit compacts instead of
    /// appending; null resolves to CompactAt of the base size.</summary>
    internal long? CompactAtLogBytes { get; set; }

    internal long Generation => generation;
    internal AclTable Acls { get; private set; } = new();
    internal Action<string>? CrashPoint { get; set; }
    /// <summary>
    /// Null means the free space is unknown, and the space check in WriteBaseCore is then skipped
    /// rather than failing.
    /// </summary>
    internal Func<long?> FreeSpace { get; set; } = () =>
    {
        try { return new DriveInfo(directory).AvailableFreeSpace; }
        catch { return null; }
    };
    internal Action<string, string>? Event { get; set; }

    /// <summary>Bytes of the last committed snapshot file. Zero before any
    /// commit has happened.</summary>
    internal long BaseBytes => baseBytes;

    internal long LogBytes => logBytes;

    /// <summary>Counts successful Commit calls (base snapshot or log append),
    /// excluding legacy import reserialization and pure reads — the
    /// observable a read-only filter or query path must leave unchanged.</summary>
    internal int Commits { get; private set; }

    /// <summary>Whether a committed base snapshot exists yet.</summary>
    internal bool HasBase => baseBytes > 0;

    internal StateModel Load()
    {
        // Leftover temp files are uncommitted writes from an interrupted base or log replacement;
        // only the renamed files are state.
        foreach (var temp in new[] { BaseTempName, LogTempName })
        {
            var path = PathOf(temp);
            if (File.Exists(path)) File.Delete(path);
        }
        var basePath = PathOf(BaseName);
        var logPath = PathOf(LogName);
        if (!File.Exists(basePath))
        {
            // A log without its base is not a recoverable state: committed
            // atomically the log exists only after its base does.
            if (File.Exists(logPath)) throw Corrupt("log-without-base");
            // No base and no log means a fresh store, reported as null rather than an empty model.
            return null;
        }
        var model = new StateModel();
        try { ReadBase(basePath, model); }
        catch (Exception error) when (error is InvalidDataException or EndOfStreamException
            or ArgumentException or FormatException or OverflowException)
        {
            throw Corrupt("base-undecodable", error);
        }
        // The log is optional: a base alone is a complete state at its generation.
        if (File.Exists(logPath)) ReadLog(logPath, model);
        Acls = model.AclTable();
        return model;
    }

    /// <summary>The legacy bridge goes only once the durable base exists: a
    /// crash keeps the legacy store (and its hash anchor) for a clean retry.</summary>
    internal void Reset(bool keepLegacy)
    {
        log?.Dispose();
        log = null;
        foreach (var name in keepLegacy
            ? new[] { BaseName, LogName, BaseTempName, LogTempName, PendingName, ImportedName }
            : new[] { BaseName, LogName, BaseTempName, LogTempName, PendingName, LegacyName, ImportedName })
        {
            var path = PathOf(name);
            if (File.Exists(path)) File.Delete(path);
        }
        StoreDurability.TryFlushDirectory(directory);
        generation = 0; baseHash = new byte[HashBytes]; baseBytes = 0; logBytes = 0;
        chain = new byte[HashBytes]; logCurrent = false; Acls = new AclTable();
    }

    private string PathOf(string name)
    {
        var value = Path.Combine(directory, name);
        disk.Check(value);
        return value;
    }

    private static void ReadHeader(Stream input, ReadOnlySpan<byte> magic, out long fileGeneration, out byte[] bound)
    {
        Span<byte> header = stackalloc byte[HeaderBytes];
        try { input.ReadExactly(header); }
        catch (EndOfStreamException error) { throw Corrupt("header", error); }
        if (!header[..4].SequenceEqual(magic)) throw Corrupt("magic");
        // An unknown version is reported with its own reason code, separate from store:corrupt, so
        // a newer format is not treated as damage.
        if (BitConverter.ToInt32(header[4..8]) != FormatVersion)
            throw new StateCorruptException("store:version", null);
        fileGeneration = BitConverter.ToInt64(header[8..16]);
        // Generation starts at 1 because WriteBaseCore increments from 0; 0 or a negative value
        // cannot come from a committed file.
        if (fileGeneration < 1) throw Corrupt("generation");
        bound = header[16..].ToArray();
    }

    /// <summary>Snapshot: a whole-file SHA-256 (over everything but the
    /// trailing hash itself), so a torn or damaged base fails before a
    /// single byte of it decodes. Deliberately strict where the delta log
    /// is forgiving — the base is committed by an atomic rename and a
    /// generation-bound log, never a frame a replay could legitimately
    /// resynchronize past (ScanLog).</summary>
    private void ReadBase(string path, StateModel model)
    {
        using var file = disk.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 20);
        var size = file.Length;
        // The smallest legal base is a header, a hash and at least one body byte; anything outside
        // the bounds is rejected before hashing.
        if (size < HeaderBytes + HashBytes + 1 || size > MaximumBaseBytes) throw Corrupt("base-length");
        ReadHeader(file, BaseMagic, out var fileGeneration, out _);
        // Verify before exposing a byte: the stream the codec parses reports
        // only the body (no header, no trailing hash), so a malformed count
        // or length can never walk into the hash bytes as silent state.
        file.Position = 0;
        using (var preHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var buffer = new byte[1 << 20];
            // Everything except the trailing 32 bytes is hashed, header included, so a changed
            // generation or import hash also fails the check.
            var remaining = size - HashBytes;
            while (remaining > 0)
            {
                var count = file.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                if (count <= 0) throw Corrupt("base-short");
                preHash.AppendData(buffer, 0, count);
                remaining -= count;
            }
            var stored = new byte[HashBytes];
            file.ReadExactly(stored);
            baseHash = preHash.GetHashAndReset();
            if (!CryptographicOperations.FixedTimeEquals(baseHash, stored)) throw Corrupt("base-hash");
        }
        file.Position = 0;
        var body = new BoundedStream(file, size - HashBytes);
        try
        {
            ReadHeader(body, BaseMagic, out generation, out var bound);
            // An all-zero bound field means no import hash was recorded, so it becomes null
            // instead of a zero-filled array.
            model.ImportHash = bound.AsSpan().ContainsAnyExcept((byte)0) ? bound : null;
            using (var input = new BinaryReader(body, System.Text.Encoding.UTF8, leaveOpen: true))
                StateCodec.Apply(input, model, untilEnd: true);
            // The codec must consume the body exactly; stopping early means bytes it did not
            // understand, which is corruption.
            if (body.Position != size - HashBytes) throw Corrupt("base-trailing-bytes");
            baseBytes = size;
            // The log chain starts from the base hash, binding every log record to this exact
            // snapshot.
            chain = baseHash;
            logBytes = 0;
            logCurrent = false;
        }
        finally { body.Dispose(); }
    }

    private void ReadLog(string path, StateModel model)
    {
        var stream = disk.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, bufferSize: 4096);
        try
        {
            // A false scan leaves the log unadopted, so the next append goes through EnsureLog and
            // starts a fresh log for this base.
            if (!ScanLog(stream, model)) { stream.Dispose(); return; }
            log = stream;
            logCurrent = true;
        }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>An internal plausibility test: a header that names a limit
    /// beyond its own file, or fails its CRC, is a cut rather than a fact —
    /// a magic match alone is not, because enough stray bytes (a partially
    /// flushed neighbouring write, or just unwritten tail bytes) can match
    /// one by chance.</summary>
    internal static uint HeaderCheck(
        ReadOnlySpan<byte> magic, int size, ReadOnlySpan<byte> hash)
    {
        // Seeds with all ones and inverts at the end; magic, size and the 32-byte hash are fed as
        // four 8-byte words.
        var crc = BitOperations.Crc32C(uint.MaxValue,
            BitConverter.ToUInt32(magic));
        crc = BitOperations.Crc32C(crc, (uint)size);
        for (var i = 0; i < hash.Length; i += 8)
            crc = BitOperations.Crc32C(crc,
                BitConverter.ToUInt64(hash.Slice(i, 8)));
        return ~crc;
    }

    private static bool ZeroTail(FileStream stream, long offset, long length)
    {
        stream.Position = offset;
        var buffer = new byte[64 * 1024];
        // Length is an absolute file size, so the count of bytes checked is length minus offset,
        // not length.
        var remaining = length - offset;
        while (remaining > 0)
        {
            var count = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            if (count <= 0) return false;
            if (buffer.AsSpan(0, count).ContainsAnyExcept((byte)0)) return false;
            remaining -= count;
        }
        return true;
    }

    private void Torn(FileStream stream, long offset, long length, string why)
    {
        // Nothing follows the last good record, so there is nothing to truncate and no event
        // fires.
        if (offset == length) return;
        // Truncation is flushed before the event so that later appends never sit behind discarded
        // bytes.
        stream.SetLength(offset);
        StoreDurability.FlushFile(stream);
        Event?.Invoke("store:tail-cut", $"{why} at {offset} ({length - offset} bytes)");
    }

    /// <summary>
    /// Each link hashes the previous link then the payload, so changing or reordering any earlier
    /// record breaks every later hash.
    /// </summary>
    private static byte[] Chain(byte[] previous, ReadOnlySpan<byte> payload)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        sha.AppendData(previous);
        sha.AppendData(payload);
        return sha.GetHashAndReset();
    }

    internal void Commit(Action<StateWriter> delta, Action<StateWriter> full, Action? afterFlushed)
    {
        lock (gate)
        {
            // Decide the representation by base state, never by file
            // existence: the first write is a full base.
            if (!HasBase)
            {
                WriteBaseCore(full, importHash: null, afterFlushed: afterFlushed);
                Commits++;
                return;
            }
            // Encode every value up front: nothing is promoted to the shared
            // entry table or published before the new record is durable.
            var writer = new StateWriter(Acls);
            delta(writer);
            var payload = writer.Finish();
            // The test below uses the full on-disk record size, not the payload alone.
            var record = RecordHeaderBytes + payload.Length;
            var limit = CompactAtLogBytes ?? CompactAt(baseBytes);
            // Over 64 MiB of payload, or an append past the limit, writes a full base instead,
            // keeping each log record and the log bounded.
            if (payload.Length > 64 * 1024 * 1024 || logBytes + record > limit)
            {
                // Unbounded: compact whenever the append cannot be bounded.
                WriteBaseCore(full, importHash: null, afterFlushed: afterFlushed);
            }
            else
            {
                Append(payload, writer, afterFlushed);
            }
            Commits++;
        }
    }

    private void Append(byte[] payload, StateWriter writer, Action? afterFlushed)
    {
        EnsureLog();
        var stream = log!;
        // The write goes at the tracked committed end, not the stream position, so bytes left by a
        // failed append are overwritten.
        var offset = logBytes;
        var newChain = Chain(chain, payload);
        try
        {
            PathOf(LogName);
            var record = new byte[RecordHeaderBytes + payload.Length];
            RecordMagic.CopyTo(record);
            BitConverter.TryWriteBytes(record.AsSpan(4, 4), payload.Length);
            BitConverter.TryWriteBytes(record.AsSpan(8, 4),
                HeaderCheck(RecordMagic, payload.Length, newChain));
            newChain.CopyTo(record.AsSpan(12));
            payload.CopyTo(record.AsSpan(RecordHeaderBytes));
            stream.Position = offset;
            stream.Write(record);
            StoreDurability.FlushFile(stream);
            CrashPoint?.Invoke("record-flushed");
            // Runs only after the record is durable and before in-memory state advances; a throw
            // here also rolls the record back.
            afterFlushed?.Invoke();
        }
        catch
        {
            // Restore the last COMMITTED file view before this failure can
            // become anything but either committed-without-this or committed
            // with this: a flushed full-size record of which head/chain do
            // not cover its full end is exactly the "first record only"
            // double-publish window, and no later failure may leave that as
            // the remaining file. A restore that then also fails is a real
            // double failure — surfaced for recovery, never greeted with a
            // confident committed/not answer to the caller.
            try
            {
                stream.SetLength(offset);
                StoreDurability.FlushFile(stream);
                stream.Position = offset;
            }
            catch
            {
                MarkRecovery();
            }
            throw;
        }
        // In-memory length, chain and writer tables change only after the flush and callback
        // succeed, so a failure leaves them at the last commit.
        logBytes = offset + RecordHeaderBytes + payload.Length;
        chain = newChain;
        writer.Adopt();
    }

    internal void MarkRecovery()
    {
        try
        {
            using var marker = disk.Open(PathOf(PendingName), FileMode.Create, FileAccess.Write, FileShare.None, 4096);
            StoreDurability.FlushFile(marker);
        }
        catch
        {
            // Best effort: the incarnation itself (new generation / unproven
            // chain) is what forces the next start to rebuild. Losing the
            // marker narrows an accurate diagnosis; it never changes recovery.
        }
    }

    internal void WriteBase(Action<StateWriter> full, byte[]? importHash, Action? afterFlushed = null)
    {
        lock (gate) WriteBaseCore(full, importHash, afterFlushed);
    }

    private void WriteBaseCore(Action<StateWriter> full, byte[]? importHash, Action? afterFlushed)
    {
        // The compaction copy needs a second base-sized working set beside
        // the live one: refuse before replacing the only copy if the volume
        // cannot hold it.
        if (FreeSpace() is { } free && free < baseBytes + baseBytes / 2 + MinimumCompactBytes)
            throw new StoreSpaceException(
                $"metadata volume has {free >> 20} MiB free; compaction needs {(baseBytes + baseBytes / 2) >> 20} MiB");
        var tempPath = PathOf(BaseTempName);
        var basePath = PathOf(BaseName);
        // Checked, so a generation overflow throws before any file is written instead of wrapping
        // to a value below 1.
        var generation = checked(this.generation + 1);
        var writerAcls = new AclTable();
        byte[] hash;
        long size;
        try
        {
            using (var file = disk.Open(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 1 << 20))
            {
                using (var hashing = new HashingStream(file))
                {
                    Span<byte> header = stackalloc byte[HeaderBytes];
                    BaseMagic.CopyTo(header);
                    BitConverter.TryWriteBytes(header[4..8], FormatVersion);
                    BitConverter.TryWriteBytes(header[8..16], generation);
                    (importHash ?? new byte[HashBytes]).CopyTo(header[16..]);
                    hashing.Write(header);
                    var buffered = new BufferedStream(hashing, 1 << 20);
                    var writer = new StateWriter(writerAcls, buffered);
                    full(writer);
                    writer.Finish();
                    writer.Adopt();
                    buffered.Flush();
                    // The digest covers the header and body that passed through the hashing
                    // stream; the hash itself is then written after it unhashed, matching
                    // ReadBase.
                    hash = hashing.Hash();
                }
                file.Write(hash);
                StoreDurability.FlushFile(file);
                size = file.Length;
            }
            CrashPoint?.Invoke("base-flushed");
            afterFlushed?.Invoke();
            // The temp file is fully flushed before the rename, so the base path only ever names a
            // complete, hashed snapshot.
            StoreDurability.Replace(disk, tempPath, basePath);
        }
        catch
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
        // The atomic rename is committed; publish the new incarnation. The
        // directory sync is best effort — a refusal cannot be allowed to
        // claim the base write failed.
        StoreDurability.TryFlushDirectory(directory);
        this.generation = generation;
        baseHash = hash;
        baseBytes = size;
        chain = hash;
        // The writer's fresh ACL table replaces the old one only after the rename, as the new base
        // defines the id space.
        Acls = writerAcls;
        logCurrent = false;
        logBytes = 0;
        Event?.Invoke("store:compaction", $"generation {this.generation}, base {size >> 20} MiB");
        // The new incarnation is already committed; a log failure here must
        // not be reported as a failed write (the commit DID happen).
        try { CrashPoint?.Invoke("base-replaced"); EnsureLog(); }
        catch { /* recreated on the next write */ }
    }

    private void EnsureLog()
    {
        if (logCurrent) return;
        log?.Dispose();
        log = null;
        var tempPath = PathOf(LogTempName);
        var path = PathOf(LogName);
        using (var file = disk.Open(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096))
        {
            Span<byte> header = stackalloc byte[HeaderBytes];
            LogMagic.CopyTo(header);
            BitConverter.TryWriteBytes(header[4..8], FormatVersion);
            BitConverter.TryWriteBytes(header[8..16], this.generation);
            // The log header carries the generation and the base hash, so a log cannot be replayed
            // over a different base.
            baseHash.CopyTo(header[16..]);
            file.Write(header);
            StoreDurability.FlushFile(file);
        }
        // The new log replaces the old one only through a rename, so a crash leaves either the old
        // log or a complete empty header.
        StoreDurability.Replace(disk, tempPath, path);
        StoreDurability.TryFlushDirectory(directory);
        log = disk.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None, bufferSize: 4096);
        // An empty log holds only its header, so the first record goes at offset 48.
        logBytes = HeaderBytes;
        chain = baseHash;
        logCurrent = true;
        CrashPoint?.Invoke("log-reset");
    }

    internal void ImageTo(string target)
    {
        Directory.CreateDirectory(target);
        foreach (var name in new[] { BaseName, BaseTempName, LogTempName, LegacyName, ImportedName, PendingName })
        {
            var value = Path.Combine(directory, name);
            if (File.Exists(value)) File.Copy(value, Path.Combine(target, name), overwrite: true);
        }
        if (log is not null)
        {
            // The open log is copied through its own handle since it is opened with
            // FileShare.None; its position is restored afterwards.
            var position = log.Position;
            log.Position = 0;
            using (var output = File.Create(Path.Combine(target, LogName))) log.CopyTo(output);
            log.Position = position;
        }
        else if (File.Exists(Path.Combine(directory, LogName)))
            File.Copy(Path.Combine(directory, LogName), Path.Combine(target, LogName), overwrite: true);
    }

    /// <summary>The log size at which a commit compacts: the base size,
    /// clamped into [MinimumCompactBytes, MaximumLogBytes].</summary>
    internal static long CompactAt(long baseBytes) =>
        Math.Clamp(baseBytes, MinimumCompactBytes, MaximumLogBytes);

    public void Dispose()
    {
        log?.Dispose();
        log = null;
    }

    internal static StateCorruptException Corrupt(string what, Exception? inner = null) =>
        new("store:corrupt:" + what, inner);

    /// <summary>Hashes exactly the bytes it forwards — one pass, no second
    /// read of the published file (the durability record that claims a hash
    /// is built from this write-time digest).</summary>
    private sealed class HashingStream(Stream inner) : Stream
    {
        private readonly Stream inner = inner;
        private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public byte[] Hash() => hash.GetCurrentHash();

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            hash.AppendData(buffer);
            inner.Write(buffer);
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing) hash.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Hands the codec exactly the declared body — never the hash
    /// bytes.</summary>
    private sealed class BoundedStream(Stream inner, long limit) : Stream
    {
        private readonly Stream inner = inner;
        private readonly long limit = limit;
        private readonly byte[] chunk = new byte[1 << 20];
        private int chunkStart, chunkEnd;
        private long filled, position;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => limit;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override int Read(Span<byte> buffer)
        {
            if (chunkStart == chunkEnd)
            {
                if (filled >= limit) return 0;
                var count = inner.Read(chunk, 0, (int)Math.Min(chunk.Length, limit - filled));
                if (count <= 0) return 0;
                filled += count;
                chunkStart = 0;
                chunkEnd = count;
            }
            var taken = Math.Min(buffer.Length, chunkEnd - chunkStart);
            chunk.AsSpan(chunkStart, taken).CopyTo(buffer);
            chunkStart += taken;
            position += taken;
            return taken;
        }
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

public sealed class StoreSpaceException(string detail) : IOException("store:metadata-space: " + detail);
