using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Storage;

/// <summary>The encrypted generation-scoped store of the secure storage contract.</summary>
public sealed partial class EncryptedSaleStore(string root, ISaleKeyVault? keys = null, IStoreBudget? budget = null, StoreFiles? files = null, string? journalPath = null)
{
    /// <summary>The file operations every store path goes through.</summary>
    readonly StoreFiles disk = files ?? new StoreFiles();

    /// <summary>The absolute store root.</summary>
    readonly string _root = Path.GetFullPath(root);

    /// <summary>The durable journal of requested shreds.</summary>
    readonly ShredJournal _journal = ShredJournal.Open(journalPath ?? Path.Combine(Path.GetFullPath(root), "shred.journal"), files ?? new StoreFiles());

    /// <summary>Whether the key vault has been told to refuse creating keys for shredded generations.</summary>
    bool _vaultBound;

    /// <summary>Serialises placements, shreds, reclaims, and recovery.</summary>
    readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>The cancellation source that retires each generation's in-flight work.</summary>
    readonly ConcurrentDictionary<SaleGeneration, CancellationTokenSource> _lifetimes = new();

    /// <summary>Runs once a shred's journal entry is durable, before any key is destroyed.</summary>
    internal Action? AfterShredJournalDurable { get; set; }

    /// <summary>Runs just before a written representation is moved into place.</summary>
    internal Func<Task>? BeforeCommitMove { get; set; }

    /// <summary>The clock that timestamps shred journal entries.</summary>
    internal TimeProvider Clock { get; set; } = TimeProvider.System;

    /// <summary>Gets the cancellation source that retires one generation's in-flight work.</summary>
    CancellationTokenSource Lifetime(SaleGeneration sale) => _lifetimes.GetOrAdd(sale, _ => new CancellationTokenSource());

    /// <summary>The number of generations currently holding a lifetime.</summary>
    internal int LifetimeCount => _lifetimes.Count;

    /// <summary>The object-wrapping magic.</summary>
    static readonly byte[] Magic = "TVS1"u8.ToArray();

    /// <summary>The exact plaintext byte length of one encrypted chunk.</summary>
    public const int ChunkBytes = 1 << 20;

    /// <summary>The largest admissible stored representation length.</summary>
    public const long MaximumLength = 512L << 20;

    /// <summary>The constant object-wrapping header length: magic plus one authenticated empty record.</summary>
    const int HeaderBytes = 32;

    /// <summary>The canonical generation-reference version shape.</summary>
    [GeneratedRegex(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();

    /// <summary>The canonical, exactly-two-token MIME shape.</summary>
    [GeneratedRegex(@"\A[a-z0-9!#$&^_.+-]+/[a-z0-9!#$&^_.+-]+\z", RegexOptions.CultureInvariant)]
    private static partial Regex MimePattern();

    /// <summary>Ensures a generation names a concrete positive sale file folder.</summary>
    static void CheckSale(SaleGeneration sale)
    {
        if (sale == null || sale.SaleId <= 0 || sale.Generation == Guid.Empty) throw new StoreException(StoreRefusal.InvalidReference);
    }

    /// <summary>Ensures a reference satisfies the documented invariants.</summary>
    static void Check(StoredRepresentation value)
    {
        if (value == null) throw new StoreException(StoreRefusal.InvalidReference);
        CheckSale(value.Sale);
        // A MIME type ending in "+xml" is refused, as are uppercase or parameterised types. The
        // Version must be exactly 64 lowercase hex characters, which is the SHA-256 checked on
        // write.
        if (value.RepresentationId == Guid.Empty || value.Version == null || !VersionPattern().IsMatch(value.Version)
            || value.Length < 0 || value.Length > MaximumLength || value.Mime == null || value.Mime.Length > 256 || !MimePattern().IsMatch(value.Mime)
            || value.Mime.EndsWith("+xml", StringComparison.Ordinal))
            throw new StoreException(StoreRefusal.InvalidReference);
    }

    /// <summary>Calculates the exact opaque object length produced for a representation.</summary>
    public static long EncryptedLength(StoredRepresentation value)
    {
        Check(value);
        // Each chunk record adds 28 bytes: a 12-byte nonce and a 16-byte tag ahead of its
        // ciphertext. The chunk count rounds up, so a zero-length value has no chunks and is only
        // the 32-byte header. A 1,048,577-byte value is two chunks: 32 + 1,048,577 + 56 =
        // 1,048,665.
        return HeaderBytes + value.Length + 28L * ((value.Length + ChunkBytes - 1) / ChunkBytes);
    }

    /// <summary>The service-owned address component of one immutable sale generation.</summary>
    static string FolderName(SaleGeneration sale) =>
        sale.SaleId.ToString(CultureInfo.InvariantCulture) + "_" + sale.Generation.ToString("N");

    /// <summary>Gets one generation's file folder.</summary>
    /// <remarks>The inputs are canonical, so shard placement always agrees with the lookup.</remarks>
    string SalePath(SaleGeneration sale) => Path.Combine(_root, StoreShards.Of(sale.Generation), FolderName(sale));

    /// <summary>Gets one generation's pre-sharding folder, read only until a reclaim or shred of
    /// it finds nothing to delete.</summary>
    string FlatPath(SaleGeneration sale) => Path.Combine(_root, FolderName(sale));

    /// <summary>Gets the filesystem path of one immutable encrypted representation.</summary>
    string ObjectPath(StoredRepresentation value) =>
        Path.Combine(SalePath(value.Sale), value.RepresentationId.ToString("N") + "_" + value.Version + ".bin");

    /// <summary>Gets one generation's local retirement marker, whose presence retires the generation.</summary>
    string Tombstone(SaleGeneration sale) => Path.Combine(SalePath(sale), "retired");

    /// <summary>Refuses a root or ancestor that is a symbolic link or reparse point.</summary>
    void NoLinks(string path)
    {
        disk.Check(path);
        for (string? current = path; current != null; current = Path.GetDirectoryName(current))
        {
            // Every ancestor up to the root of the volume is checked, including paths that do not
            // exist yet.
            FileSystemInfo item = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
            if (item.LinkTarget != null || (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint))) throw new StoreException(StoreRefusal.Unavailable);
        }
    }

    /// <summary>Refuses a generation retired by cancellation, shredding, or its immediate local tombstone.</summary>
    void Current(SaleGeneration sale)
    {
        NoLinks(SalePath(sale));
        // The tombstone, the journal and a cancelled lifetime each retire the generation on their
        // own, and any one of them is enough to refuse it.
        if (Lifetime(sale).IsCancellationRequested || _journal.Contains(sale) || File.Exists(Tombstone(sale))) throw new StoreException(StoreRefusal.Retired);
    }

    /// <summary>Binds every encrypted record to its complete generation and representation identity.</summary>
    static byte[] Aad(StoredRepresentation v, string part) =>
        Encoding.UTF8.GetBytes(string.Join((char)124, "TVS1", v.Sale.SaleId.ToString(CultureInfo.InvariantCulture), v.Sale.Generation.ToString("N"), v.RepresentationId.ToString("N"), v.Version, v.Length.ToString(CultureInfo.InvariantCulture), v.Mime, part));

    /// <summary>Reads one generation's key, binding the vault to the shred journal before the first creation.</summary>
    async ValueTask<byte[]> Key(SaleGeneration sale, bool create, CancellationToken ct)
    {
        if (keys == null) throw new StoreException(StoreRefusal.Unavailable);
        // The vault is bound before the first key creation, so a key for a shredded generation
        // cannot be re-created by a later write.
        if (create && !_vaultBound && keys is ISaleKeyShredder shredder)
        {
            shredder.RefuseCreating(_journal.Contains);
            _vaultBound = true;
        }
        byte[]? value = await keys.GetAsync(sale, create, ct);
        // A key of any other length is zeroed and refused. An AES-GCM key here must be exactly 32
        // bytes, which happens to equal HeaderBytes.
        if (value != null && value.Length == HeaderBytes) return value;
        if (value != null) CryptographicOperations.ZeroMemory(value);
        throw new StoreException(StoreRefusal.Unavailable);
    }

    /// <summary>Encrypts one full authenticated record with an independently random nonce.</summary>
    static byte[] Encrypt(byte[] key, ReadOnlySpan<byte> plain, byte[] aad)
    {
        byte[] record = new byte[28 + plain.Length];
        // Each record gets a fresh random 12-byte nonce. The layout is nonce at bytes 0–11, tag at
        // bytes 12–27, ciphertext from byte 28.
        RandomNumberGenerator.Fill(record.AsSpan(0, 12));
        using AesGcm aes = new(key, 16);
        aes.Encrypt(record.AsSpan(0, 12), plain, record.AsSpan(28), record.AsSpan(12, 16), aad);
        return record;
    }

    /// <summary>Authenticates and decrypts one full record, zeroing the plaintext buffer on tamper.</summary>
    static byte[] Decrypt(byte[] key, ReadOnlySpan<byte> record, byte[] aad)
    {
        byte[] plain = new byte[record.Length - 28];
        try
        {
            using AesGcm aes = new(key, 16);
            aes.Decrypt(record[..12], record[28..], record.Slice(12, 16), plain, aad);
            return plain;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(plain);
            throw new StoreException(StoreRefusal.Integrity);
        }
    }

    /// <summary>Lifts every non-refusal failure into the contract's closed refusal surface.</summary>
    static StoreException Closed(Exception error) => error as StoreException ?? new(StoreRefusal.Unavailable);

    /// <summary>Encrypts and atomically places one exact representation inside a durable reservation.</summary>
    public async Task PutAsync(StoredRepresentation value, Stream source, CancellationToken ct = default)
    {
        Check(value);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, Lifetime(value.Sale).Token);
        CancellationToken work = linked.Token;
        await _gate.WaitAsync(ct);
        string? temporary = null;
        byte[]? key = null;
        IStoreReservation? reservation = null;
        bool committed = false;
        bool gateHeld = true;
        byte[] plain = new byte[ChunkBytes];
        try
        {
            Current(value.Sale);
            reservation = budget == null ? null : await budget.ReserveAsync(value.Sale, EncryptedLength(value), work);
            if (reservation == null) throw new StoreException(StoreRefusal.Budget);
            Current(value.Sale);
            key = await Key(value.Sale, true, work);
            Current(value.Sale);
            disk.CreateDirectory(Path.GetDirectoryName(SalePath(value.Sale))!);
            disk.CreateDirectory(SalePath(value.Sale));
            Current(value.Sale);
            string target = ObjectPath(value);
            NoLinks(target);
            // Objects are immutable. An existing target is never overwritten.
            if (File.Exists(target)) throw new StoreException(StoreRefusal.AlreadyExists);
            temporary = Path.Combine(SalePath(value.Sale), Guid.NewGuid().ToString("N") + ".part");
            await using (FileStream output = disk.Open(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.Delete,
                bufferSize: 64 * 1024, FileOptions.Asynchronous))
            {
                using CancellationTokenRegistration retireOutput = work.Register(() =>
                {
                    // Disposing the stream on retirement ends any write that is blocked, so a
                    // shred does not wait for a slow source.
                    try { output.Dispose(); }
                    // Retirement will raise the actionable persistence or cancellation error; the registration must not race-fault.
                    catch { }
                });
                // The header is an authenticated empty record. A reader proves key and identity
                // binding from it alone, even when the value has no chunks.
                byte[] wrapped = Encrypt(key, [], Aad(value, "header"));
                // The gate is released only for the long stream-and-encrypt phase, so other
                // placements and shreds are not held up by a slow source. Current is checked again
                // around every chunk and before the move to catch a shred that happens in between.
                _gate.Release(); gateHeld = false;
                await output.WriteAsync(Magic, work);
                await output.WriteAsync(wrapped, work);
                using IncrementalHash digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long position = 0;
                while (position < value.Length)
                {
                    int count = (int)Math.Min(ChunkBytes, value.Length - position);
                    Current(value.Sale);
                    await source.ReadExactlyAsync(plain.AsMemory(0, count), work);
                    Current(value.Sale);
                    digest.AppendData(plain, 0, count);
                    // The chunk index goes into the AAD, so chunks cannot be reordered or swapped
                    // between objects without the decryption failing.
                    byte[] sealed_ = Encrypt(key, plain.AsSpan(0, count), Aad(value, (position / ChunkBytes).ToString(CultureInfo.InvariantCulture)));
                    await output.WriteAsync(sealed_, work);
                    CryptographicOperations.ZeroMemory(plain);
                    position += count;
                }
                // A source that is longer than the declared length, or whose SHA-256 does not
                // equal the hex Version, is refused. This happens before the move, so no object
                // with the wrong content is ever committed.
                if (await source.ReadAsync(plain.AsMemory(0, 1), work) != 0 || !CryptographicOperations.FixedTimeEquals(digest.GetHashAndReset(), Convert.FromHexString(value.Version))) throw new StoreException(StoreRefusal.Integrity);
                // The data is flushed to the OS first and then forced to the device, so a crash
                // after the move cannot leave a renamed but empty or truncated object.
                await output.FlushAsync(work); output.Flush(true);
            }
            // The gate is retaken before the move so the commit cannot interleave with a shred
            // slice or a reclaim of this generation. Only the caller's token may abort this wait;
            // a retired lifetime is caught by Current below.
            await _gate.WaitAsync(ct); gateHeld = true;
            ct.ThrowIfCancellationRequested();
            Current(value.Sale);
            await (BeforeCommitMove?.Invoke() ?? Task.CompletedTask);
            // Overwrite is false, so a racing placement of the same target fails here rather than
            // replacing an object that is already committed.
            File.Move(temporary, target, false);
            temporary = null; committed = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (EndOfStreamException) { throw new StoreException(StoreRefusal.Integrity); }
        catch (Exception error) { throw Closed(error); }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (key != null) CryptographicOperations.ZeroMemory(key);
            // The reservation must complete and the gate be released exactly once, so the gate is
            // reacquired even when the failure happened while it was released.
            if (!gateHeld) { await _gate.WaitAsync(); gateHeld = true; }
            try { if (temporary != null) { File.Delete(temporary); temporary = null; } }
            catch (DirectoryNotFoundException) { temporary = null; }
            catch { }
            // A temporary file that could not be deleted still occupies disk, so it is charged the
            // full encrypted length, the same as a committed object. Otherwise the reservation
            // completes at 0.
            try { if (reservation != null) await reservation.CompleteAsync(committed || temporary != null ? EncryptedLength(value) : 0); }
            catch { throw new StoreException(StoreRefusal.Unavailable); }
            finally { _gate.Release(); }
        }
    }

    /// <summary>The number of chunk reads one store serves at once.</summary>
    internal const int ConcurrentChunkReads = 8;

    /// <summary>Bounds concurrent chunk reads and lets a shred, reclaim, or recovery exclude them.</summary>
    readonly StoreReadFence _reads = new(ConcurrentChunkReads);

    /// <summary>The chunk read slots currently free.</summary>
    internal int IdleChunkReadSlots => _reads.Available;

    /// <summary>Decrypts the exact requested range one decrypted chunk at a time.</summary>
    public async IAsyncEnumerable<byte[]> ReadAsync(StoredRepresentation value, long start, long count, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        Check(value);
        if (start < 0 || count < 0 || start > value.Length || count > value.Length - start) throw new StoreException(StoreRefusal.InvalidReference);
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, Lifetime(value.Sale).Token);
        long cursor = start;
        do
        {
            byte[]? plain = null;
            // Only the file work competes for the slots: a yield below may suspend however the consumer decides.
            await _reads.EnterAsync(ct);
            try { plain = await ReadPiece(value, cursor, count - (cursor - start), linked.Token); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception error) { throw Closed(error); }
            finally { _reads.Exit(); }
            // An empty piece marks an empty range, which finishes without a yielded value.
            if (plain.Length == 0) break;
            cursor += plain.Length;
            yield return plain;
        }
        while (cursor < start + count);
    }

    /// <summary>Validates the bound path, authenticates the header, and decrypts the chunk that
    /// carries <paramref name="cursor"/> (the request starts no later than the file's end, so the
    /// chunk index is strictly inside the file).</summary>
    async Task<byte[]> ReadPiece(StoredRepresentation value, long cursor, long remaining, CancellationToken ct)
    {
        Current(value.Sale);
        string path = ObjectPath(value);
        NoLinks(path);
        if (!File.Exists(path)) throw new StoreException(StoreRefusal.Missing);
        byte[] key = await Key(value.Sale, false, ct);
        try
        {
            await using FileStream input = disk.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024, FileOptions.Asynchronous);
            // A file whose length differs from the computed length is refused before anything is
            // decrypted, which also guarantees that the chunk seek below stays within the file.
            if (input.Length != EncryptedLength(value)) throw new StoreException(StoreRefusal.Integrity);
            byte[] header = new byte[HeaderBytes];
            await input.ReadExactlyAsync(header, ct);
            if (!header.AsSpan(0, 4).SequenceEqual(Magic)) throw new StoreException(StoreRefusal.Integrity);
            Decrypt(key, header.AsSpan(4), Aad(value, "header"));
            // An empty range reads no chunk at all.
            if (remaining == 0) return [];
            long chunk = cursor / ChunkBytes;
            // Only the last chunk can be shorter. For a 1,500,000-byte value, chunk 1 holds
            // 1,500,000 − 1,048,576 = 451,424 bytes.
            int size = (int)Math.Min(ChunkBytes, value.Length - chunk * ChunkBytes);
            // Every chunk before the last holds exactly ChunkBytes, so a chunk's offset is fixed.
            // Chunk 2 starts at 32 + 2 × 1,048,604 = 2,097,240.
            input.Position = HeaderBytes + chunk * (28 + ChunkBytes);
            byte[] record = new byte[size + 28];
            await input.ReadExactlyAsync(record, ct);
            byte[] plain = Decrypt(key, record, Aad(value, chunk.ToString(CultureInfo.InvariantCulture)));
            try
            {
                ct.ThrowIfCancellationRequested();
                // Checked again after decryption, so plaintext is not returned for a generation
                // that was shredded while the chunk was being read.
                Current(value.Sale);
                // Only the first piece can start partway into a chunk. Every later cursor lands on
                // a chunk boundary, so the skip is 0 from then on.
                int skip = (int)(cursor % ChunkBytes);
                // The piece stops at whichever comes first, the chunk's end or the range's end, so
                // the yielded pieces add up to exactly the requested count.
                int copy = (int)Math.Min(remaining, size - skip);
                return plain.AsSpan(skip, copy).ToArray();
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
    /// <summary>Discovers exact generations from folder names and the key inventory while charging nothing.</summary>
    public IReadOnlySet<SaleGeneration> ListGenerations()
    {
        NoLinks(_root);
        HashSet<SaleGeneration> result = [];
        if (Directory.Exists(_root))
        {
            foreach (string entry in Directory.EnumerateDirectories(_root))
            {
                string name = Path.GetFileName(entry);
                // Any directory that is not a shard is parsed as a flat sale folder. A stray name
                // makes the whole listing fail.
                if (!StoreShards.IsShard(name))
                {
                    // A flat folder predates sharding; Add still refuses any name that is not a sale folder.
                    Add(entry, shard: null, result);
                    continue;
                }
                NoLinks(entry);
                foreach (string folder in Directory.EnumerateDirectories(entry)) Add(folder, name, result);
            }
        }
        // Generations known only to the key inventory are included too, so a key with no folder is
        // still discoverable.
        if (keys is IStoreKeyInventory inventory) foreach (SaleGeneration generation in inventory.ListGenerations()) { CheckSale(generation); result.Add(generation); }
        return result;
    }


    /// <summary>Shreds one sale generation and then reclaims its folder, releasing only actual bytes.</summary>
    public async Task PurgeAsync(SaleGeneration sale, CancellationToken ct = default)
    {
        await ShredAsync([sale], new HashSet<int>(), ct);
        await ReclaimAsync(sale, ct);
    }

    /// <summary>The largest number of generations one shred slice journals and destroys together.</summary>
    internal const int ShredSlice = 1024;

    /// <summary>The optional slicing between durable erasure acts: production pauses nothing, while a staging fixture can hold a ready batch for a stabilisation window.</summary>
    internal Func<Task>? BetweenShredSlices { get; set; }

    /// <summary>Exactly deletes the supplied authenticated references, while an empty reference iteration may still shred only the exact positive whole-sale keys it is given.</summary>
    public async Task ShredAsync(IReadOnlyCollection<SaleGeneration> items, IReadOnlySet<int> wholeSales, CancellationToken ct = default)
    {
        foreach (SaleGeneration item in items) CheckSale(item);
        if (wholeSales.Any(id => id <= 0)) throw new StoreException(StoreRefusal.InvalidReference);
        ct.ThrowIfCancellationRequested();
        // Cancellation retires every affected write before any deletion.
        foreach (SaleGeneration item in items)
        {
            // Lifetimes are cancelled before the gate is taken, so writes that have released the
            // gate stop before the slice runs.
            try { Lifetime(item).Cancel(); }
            catch (AggregateException) { }
        }
        if (keys == null) throw new StoreException(StoreRefusal.Unavailable);
        // Whole-sale keys are resolved once, before any slice runs.
        ISaleKeyShredder? shredder = keys as ISaleKeyShredder;
        IReadOnlyCollection<SaleGeneration> saleKeys;
        try { saleKeys = shredder == null ? [] : wholeSales.SelectMany(shredder.SaleKeys).ToArray(); }
        catch (Exception error) { throw Closed(error); }
        // An empty item list still produces one empty slice, so the whole-sale keys are shredded
        // anyway. For example, 2,500 items make slices of 1024, 1024 and 452.
        SaleGeneration[][] slices = items.Count == 0
            ? [[]]
            : [.. (from i in items.Select((item, index) => (item, index))
                   group i.item by i.index / ShredSlice)
                  .OrderBy(group => group.Key).Select(group => group.ToArray())];
        for (int s = 0; s < slices.Length; s++)
        {
            if (s > 0 && BetweenShredSlices is { } pause) await pause();
            // Sale keys ride only the first slice, so each one is destroyed once.
            await ShredSliceAsync(slices[s], s == 0 ? saleKeys : [], wholeSales, shredder, ct);
        }
    }

    /// <summary>Deletes one bounded slice of a shred request under its own fence and its own durable journal entry; the whole-sale key destruction rides the first slice.</summary>
    async Task ShredSliceAsync(SaleGeneration[] slice, IReadOnlyCollection<SaleGeneration> saleKeys, IReadOnlySet<int> wholeSales, ISaleKeyShredder? shredder, CancellationToken ct)
    {
        if (slice.Length == 0 && saleKeys.Count == 0) return;
        await _gate.WaitAsync(ct);
        bool fenced = false;
        try
        {
            // In-flight chunk reads drain and no new ones are admitted until the slice is done.
            await _reads.ExcludeAsync(ct);
            fenced = true;
            // Generations of whole sales go with their sale keys rather than one by one.
            IReadOnlyCollection<SaleGeneration> diskItems = shredder == null ? slice : slice.Where(item => !wholeSales.Contains(item.SaleId)).ToArray();
            NoLinks(_root);
            disk.CreateDirectory(_root);
            // The journal fails shut: a full, refused, or broken journal aborts here, before
            // anything the requester asked about has been destroyed.
            _journal.AppendShred(slice, saleKeys, Clock.GetUtcNow().ToUnixTimeMilliseconds());
            AfterShredJournalDurable?.Invoke();
            if (shredder is not null) await shredder.ShredAsync(diskItems, saleKeys, ct);
            else foreach (SaleGeneration item in slice) await keys!.DeleteAsync(item, ct);
            // Confirmation comes only after every destruction has succeeded. A failure leaves the
            // entry pending, for RecoverAsync to finish.
            _journal.ConfirmShred(saleKeys);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception error) { throw Closed(error); }
        finally { if (fenced) _reads.Readmit(); _gate.Release(); }
    }

    /// <summary>Reclaims one exact already-irrevocable generation, charging deleted bytes.</summary>
    public async Task ReclaimAsync(SaleGeneration sale, CancellationToken ct = default)
    {
        CheckSale(sale);
        // Only journaled generations may be reclaimed. This keeps disk deletion strictly after a
        // durable shred.
        if (!_journal.Contains(sale)) throw new StoreException(StoreRefusal.InvalidReference);
        await _gate.WaitAsync(ct);
        bool fenced = false;
        try
        {
            // Key retirement first, then disk cleanup, with chunk reads excluded throughout.
            await _reads.ExcludeAsync(ct);
            fenced = true;
            if (keys != null) await keys.DeleteAsync(sale, ct);
            IStoreUsage? usage = budget as IStoreUsage;
            // The epoch is read before deleting, so the budget can match this release against the
            // usage state it applies to.
            long epoch = usage?.Epoch ?? 0;
            long released = 0;
            // Both the sharded and the pre-sharding folder are cleared.
            foreach (string folder in new[] { SalePath(sale), FlatPath(sale) })
            {
                NoLinks(folder);
                if (!Directory.Exists(folder)) continue;
                // Bytes are counted from the files that are actually deleted. The budget is never
                // credited for objects that are already gone.
                foreach (string file in Directory.EnumerateFiles(folder)) { NoLinks(file); released += new FileInfo(file).Length; File.Delete(file); }
                Directory.Delete(folder);
            }
            // Only bytes actually deleted are released, against the epoch read before deleting.
            if (released > 0 && usage != null) usage.Released(released, epoch);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception error) { throw Closed(error); }
        finally { if (fenced) _reads.Readmit(); _gate.Release(); }
        // Marked only after the gate is released and the deletion has succeeded. A failed reclaim
        // stays pending so it can be retried.
        _journal.MarkReclaimed(sale);
        // The lifetime is dropped only here, after reclaim, so a shredded generation keeps its
        // cancelled token until then.
        _lifetimes.TryRemove(sale, out _);
    }

    /// <summary>Destroys the key-and-delete tail of durable shred entries that an earlier run
    /// journaled but did not finish, before a caller constructs anything that would re-derive a
    /// destroyed key. Must complete before serving starts.</summary>
    public async Task<IReadOnlyCollection<SaleGeneration>> RecoverAsync(CancellationToken ct = default)
    {
        IReadOnlyCollection<SaleGeneration> pending = _journal.Pending;
        IReadOnlyCollection<SaleGeneration> saleKeys = _journal.PendingSaleKeys;
        // With nothing pending, the gate and the read fence are skipped entirely.
        if (pending.Count == 0 && saleKeys.Count == 0) return pending;
        // Under the same gate and fence as a live shred.
        await _gate.WaitAsync(ct);
        bool fenced = false;
        try
        {
            await _reads.ExcludeAsync(ct);
            fenced = true;
            if (keys == null) throw new StoreException(StoreRefusal.Unavailable);
            // Replays the same key destruction as a live slice, under the same gate and fence.
            if (keys is ISaleKeyShredder shredder) await shredder.ShredAsync(pending, saleKeys, ct);
            else foreach (SaleGeneration item in pending) await keys.DeleteAsync(item, ct);
            _journal.ConfirmShred(saleKeys);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception error) { throw Closed(error); }
        finally { if (fenced) _reads.Readmit(); _gate.Release(); }
        return pending;
    }

    /// <summary>Whether an exact generation has been irrevocably shredded and awaits detached disk reclaim.</summary>
    public bool IsShredded(SaleGeneration sale) => _journal.Contains(sale);

    /// <summary>The sales the key shredder still lists, or none when the vault cannot shred.</summary>
    public IReadOnlyCollection<int> ListKeySales() =>
        keys is ISaleKeyShredder shredder ? shredder.ListKeySales() : [];

    /// <summary>When the oldest not-yet-reclaimed shred was requested, in epoch milliseconds.</summary>
    public long? OldestPendingReclaimUnixMs => _journal.OldestPendingUnixMs;

    /// <summary>Whether an admitted key creation has joined a deferred containing-directory durability
    /// pass; surfaced as factual store health, never used to refuse independent key material.</summary>
    public bool DirectoryFlushDegraded =>
        keys is SaleKeyHierarchy hierarchy && hierarchy.DirectoryFlushDegraded;

    /// <summary>Rewrites the pending-shred journal down to its still-unreclaimed entries.</summary>
    internal void CompactJournal() => _journal.Compact();

    /// <summary>Adds one discovered lowercase sale folder exactly.</summary>
    void Add(string path, string? shard, HashSet<SaleGeneration> result)
    {
        NoLinks(path);
        string[] split = Path.GetFileName(path).Split('_');
        // NumberStyles.None refuses signs, spaces and leading symbols. The sharded folder must
        // also match the shard computed from its GUID, or discovery fails instead of silently
        // skipping the folder.
        if (split.Length != 2 || !int.TryParse(split[0], NumberStyles.None, CultureInfo.InvariantCulture, out int sale) || sale <= 0
            || !Guid.TryParseExact(split[1], "N", out Guid generation) || generation == Guid.Empty
            || (shard != null && StoreShards.Of(generation) != shard)) throw new StoreException(StoreRefusal.Unavailable);
        result.Add(new SaleGeneration(sale, generation));
    }
}
