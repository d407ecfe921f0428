using System.Collections.Immutable;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Storage;

/// <summary>One immutable generation of one sale's stored content; its key and its folder are named by it.</summary>
public sealed record SaleGeneration(int SaleId, Guid Generation);

/// <summary>One representation held in a sale generation: the SHA-256 Version, exact length and MIME it was written with.</summary>
public sealed record StoredRepresentation(SaleGeneration Sale, Guid RepresentationId, string Version, long Length, string Mime);

/// <summary>A sale's committed sync state while it is the published, current one, and the objects stored for it.</summary>
public sealed record CommittedSaleObservation(SyncState Sync, ImmutableArray<StoredRepresentation> Objects);

/// <summary>State record opcodes; the values are written to disk and never change.</summary>
internal enum StateOp : byte
{
    End = 0, Meta = 1, Authority = 2, Acl = 3,
    SalePut = 4, SaleRevision = 5, SaleRemove = 6,
    EntryPut = 7, EntryDel = 8, EntriesClear = 9,
    BaselinePut = 10, BaselineSame = 11, BaselineDel = 12, BaselineClear = 13, BaselineFromEntries = 14,
    HeldAdd = 15, HeldDel = 16, HeldClear = 17,
    RevisionPut = 18, RevisionDel = 19, RevisionsClear = 20,
    CursorAdd = 21, CursorDel = 22, CursorsClear = 23,
    ObjectPut = 24, ObjectDel = 25,
}

/// <summary>The closed set of reasons the encrypted store refuses an operation.</summary>
public enum StoreRefusal { InvalidReference, Unavailable, Retired, Integrity, Budget, AlreadyExists, Missing }

public sealed class StoreException(StoreRefusal refusal) : IOException("store:" + refusal.ToString().ToLowerInvariant())
{
    public StoreRefusal Refusal { get; } = refusal;
}

/// <summary>Per-generation content keys.</summary>
public interface ISaleKeyVault
{
    /// <summary>Null when the key is absent and <paramref name="create"/> is false.</summary>
    ValueTask<byte[]?> GetAsync(SaleGeneration sale, bool create, CancellationToken ct);
    ValueTask DeleteAsync(SaleGeneration sale, CancellationToken ct);
}

/// <summary>A vault that destroys keys by sale: generation keys and whole-sale key-encryption keys.</summary>
public interface ISaleKeyShredder
{
    void RefuseCreating(Func<SaleGeneration, bool> isShredded);
    IReadOnlyCollection<SaleGeneration> SaleKeys(int saleId);
    IReadOnlyCollection<int> ListKeySales();
    ValueTask ShredAsync(IReadOnlyCollection<SaleGeneration> objectKeys, IReadOnlyCollection<SaleGeneration> saleKeys, CancellationToken ct);
}

public interface IStoreKeyInventory
{
    IEnumerable<SaleGeneration> ListGenerations();
}

/// <summary>Reserves disk bytes for one write; null refuses it.</summary>
public interface IStoreBudget
{
    ValueTask<IStoreReservation?> ReserveAsync(SaleGeneration sale, long bytes, CancellationToken cancellation);
}

public interface IStoreReservation
{
    /// <summary>Completes the reservation once, keeping the bytes that stayed on disk.</summary>
    ValueTask CompleteAsync(long retainedBytes);
}

/// <summary>Bytes handed back by deletions, against the usage epoch read before deleting.</summary>
public interface IStoreUsage
{
    long Epoch { get; }
    void Released(long encryptedBytes, long epoch);
}
