using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.IO.Pipelines;
using System.Text.Json;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Storage;

// Wraps each (sale, generation) pair's AES-256 key with a per-sale AES
// key-encryption-key (KEK). KEKs themselves wrap with a venue-managed master
// key. Destroying a generation's wrapped key is therefore sufficient to make
// every object encrypted under that pair permanently undecryptable,
// regardless of what survives in its per-sale subtree; destroying a sale's
// KEK is therefore sufficient to make every key wrapped under it
// permanently unwrappable (short of the master key).
public class SaleKeyHierarchy : ISaleKeyVault, IStoreKeyInventory, ISaleKeyShredder, IDisposable
{
    // 60 = 12 (nonce) + 16 (tag) + 32 (wrapped KEK)
    private const int KekRecord = 60;

    // 76 = 16 (generation id) + 12 (nonce) + 16 (tag) + 32 (wrapped key)
    private const int KeyRecord = 76;

    /// <summary>
    /// Full path taken once at construction, so every key, kek and shard path built later shares
    /// one root even if the working directory changes.
    /// </summary>
    private readonly string directory;
    private readonly byte[] wrappingKey;
    private readonly Dictionary<int, Guid> current = new();
    private readonly object gate = new();
    private Func<SaleGeneration, bool> shredded;

    public void RefuseCreating(Func<SaleGeneration, bool> isShredded)
    {
        lock (gate)
            shredded = isShredded;
    }

    protected StoreFiles Disk { get; }

    // True once a directory entry could not be flushed.
    public bool DirectoryFlushDegraded { get; private set; }

    public SaleKeyHierarchy(string directory, byte[] master, StoreFiles files = null)
    {
        if (master == null || master.Length != 32)
            throw new ArgumentException("32-byte master required", nameof(master));
        this.directory = Path.GetFullPath(directory);
        // A private copy of the master; Dispose zeroes this copy, never the caller's array.
        wrappingKey = master.ToArray();
        Disk = files ?? new StoreFiles();
    }

    protected virtual void CheckPath(string path) => Disk.Check(path);

    private string KeyPath(SaleGeneration sale) =>
        Path.Combine(directory, StoreShards.Of(sale.Generation),
            $"{sale.SaleId.ToString(CultureInfo.InvariantCulture)}_{sale.Generation:N}.key");

    // Keys written by a shard-capable deployment live in their shard while a
    // predecessor can still create flat files. Attribution must see both
    // places, or a late write could escape the deleted-generation ledger.
    private static void DeleteKeyFile(string path)
    {
        var directory = Path.GetDirectoryName(path);
        // A missing parent directory is checked first because File.Delete throws on a missing
        // directory but accepts a missing file.
        if (Directory.Exists(directory)) File.Delete(path);
    }

    private string FlatKeyPath(SaleGeneration sale) =>
        Path.Combine(directory,
            $"{sale.SaleId.ToString(CultureInfo.InvariantCulture)}_{sale.Generation:N}.key");

    private string KekPath(SaleGeneration kek) =>
        Path.Combine(directory, $"{kek.SaleId.ToString(CultureInfo.InvariantCulture)}_{kek.Generation:N}.kek");

    // The labels stay stable: TVK2 predecessors must still unwrap their own
    // stores, and TVK3 only ever moves these files into shards around them.
    private static byte[] KekAad(string file) => Encoding.UTF8.GetBytes("TVK2|kek|" + file);

    private static byte[] KeyAad(string file, Guid kek) =>
        Encoding.UTF8.GetBytes("TVK2|key|" + file + "|" + kek.ToString("N"));

    public ValueTask<byte[]> GetAsync(SaleGeneration sale, bool create, CancellationToken ct)
    {
        lock (gate)
        {
            ct.ThrowIfCancellationRequested();
            var keyPath = KeyPath(sale);
            CheckPath(keyPath);
            // A key that a predecessor left at the flat path is read where it lies; the file name,
            // and so the AAD, is the same in both places.
            if (!File.Exists(keyPath) && File.Exists(FlatKeyPath(sale)))
                CheckPath(keyPath = FlatKeyPath(sale));
            if (File.Exists(keyPath))
            {
                var record = File.ReadAllBytes(keyPath);
                if (record.Length != KeyRecord)
                    throw new IOException("protected key unavailable");
                var kek = new SaleGeneration(sale.SaleId, new Guid(record.AsSpan(0, 16)));
                var wrapping = ReadKek(kek);
                try
                {
                    // The AAD binds the file name and KEK id, so a record copied to another file
                    // name or paired with another KEK fails authentication instead of unwrapping.
                    return ValueTask.FromResult(Unwrap(wrapping, record.AsSpan(16),
                        KeyAad(Path.GetFileName(keyPath), kek.Generation)));
                }
                finally { CryptographicOperations.ZeroMemory(wrapping); }
            }

            // Absent and not creating yields null rather than an error; only creation takes the
            // shredded check and KEK lookup.
            if (!create) return ValueTask.FromResult<byte[]>(null);

            // Creation for a destroyed generation is refused: once the
            // generation is destroyed it stays destroyed, so a late write cannot
            // recreate its key.
            if (shredded?.Invoke(sale) == true)
                throw new IOException("generation shredded");

            var kekId = CurrentKek(sale.SaleId);
            var wrapKey = ReadKek(kekId);
            var secret = RandomNumberGenerator.GetBytes(32);
            try
            {
                var record = new byte[KeyRecord];
                // The first 16 bytes name the KEK generation that wrapped this key, so a read
                // finds the right KEK even after newer KEKs are created for the sale.
                kekId.Generation.TryWriteBytes(record.AsSpan(0, 16));
                Wrap(wrapKey, secret, record.AsSpan(16),
                    KeyAad(Path.GetFileName(keyPath), kekId.Generation));
                // CreateNew fails if the file already exists, so a concurrent or repeated creation
                // can never overwrite a key another caller already holds.
                WriteNew(keyPath, record);
                // The new entry in its shard, and the shard's own entry in the root, are flushed
                // before the key is handed out, so no object is encrypted under a key whose file
                // a crash could still lose.
                if (!StoreDurability.TryFlushDirectory(Path.GetDirectoryName(keyPath))) DirectoryFlushDegraded = true;
                if (!StoreDurability.TryFlushDirectory(directory)) DirectoryFlushDegraded = true;
                return ValueTask.FromResult(secret);
            }
            catch
            {
                // The secret is zeroed only on failure; on success ownership passes to the caller,
                // who must clear it.
                CryptographicOperations.ZeroMemory(secret);
                throw;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(wrapKey);
            }
        }
    }

    public ValueTask DeleteAsync(SaleGeneration sale, CancellationToken ct)
    {
        lock (gate)
        {
            ct.ThrowIfCancellationRequested();
            // Both the sharded and the flat path are removed, since a predecessor may still have
            // written the flat one.
            foreach (var path in new[] { KeyPath(sale), FlatKeyPath(sale) })
            {
                CheckPath(path);
                DeleteKeyFile(path);
            }
            return ValueTask.CompletedTask;
        }
    }

    public IReadOnlyCollection<SaleGeneration> SaleKeys(int saleId)
    {
        lock (gate)
        {
            return Inventory(".kek").Where(k => k.SaleId == saleId).ToArray();
        }
    }

    public IReadOnlyCollection<int> ListKeySales()
    {
        lock (gate)
        {
            return Inventory(".kek").Select(k => k.SaleId).Distinct().ToArray();
        }
    }

    public IEnumerable<SaleGeneration> ListGenerations()
    {
        lock (gate)
            return Inventory(".key");
    }

    public ValueTask ShredAsync(
        IReadOnlyCollection<SaleGeneration> objectKeys,
        IReadOnlyCollection<SaleGeneration> saleKeys,
        CancellationToken ct)
    {
        lock (gate)
        {
            ct.ThrowIfCancellationRequested();

            foreach (var kek in saleKeys)
            {
                var path = KekPath(kek);
                CheckPath(path);
                File.Delete(path); // missing is fine: already shredded
                // The cached current KEK is dropped when shredded, so the next creation for the
                // sale does not reuse a deleted KEK.
                if (current.TryGetValue(kek.SaleId, out var currentGuid)
                    && currentGuid == kek.Generation)
                    current.Remove(kek.SaleId);
            }

            var shardDirs = new HashSet<string>(StringComparer.Ordinal);
            foreach (var key in objectKeys)
            {
                var keyPath = KeyPath(key);
                CheckPath(keyPath);
                DeleteKeyFile(keyPath);
                shardDirs.Add(Path.GetDirectoryName(keyPath));
                var flatPath = FlatKeyPath(key);
                CheckPath(flatPath);
                DeleteKeyFile(flatPath);
            }

            // Deletions are only durable once the directory entries are flushed; a failed flush is
            // recorded in DirectoryFlushDegraded rather than thrown.
            if (!StoreDurability.TryFlushDirectory(directory)) DirectoryFlushDegraded = true;
            foreach (var shardDir in shardDirs)
            {
                // A shard directory may not exist if no key was ever written there, so it is
                // skipped rather than flushed.
                if (Directory.Exists(shardDir)
                    && !StoreDurability.TryFlushDirectory(shardDir))
                    DirectoryFlushDegraded = true;
            }
            return ValueTask.CompletedTask;
        }
    }

    private SaleGeneration CurrentKek(int saleId)
    {
        // The cache is trusted only while the KEK file still exists, so a KEK deleted outside
        // ShredAsync is not reused.
        if (current.TryGetValue(saleId, out var generation)
            && File.Exists(KekPath(new SaleGeneration(saleId, generation))))
            return new SaleGeneration(saleId, generation);

        // With several KEKs for one sale, the highest Guid in ordering wins; this is
        // deterministic, not by creation time.
        var existing = Inventory(".kek").Where(k => k.SaleId == saleId)
            .OrderBy(k => k.Generation).LastOrDefault();
        if (existing != null)
        {
            current[saleId] = existing.Generation;
            return existing;
        }

        var sale = new SaleGeneration(saleId, Guid.NewGuid());
        var path = KekPath(sale);
        var kek = RandomNumberGenerator.GetBytes(32);
        var record = new byte[KekRecord];
        try { Wrap(wrappingKey, kek, record, KekAad(Path.GetFileName(path))); }
        finally { CryptographicOperations.ZeroMemory(kek); }
        WriteNew(path, record);
        // The directory is flushed before the new KEK becomes current, so keys wrapped under it
        // are not left pointing at a KEK whose entry may be lost.
        if (!StoreDurability.TryFlushDirectory(directory)) DirectoryFlushDegraded = true;
        current[saleId] = sale.Generation;
        return sale;
    }

    private byte[] ReadKek(SaleGeneration kek)
    {
        var path = KekPath(kek);
        CheckPath(path);
        if (!File.Exists(path)) throw new IOException("sale key unavailable");
        var record = File.ReadAllBytes(path);
        if (record.Length != KekRecord) throw new IOException("sale key unavailable");
        return Unwrap(wrappingKey, record, KekAad(Path.GetFileName(path)));
    }

    private void WriteNew(string path, byte[] record)
    {
        Disk.CreateDirectory(directory);
        Disk.CreateDirectory(Path.GetDirectoryName(path));
        CheckPath(path);
        using var stream = Disk.Open(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 4096, FileOptions.None);
        stream.Write(record);
        stream.Flush(true);
    }

    private static void Wrap(byte[] wrapping, byte[] secret, Span<byte> record, byte[] aad)
    {
        // Record layout: bytes 0-11 nonce, 12-27 tag, 28 onward ciphertext. A fresh random nonce
        // per wrap keeps GCM nonces from repeating under one key.
        RandomNumberGenerator.Fill(record[..12]);
        using var gcm = new AesGcm(wrapping, 16);
        gcm.Encrypt(record[..12], secret, record[28..], record[12..28], aad);
    }

    private static byte[] Unwrap(byte[] wrapping, ReadOnlySpan<byte> record, byte[] aad)
    {
        var key = new byte[32];
        try
        {
            using var gcm = new AesGcm(wrapping, 16);
            gcm.Decrypt(record[..12], record[28..], record[12..28], key, aad);
            return key;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(key);
            // Any failure, including a wrong key or tampered record, surfaces as the same
            // IOException and leaves no partial key in memory.
            throw new IOException("protected key unavailable");
        }
    }

    private List<SaleGeneration> Inventory(string extension)
    {
        var found = new List<SaleGeneration>();
        if (!Directory.Exists(directory)) return found;

        // Only .key lookups descend into shards; KEKs always stay flat in the root.
        var candidates = Directory.EnumerateFiles(directory) as IEnumerable<string>;
        if (extension == ".key")
        {
            // keys live in their shard; the flat tier and its subtree names
            // stay as a predecessor deployment may have left them
            candidates = candidates.Concat(
                Directory.EnumerateDirectories(directory)
                    .Where(d => StoreShards.IsShard(Path.GetFileName(d)))
                    .SelectMany(d => { CheckPath(d); return Directory.EnumerateFiles(d); }));
        }
        foreach (var file in candidates)
        {
            if (!string.Equals(Path.GetExtension(file), extension, StringComparison.Ordinal)) continue;
            CheckPath(file);
            var parts = Path.GetFileNameWithoutExtension(file).Split('_');
            // One malformed name fails the whole inventory, so a listing is never silently
            // partial. Sale ids must be positive decimal digits with no sign, and the Guid must be
            // non-empty 32-hex.
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var saleId) || saleId <= 0
                || !Guid.TryParseExact(parts[1], "N", out var guid) || guid == Guid.Empty)
                throw new IOException("protected key inventory unavailable");
            found.Add(new SaleGeneration(saleId, guid));
        }
        return found;
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(wrappingKey);
        GC.SuppressFinalize(this);
    }
}
