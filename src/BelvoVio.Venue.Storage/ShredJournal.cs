/*
 * Keeps an append-only journal of line-delimited JSON records for sale generations that are
 * awaiting destruction, each with its acceptance time, plus their keyslots and a bounded window of
 * retired generations that may not re-enter. The constructor replays the file to rebuild the
 * in-memory sets and cuts off any trailing partial line. AppendShred writes pending entries with
 * an fsync, and MarkReclaimed moves an entry to retired without one. Either call may compact the
 * journal by writing a snapshot to a sibling ".next" file and renaming it over the journal. All
 * mutable state is guarded by one lock, and IsReadable caches a probed instance that Open can
 * reuse while the file's length and write time are unchanged.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoVio.Venue.Storage;

/// <summary>The durable merge ledger (§9.8): retirements, plaintext-matching sale-active
/// keyslots and drive pages the kek-shred has capability-proven destroyed plus pending
/// journals, and their OS ignorance deadline.</summary>
internal sealed class ShredJournal
{
    /// <summary>
    /// Default size of the retired window; Retire evicts the oldest retired generation once the
    /// window holds more than this.
    /// </summary>
    internal const int NeverReadmitBound = 32768;
    /// <summary>
    /// Caps the items in one appended shred record and sets the chunk size for records written by
    /// compaction.
    /// </summary>
    internal const int MaxRecordItems = 4096;
    /// <summary>
    /// Compaction runs only once the file reaches this floor and also exceeds CompactionFactor
    /// times the estimated live size.
    /// </summary>
    internal const long CompactionFloorBytes = 4 * 1024 * 1024;
    internal const int CompactionFactor = 3;
    /// <summary>
    /// Replay throws IOException for any line longer than this, so a file without newlines cannot
    /// grow the line buffer without limit.
    /// </summary>
    internal const int MaxLineBytes = 16 * 1024 * 1024;
    private const int ItemBytes = 48;

    /// <summary>
    /// Process-wide cache of instances built by IsReadable, keyed by full path ignoring case. It
    /// holds the file's length and last-write time at probe time, and the weak reference lets an
    /// unused instance be collected.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ((long Length, DateTime Stamp) Stamp, WeakReference<ShredJournal> Instance)>
        Probed = new(StringComparer.OrdinalIgnoreCase);

    private readonly int bound;
    private readonly string path;
    private readonly StoreFiles disk;
    /// <summary>
    /// Starts at the valid replayed length, grows by each appended record including its newline,
    /// and is reset to the snapshot size after compaction.
    /// </summary>
    private long fileBytes;
    private readonly object gate = new();
    /// <summary>
    /// Maps each pending generation to its acceptance time in Unix milliseconds.
    /// </summary>
    private readonly Dictionary<SaleGeneration, long> pending = new();
    private readonly HashSet<SaleGeneration> pendingKeks = new();
    /// <summary>
    /// Keyslots not yet confirmed through ConfirmShred; compaction keeps these even when no
    /// generation of their sale id is pending.
    /// </summary>
    private readonly HashSet<SaleGeneration> unconfirmedKeks = new();
    /// <summary>
    /// Keeps retirement order for eviction, while the set beside it answers lookups; Retire keeps
    /// the two in step.
    /// </summary>
    private readonly LinkedList<SaleGeneration> retiredOrder = new();
    private readonly HashSet<SaleGeneration> retired = new();

    internal ShredJournal(string path, StoreFiles disk, int neverReadmitBound = NeverReadmitBound)
    {
        if (neverReadmitBound < 1)
            throw new ArgumentOutOfRangeException(nameof(neverReadmitBound));
        this.path = path;
        this.disk = disk;
        bound = neverReadmitBound;
        disk.Check(path);
        // A missing file leaves every set empty and fileBytes at 0; the first append creates the
        // file.
        if (!File.Exists(path))
        {
            return;
        }
        long validLength;
        using (var stream = disk.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536))
            validLength = Replay(stream);
        fileBytes = validLength;
        // Confirmations are never journaled, so every keyslot found on replay counts as
        // unconfirmed again.
        unconfirmedKeks.UnionWith(pendingKeks);
        // Bytes after the last newline, such as a torn append, are cut off so the next append
        // starts on a clean line.
        if (new FileInfo(path).Length != validLength)
        {
            using var cut = disk.Open(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 4096);
            cut.SetLength(validLength);
            cut.Flush(flushToDisk: true);
        }
    }

    /// <summary>
    /// Reads 64 KiB chunks, splits them on LF and applies each complete line. For a 3-byte file
    /// "A\nB", line A ends at offset 1, so validLength becomes 2; "B" has no newline, is never
    /// applied, and 2 is returned.
    /// </summary>
    private long Replay(Stream input)
    {
        using var line = new MemoryStream();
        var buffer = new byte[64 * 1024];
        long processed = 0, validLength = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            int start = 0;
            for (int i = 0; i < read; i++)
            {
                if (buffer[i] != 0x0A)
                    continue;
                line.Write(buffer, start, i - start);
                if (line.Length > MaxLineBytes)
                    throw new IOException("shred journal line limit");
                ApplyLine(line);
                line.SetLength(0);
                start = i + 1;
                validLength = processed + i + 1;
            }
            line.Write(buffer, start, read - start);
            if (line.Length > MaxLineBytes)
                throw new IOException("shred journal line limit");
            processed += read;
        }
        return validLength;
    }

    /// <summary>
    /// Blank lines are skipped, and any parse or apply failure becomes an IOException, the only
    /// exception IsReadable maps to false.
    /// </summary>
    private void ApplyLine(MemoryStream line)
    {
        if (line.Length == 0)
            return;
        try { Apply(Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length)); }
        catch (Exception ex)
        {
            throw new IOException("shred journal unreadable", ex);
        }
    }

    /// <summary>
    /// Replays the whole file and caches the result. The stamp is taken after construction, so it
    /// reflects the length after any truncation.
    /// </summary>
    internal static bool IsReadable(string path, StoreFiles disk)
    {
        try
        {
            var source = new ShredJournal(path, disk);
            if (Stamp(path) is { } cached)
                Probed[Path.GetFullPath(path)] = (cached, new WeakReference<ShredJournal>(source));
            return true;
        }
        catch (IOException) { return false; }
    }

    private static (long Length, DateTime Stamp)? Stamp(string path)
    {
        var info = new FileInfo(path);
        // A missing file gives null, and IsReadable then skips the cache.
        return info.Exists ? (info.Length, info.LastWriteTimeUtc) : null;
    }

    internal static ShredJournal Open(string path, StoreFiles disk)
    {
        // TryRemove hands a cached instance out at most once. It is reused only if it is still
        // alive, uses the same StoreFiles object and the file's length and write time are
        // unchanged; otherwise the file is replayed again.
        if (Probed.TryRemove(Path.GetFullPath(path), out var cached) &&
            cached.Instance.TryGetTarget(out var source) &&
            ReferenceEquals(source.disk, disk) &&
            Stamp(path) is { } current && current == cached.Stamp)
        {
            return source;
        }
        return new ShredJournal(path, disk);
    }

    /// True while the generation is ineligible to re-enter durable membership.
    internal bool Contains(SaleGeneration sale)
    {
        lock (gate)
        {
            // A generation evicted from the retired window is no longer blocked here.
            return pending.ContainsKey(sale) || retired.Contains(sale);
        }
    }

    /// Generations whose local files are not yet destroyed — unreplayed ones included.
    internal IReadOnlyCollection<SaleGeneration> Pending
    {
        get { lock (gate) return pending.Keys.ToArray(); }
    }

    /// sale-active [policy E.1] keyslots the destruction claim must prove gone from every
    /// raw copy — pending purges and quarantined plaintext.
    internal IReadOnlyCollection<SaleGeneration> PendingSaleKeys
    {
        get { lock (gate) return pendingKeks.ToArray(); }
    }

    /// The oldest pending memberless item's merge time; null when nothing is pending.
    internal long? OldestPendingUnixMs
    {
        // Pending values are acceptance times, so Min gives the oldest one.
        get { lock (gate) return pending.Count == 0 ? null : pending.Values.Min(); }
    }

    internal long FileBytes
    {
        get { lock (gate) return fileBytes; }
    }

    /// The only source of new pending entries. An empty batch is a marker record: it
    /// publishes the journal's existence before the keyslots and pages that name it
    /// (§9.8), so an empty shred still brackets the two crash windows.
    internal void AppendShred(IReadOnlyCollection<SaleGeneration> items, IReadOnlyCollection<SaleGeneration> saleKeys, long nowUnixMs)
    {
        // Checked before taking the lock; saleKeys has no count limit.
        if (items.Count > MaxRecordItems)
            throw new ArgumentOutOfRangeException(nameof(items));
        lock (gate)
        {
            string line = JsonSerializer.Serialize(new Record(
                "shred", nowUnixMs, items.Select(Format).ToArray(),
                saleKeys.Select(Format).ToArray(), null, null, null));
            // FlushDirectory is the one caller allowed to create the journal path
            // eagerly; otherwise its durability would hang on some unrelated later
            // flush (the caller may enqueue plaintext after this append returns).
            bool creating = !File.Exists(path);
            // The record is made durable before memory changes, so if the write throws, the
            // in-memory state stays as it was.
            AppendLocked(line, durable: true);
            if (creating)
                StoreDurability.TryFlushDirectory(Path.GetDirectoryName(path));
            foreach (var sale in items)
            {
                // Sets the acceptance time to nowUnixMs, and a generation that was retired leaves
                // the retired window.
                pending[sale] = nowUnixMs;
                if (retired.Remove(sale))
                    retiredOrder.Remove(sale);
            }
            pendingKeks.UnionWith(saleKeys);
            unconfirmedKeks.UnionWith(saleKeys);
            CompactIfDueLocked();
        }
    }

    /// Destruction fully verified: the item leaves cleanup enumeration.
    internal void MarkReclaimed(SaleGeneration sale)
    {
        lock (gate)
        {
            // An unknown or already reclaimed generation writes no record.
            if (!pending.Remove(sale))
                return;
            string line = JsonSerializer.Serialize(new Record(
                "reclaimed", null, new[] { Format(sale) }, null, null, null, null));
            // Not fsynced, so a crash may lose the record; replay then lists the generation as
            // pending again.
            AppendLocked(line, durable: false);
            Retire(sale);
            CompactIfDueLocked();
        }
    }

    private void AppendLocked(string line, bool durable)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        // Opens the file for each append and seeks to its end; OpenOrCreate creates the file on
        // the first append.
        using (var output = disk.Open(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 4096))
        {
            output.Seek(0, SeekOrigin.End);
            output.Write(bytes);
            if (durable)
                output.Flush(flushToDisk: true);
        }
        fileBytes += bytes.Length;
    }

    /// Lower-bound live-set footprint — compaction decisions only.
    private long LiveBytesLocked() =>
        256 + (pending.Count + retired.Count + pendingKeks.Count) * 48L;

    private void CompactIfDueLocked()
    {
        // For example, 1,000 pending, 500 retired and 100 keyslots give an estimate of 256 + 1,600
        // × 48 = 77,056 bytes, so three times that is 231,168 bytes. The 4 MiB floor of 4,194,304
        // bytes still applies, so compaction waits until the file reaches it.
        if (fileBytes >= CompactionFloorBytes && fileBytes > CompactionFactor * LiveBytesLocked())
            CompactLocked();
    }

    /// Keeper publication is durable in the keeper's manifest; the DURABLE shred's
    /// protection demand ends there (§9.8), so its retained keyslots (and the DEKs
    /// inside them) become compactable instead of living on the raw disk forever.
    internal void ConfirmShred(IEnumerable<SaleGeneration> saleKeys)
    {
        lock (gate)
        {
            // Only lifts the hold on these keyslots; they are dropped from pendingKeks at the next
            // compaction if no generation of their sale id is pending.
            unconfirmedKeks.ExceptWith(saleKeys);
        }
    }

    internal void Compact()
    {
        lock (gate)
            CompactLocked();
    }

    private void CompactLocked()
    {
        // Liveness is judged by sale id, not by generation.
        var liveSales = pending.Keys.Select(k => k.SaleId).ToHashSet();
        // Raised duties leave the journal: a live duty keeps its own sale id, so
        // only a keeper's keyslot (re-sealed into the manifest yet never ashed)
        // genuinely leaves.
        pendingKeks.RemoveWhere(k => !liveSales.Contains(k.SaleId) && !unconfirmedKeks.Contains(k));
        // The snapshot goes to a separate file first, so a crash before the rename leaves the old
        // journal intact.
        string next = path + ".next";
        disk.Check(next);
        long written = 0;
        using (var output = disk.Open(next, FileMode.Create, FileAccess.Write, FileShare.None, 65_536))
        {
            void Write(Record record)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record) + "\n");
                output.Write(bytes);
                written += bytes.Length;
            }
            // On replay this first record clears all state, and the records after it rebuild the
            // state from scratch.
            Write(new Record("compacted", null, null, pendingKeks.Select(Format).ToArray(), null, null, bound));
            // Group by acceptance stamp so the snapshot preserves each entry's own
            // ignorance deadline (§9.8): "accepted_at is never changed by retry."
            foreach (var byTime in pending.GroupBy(p => p.Value))
                foreach (var group in byTime.Select(p => p.Key).Chunk(MaxRecordItems))
                    Write(new Record("pending", byTime.Key, group.Select(Format).ToArray(), null, null, null, null));
            // Written oldest first, so Retire rebuilds the same eviction order on replay.
            foreach (var batch in retiredOrder.Chunk(MaxRecordItems))
                Write(new Record("retired", null, batch.Select(Format).ToArray(), null, null, null, null));
            // Durable even when the caller's vault update is fsync-free (§9.8):
            // the rename publishes a complete, durable retirement snapshot.
            output.Flush(flushToDisk: true);
        }
        // Plain rename over the original name (§9.2).
        StoreDurability.Replace(disk, next, path);
        StoreDurability.TryFlushDirectory(Path.GetDirectoryName(path));
        // The snapshot size becomes the new base for the next compaction check.
        fileBytes = written;
    }

    private void Apply(string line)
    {
        var record = JsonSerializer.Deserialize<Record>(line) ?? throw new InvalidDataException();
        switch (record.Op)
        {
            case "shred":
                foreach (var value in record.G ?? Array.Empty<string>())
                {
                    var sale = Parse(value);
                    // A record without "at" gives an acceptance time of 0.
                    pending[sale] = record.At.GetValueOrDefault();
                    if (retired.Remove(sale))
                        retiredOrder.Remove(sale);
                }
                foreach (var value in record.K ?? Array.Empty<string>())
                    pendingKeks.Add(Parse(value));
                break;
            case "reclaimed":
                foreach (var value in record.G ?? Array.Empty<string>())
                {
                    var sale = Parse(value);
                    // Only a pending generation is retired, so duplicate records do nothing.
                    if (pending.Remove(sale))
                        Retire(sale);
                }
                break;
            case "compacted":
                pending.Clear();
                pendingKeks.Clear();
                retired.Clear();
                retiredOrder.Clear();
                foreach (var item in record.Pending ?? Array.Empty<PendingItem>())
                    pending[Parse(item.G)] = item.At;
                foreach (var value in record.K ?? Array.Empty<string>())
                    pendingKeks.Add(Parse(value));
                foreach (var value in record.Retired ?? Array.Empty<string>())
                    Retire(Parse(value));
                break;
            case "pending":
                foreach (var value in record.G ?? Array.Empty<string>())
                    pending[Parse(value)] = record.At.GetValueOrDefault();
                break;
            case "retired":
                foreach (var value in record.G ?? Array.Empty<string>())
                    Retire(Parse(value));
                break;
            default:
                // An unknown op aborts the whole replay through ApplyLine.
                throw new InvalidDataException();
        }
    }

    /// <summary>
    /// Adding the same generation twice does nothing. With a bound of 2, retiring A, B and then C
    /// evicts A, and Contains(A) becomes false.
    /// </summary>
    private void Retire(SaleGeneration sale)
    {
        if (!retired.Add(sale))
            return;
        retiredOrder.AddLast(sale);
        while (retiredOrder.Count > bound)
        {
            retired.Remove(retiredOrder.First!.Value);
            retiredOrder.RemoveFirst();
        }
    }

    private static string Format(SaleGeneration s) =>
        s.SaleId.ToString(CultureInfo.InvariantCulture) + "_" + s.Generation.ToString("N");

    private static SaleGeneration Parse(string value)
    {
        var parts = value.Split('_');
        // Rejects extra underscores, signs or whitespace in the id, any id of 0 or less, and the
        // empty Guid.
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int id) || id <= 0 ||
            !Guid.TryParseExact(parts[1], "N", out var generation) || generation == Guid.Empty)
        {
            throw new InvalidDataException();
        }
        return new SaleGeneration(id, generation);
    }

    /// <summary>
    /// Null fields are left out when written, so each op carries only its own fields.
    /// </summary>
    private sealed record Record(
        [property: JsonPropertyName("op")] string Op,
        [property: JsonPropertyName("at"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? At,
        [property: JsonPropertyName("g"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? G,
        [property: JsonPropertyName("k"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? K,
        [property: JsonPropertyName("pending"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] PendingItem[]? Pending,
        [property: JsonPropertyName("retired"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? Retired,
        [property: JsonPropertyName("bound"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Bound);

    private sealed record PendingItem([property: JsonPropertyName("g")] string G, [property: JsonPropertyName("at")] long At);
}
