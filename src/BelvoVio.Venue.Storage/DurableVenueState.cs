/*
 * Keeps one venue's authority snapshot, per-sale sync state and stored object references in a
 * single immutable State, and makes each change durable through VenueStateStore before swapping it
 * in. Each mutator takes the writer lock, builds a new State, and updates the served manifest
 * incrementally with ComposeChange. It then hands the result to Save, which writes a delta,
 * updates the object index, queues released staging generations for shredding and publishes.
 * Readers use Volatile reads of state and published without locking; published is null while the
 * instance is suspended, faulted or owes a shred. Staging generations move from retired through
 * shredding to reclaim via the sweep, purge and reclaim methods.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Pipelines;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Storage;

/// <summary>The single durable transaction for one venue: authority and all Sales checkpoints/manifests publish together.</summary>
public sealed class DurableVenueState : ITransactionalSyncBatchState, IAuthorityChangesCommitter, ITrustedServingSnapshotProvider, IDisposable
{
	/// <summary>
	/// Serialises every mutation; Save throws unless the calling thread holds it. Readers never
	/// take it and rely on the Volatile reads of state and published instead.
	/// </summary>
	private readonly object writer = new();
	private readonly string directory;
	private readonly StoreFiles disk;
	private readonly SyncStagingStore staging;
	/// <summary>
	/// Held open with FileShare.None for the object's lifetime, so a second opener of owner.lock in
	/// the same directory fails. It is released last in Dispose and in the constructor's failure
	/// path.
	/// </summary>
	private readonly FileStream ownership;
	private readonly VenueStateStore store;
	/// <summary>
	/// Maps sales and representation ids to stored identities. Open rebuilds it from State.Objects,
	/// and Save advances it only after a commit succeeds.
	/// </summary>
	private readonly ObjectIndex objectIndex = new();
	/// <summary>
	/// Member-list pools per sale, reused while the sale's binding generation is unchanged (see
	/// PoolFor). ComposeChange drops a sale's pool when the sale disappears, and Open clears them
	/// all.
	/// </summary>
	private readonly Dictionary<int, (Guid Generation, MemberListPool Pool)> aclPools = [];
	/// <summary>
	/// Last committed footprint per sale; the ceiling weighs a sale's proposed footprint against
	/// these.
	/// </summary>
	private readonly Dictionary<int, SaleFootprint> footprints = [];
	/// <summary>
	/// Latest ceiling refusal text and the refused footprint, per sale. Both are cleared when that
	/// sale next commits or is retired. While ceilingRefusals is non-empty, DegradedReason can
	/// report the ceiling.
	/// </summary>
	private readonly ConcurrentDictionary<int, string> ceilingRefusals = [];
	private readonly ConcurrentDictionary<int, SaleFootprint> refusedFootprints = [];
	/// <summary>
	/// SHA-256 of the authority bytes last written to the store. Save skips rewriting the authority
	/// record when new bytes hash the same, and manifest fields are stripped before hashing.
	/// </summary>
	private byte[]? authorityWritten;
	private readonly VenueStoreCeiling ceiling;
	/// <summary>
	/// spaceRefused and resetUntilCommit feed DegradedReason. legacyPending and importedPending
	/// drive the post-commit rename and deletion of the legacy JSON file. liveKeys is set once
	/// TryUpdateKeys saves, after which TryCommit keeps local keys over those in the feed.
	/// </summary>
	private bool spaceRefused, resetUntilCommit, legacyPending, importedPending, liveKeys;
	private long importedGeneration;
	/// <summary>
	/// Buffers store events raised before StoreEvent is set; at most 256 entries are kept and later
	/// ones are dropped.
	/// </summary>
	private List<(string Code, string Detail)>? startup = [];
	/// <summary>
	/// Current committed state, written with Volatile.Write so lock-free readers see a whole
	/// record.
	/// </summary>
	private State state;
	/// <summary>
	/// Authority handed to servers, or null when serving must stop.
	/// </summary>
	private ServingAuthoritySnapshot? published;
	/// <summary>
	/// faulted is set by any non-space failure in Save and nothing in this class clears it, so
	/// every later commit returns false. suspended starts true and is cleared only by a successful
	/// TryCommit.
	/// </summary>
	private bool faulted, suspended = true, disposed;
	/// <summary>
	/// Set when staging shredding fails. While it is true, nothing republishes the authority, until
	/// a later ShredAsync completes.
	/// </summary>
	private volatile bool shredOwed;
	/// <summary>
	/// Watermark time of the last durable authority commit from TryCommit, used as the base for
	/// TimeOnlyRefresh. It stays null until the first such commit, so the first poll after
	/// construction is always written.
	/// </summary>
	private long? authorityDurableMonotonic;
	/// <summary>
	/// retired holds staging generations that no stored object references and that still await
	/// shredding. After shredding they move to reclaim, whose entries ReclaimAsync removes one by
	/// one as it frees them.
	/// </summary>
	private readonly ConcurrentDictionary<SaleGeneration, byte> retired = new();
	private readonly ConcurrentDictionary<SaleGeneration, byte> reclaim = new();
	/// <summary>
	/// Sales kept out of the served manifest even when their phase is Current. Open fills it with
	/// every loaded sale, and failed commits and SuspendSale add to it. A commit that moves a sale
	/// to Current removes it.
	/// </summary>
	private readonly HashSet<int> suspendedSales = [];
	/// <summary>
	/// Source of DownloadCancellation tokens. It is replaced and cancelled whenever a commit
	/// releases staged generations.
	/// </summary>
	private CancellationTokenSource downloadEpoch = new();
	public Action<int, string>? CeilingExceeded { get; set; }
	public string? CeilingRefusal(int saleId) => ceilingRefusals.GetValueOrDefault(saleId);
	/// <summary>
	/// Rechecks a sale's refused footprint against the current footprints of all sales; a sale with
	/// no recorded refusal is admitted. The sale count passed on is the larger of the committed
	/// sale count and the footprint count plus one when this sale has no footprint yet. For
	/// example, 3 sales, 3 footprints and a new sale give 4.
	/// </summary>
	public bool CeilingMayAdmit(int saleId) { lock (writer) return !refusedFootprints.TryGetValue(saleId, out var mine) || ceiling.Refusal(saleId, footprints.GetValueOrDefault(saleId), mine, footprints, Math.Max(state.Sales.Count, footprints.Count + (footprints.ContainsKey(saleId) ? 0 : 1))) is null; }
	public Action<string, string>? StoreEvent { get; set; }
	public IReadOnlyList<(string Code, string Detail)> StartupEvents => startup ?? [];
	public string? StartupReset { get; private set; }
	/// <summary>
	/// Reports one reason in priority order: metadata space refusal, then any ceiling refusal, then
	/// a startup reset not yet followed by a successful sale commit.
	/// </summary>
	public string? DegradedReason => spaceRefused ? "store:metadata-space" : !ceilingRefusals.IsEmpty ? "store:ceiling" : resetUntilCommit ? "store:reset" : null;
	/// <summary>
	/// AfterStateFlushed is passed to the store's commit, and BeforeAclValidation runs before each
	/// entry ACL validation in CommitAsync. The next three properties forward straight to the
	/// store. VerifyCompose makes every ComposeChange compare its incremental result with a full
	/// Compose.
	/// </summary>
	internal Action? AfterStateFlushed { get; set; }
	internal Action? BeforeAclValidation { get; set; }
	internal Action<string>? CrashPoint { get => store.CrashPoint; set => store.CrashPoint = value; }
	internal long? CompactAtLogBytes { get => store.CompactAtLogBytes; set => store.CompactAtLogBytes = value; }
	internal Func<long?>? FreeSpace { get => store.FreeSpace; set => store.FreeSpace = value; }
	internal bool VerifyCompose { get; set; }
	internal VenueStateStore Store => store;
	internal State Snapshot => Volatile.Read(ref state);
	/// <summary>
	/// The legacy JSON helpers serialise the whole State with the identity converter;
	/// FromLegacyJson treats a JSON null document as corruption.
	/// </summary>
	internal static byte[] LegacyJson(State value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);
	internal static void LegacyJson(State value, Stream output) => JsonSerializer.Serialize(output, value, Json);
	internal static State FromLegacyJson(byte[] json) => JsonSerializer.Deserialize<State>(json, Json) ?? throw new JsonException("state missing");
	private static readonly JsonSerializerOptions Json = Options();
	private static JsonSerializerOptions Options()
	{
		return new JsonSerializerOptions { Converters = { new IdentityConverter() } };
	}
	/// <summary>
	/// 64 MiB (67,108,864 bytes); a larger state.json is reported as corrupt instead of being read.
	/// </summary>
	internal const long LegacyLimit = 64L * 1024 * 1024;
	/// <summary>
	/// Immutable state swapped whole on commit. A null KeyHistory makes TryUpdateKeys fall back to
	/// the authority's current keys. A default RetiredKids is omitted from JSON and means no
	/// retirement order is recorded.
	/// </summary>
	public sealed record State(long Revision, ServingAuthoritySnapshot Authority, string? Checkpoint, ImmutableDictionary<int, SyncState> Sales, ImmutableDictionary<ServingIdentity, StoredRepresentation> Objects, long AuthorityRevision = 0, ImmutableDictionary<string, ServingPublicKey>? KeyHistory = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] ImmutableArray<string> RetiredKids = default);
	internal sealed record PersistedAuthority(ServingAuthoritySnapshot Authority, ImmutableDictionary<string, ServingPublicKey> KeyHistory, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] ImmutableArray<string> RetiredKids = default);
	/// <summary>
	/// Tells Save what to write as a delta: per-sale diffs, object deletions and insertions, and
	/// whether the authority record may need rewriting. None and Authority carry no sale or object
	/// changes.
	/// </summary>
	private sealed record Change(IReadOnlyList<SaleDiff> Sales, IReadOnlyList<ServingIdentity> Removed, IReadOnlyList<(ServingIdentity, StoredRepresentation)> Added, bool AuthorityChanged = false)
	{
		internal static readonly Change None = new(Array.Empty<SaleDiff>(), Array.Empty<ServingIdentity>(), Array.Empty<(ServingIdentity, StoredRepresentation)>());
		internal static readonly Change Authority = new(Array.Empty<SaleDiff>(), Array.Empty<ServingIdentity>(), Array.Empty<(ServingIdentity, StoredRepresentation)>(), true);
	}
	public DurableVenueState(string directory, SyncStagingStore staging, ServingAuthoritySnapshot initial, StoreFiles? files = null, VenueStoreCeiling? ceiling = null)
	{
		// The ceiling is validated before any file is touched.
		this.ceiling = ceiling ?? VenueStoreCeiling.ForThisMachine();
		this.ceiling.Validate();
		disk = files ?? new StoreFiles();
		this.directory = Path.GetFullPath(directory);
		this.staging = staging;
		// Walks from the full path up to the root and throws if any component reports a link
		// target.
		for (var link = this.directory; link is not null; link = Path.GetDirectoryName(link)) if (new DirectoryInfo(link).LinkTarget is not null) throw new IOException("state directory link");
		disk.CreateDirectory(this.directory);
		var ownerPath = Path.Combine(this.directory, "owner.lock");
		// Exclusive handle; a second opener of the same directory fails here before any state is
		// read.
		ownership = disk.Open(ownerPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, StartupReclaimLimit, FileOptions.None);
		// Store events go through Raise, so events raised during startup are buffered until
		// StoreEvent is set.
		store = new VenueStateStore(this.directory, disk) { Event = (code, detail) => Raise(code, detail) };
		// Any failure that escapes the retries disposes the store and releases owner.lock before
		// rethrowing.
		try
		{
			try
			{
				// First attempt. A recognised corruption reason triggers a store reset and a
				// retry; other exceptions propagate unchanged.
				state = Open(initial);
			}
			catch (Exception error) when (Corruption(error) is { } reason)
			{
				// Legacy-JSON corruption resets with false and other reasons with true. The legacy
				// flags and the remembered authority hash are cleared because they described the
				// old store. StartupReset and resetUntilCommit keep the reason until a sale commit
				// succeeds.
				store.Reset(!reason.StartsWith("store:corrupt:legacy", StringComparison.Ordinal));
				legacyPending = importedPending = false;
				authorityWritten = null;
				(StartupReset, resetUntilCommit) = (reason, true);
				Raise("store:reset", reason);
				try { state = Open(initial); }
				catch (Exception second) when (Corruption(second) is { } secondReason)
				{
					// Second corruption in a row: reset with false and open a third time, and a
					// failure there propagates.
					store.Reset(false);
					legacyPending = importedPending = false;
					authorityWritten = null;
					StartupReset = secondReason;
					Raise("store:reset", secondReason);
					state = Open(initial);
				}
			}
		}
		catch { store.Dispose(); ownership.Dispose(); throw; }
	}
	/// <summary>
	/// Maps exceptions to reset reasons: the exception's own reason, legacy JSON errors or invalid
	/// data. Anything else yields null and is not treated as corruption.
	/// </summary>
	private static string? Corruption(Exception error) => error is StateCorruptException corrupt ? corrupt.Reason : error is JsonException ? "store:corrupt:legacy-json" : error is InvalidDataException ? "store:corrupt:invalid" : null;
	internal const int StartupReclaimLimit = 4096;
	private State Open(ServingAuthoritySnapshot initial)
	{
		var recovery = Path.Combine(directory, "transaction.pending");
		disk.Check(recovery);
		// A leftover transaction.pending file counts as corruption, which sends startup through a
		// reset.
		if (File.Exists(recovery)) throw new StateCorruptException("store:recovery");
		var legacy = Path.Combine(directory, "state.json");
		disk.Check(legacy);
		var imported = Path.Combine(directory, "state.json.imported");
		disk.Check(imported);
		var model = store.Load();
		byte[]? old = null; State? durable;
		if (File.Exists(legacy))
		{
			if (new FileInfo(legacy).Length > LegacyLimit) throw new StateCorruptException("store:corrupt:legacy-size");
			old = File.ReadAllBytes(legacy);
			// The store model is kept only if its ImportHash equals the SHA-256 of exactly these
			// legacy bytes; otherwise the legacy file is imported again.
			if (model is not null && (model.ImportHash is not { } hash || !MemoryExtensions.AsSpan(SHA256.HashData(old)).SequenceEqual(hash))) model = null;
		}
		if (model is not null)
		{
			durable = Freeze(model);
			// Remembers the hash of the stored authority bytes so Save can skip an identical
			// rewrite.
			authorityWritten = model.Authority is { } bytes ? SHA256.HashData(bytes) : null;
		}
		else if (old is not null) durable = FromLegacyJson(old);
		else durable = new State(0, initial, null, ImmutableDictionary<int, SyncState>.Empty, ImmutableDictionary<ServingIdentity, StoredRepresentation>.Empty);
		// State bound to a different server raises an IOException, not a corruption reason, so no
		// reset follows.
		if (durable.Authority.Server != initial.Server) throw new IOException("state binding");
		if (durable.Revision < 0 || durable.AuthorityRevision < 0) throw new StateCorruptException("store:corrupt:revision");
		// Checks each sale's ACLs with no previous state, so every entry is validated, while a
		// temporary 65,536-entry member-list pool is entered.
		using (var probe = new MemberListPool(65536).Enter()) if (durable.Sales.Values.Any(sale => !ValidAcls(sale))) throw new StateCorruptException("store:corrupt:acl-profile");
		// Every loaded sale starts suspended, so Compose below leaves it out of the manifest until
		// a commit moves it to Current.
		suspendedSales.Clear(); suspendedSales.UnionWith(durable.Sales.Keys);
		objectIndex.Rebuild(durable.Objects);
		footprints.Clear();
		foreach (var (id, sale) in durable.Sales) footprints[id] = SaleFootprint.Of(sale);
		aclPools.Clear();
		// Builds the manifest from scratch, since AuthorityJson never persists one.
		durable = Compose(durable);
		if (model is null && old is not null)
		{
			var snapshot = durable;
			// A legacy import is written as a new base, passing the SHA-256 of the legacy bytes,
			// which later Opens compare with ImportHash.
			store.WriteBase(w => WriteFull(w, snapshot), SHA256.HashData(old));
			authorityWritten = SHA256.HashData(AuthorityJson(snapshot));
		}
		// legacyPending makes the next successful Save replace state.json with
		// state.json.imported. importedGeneration lets Save delete that copy once the store
		// generation moves on.
		legacyPending = old is not null;
		importedPending = File.Exists(imported);
		importedGeneration = store.Generation;
		return durable;
	}
	private void Raise(string code, string detail)
	{
		// Events go straight to the handler once it is set; before that they are kept for
		// StartupEvents.
		if (StoreEvent is { } direct) direct(code, detail);
		else if (startup is { Count: < 256 }) startup.Add((code, detail));
	}
	/// <summary>
	/// Rebuilds an immutable State from the store model. Unreadable or missing authority JSON is
	/// reported as corruption, and each sale is frozen on its own.
	/// </summary>
	private static State Freeze(StateModel model)
	{
		PersistedAuthority? persisted;
		try { persisted = model.Authority is { } bytes ? JsonSerializer.Deserialize<PersistedAuthority>(bytes, Json) : null; }
		catch (JsonException error) { throw VenueStateStore.Corrupt("authority", error); }
		if (persisted?.Authority is null) throw VenueStateStore.Corrupt("authority-missing");
		var sales = ImmutableDictionary.CreateBuilder<int, SyncState>();
		foreach (var (id, sale) in model.Sales) sales.Add(id, sale.Freeze());
		return new(model.Revision, persisted.Authority, model.Checkpoint, sales.ToImmutable(), model.Objects.ToImmutable(), model.AuthorityRevision, persisted.KeyHistory, persisted.RetiredKids);
	}
	/// <summary>
	/// Serialises the authority with its manifest, manifest epochs, sync versions and upgrade flag
	/// cleared, plus key history and retired kids. Its hash therefore changes only when
	/// non-manifest authority data changes.
	/// </summary>
	private static byte[] AuthorityJson(State value) => JsonSerializer.SerializeToUtf8Bytes(new PersistedAuthority(value.Authority with { Manifest = ImmutableDictionary<ServingIdentity, ServingManifestEntry>.Empty, ManifestSaleEpochs = null, ManifestSyncVersions = null, UpgradeRequired = false }, value.KeyHistory!, value.RetiredKids), Json);
	/// <summary>
	/// Null while suspended, faulted or owing a shred; ReadRetained returns the committed authority
	/// regardless.
	/// </summary>
	public ServingAuthoritySnapshot? ReadCurrent() => Volatile.Read(ref published);
	public ServingAuthoritySnapshot? ReadRetained() => Volatile.Read(ref state).Authority;
	/// <summary>
	/// TryCommit and TryRequireSnapshot compare this value, record by record, as an optimistic
	/// concurrency token.
	/// </summary>
	public AuthorityPollState ReadState() { var value = Volatile.Read(ref state); return new(value.AuthorityRevision, value.Authority.Server, true, value.Checkpoint); }
	public bool HasPendingPurges => !retired.IsEmpty;
	/// <summary>
	/// Returns an already-cancelled token while any released generation awaits shredding; otherwise
	/// it returns the current epoch's token.
	/// </summary>
	public CancellationToken DownloadCancellation { get { lock (writer) return HasPendingPurges ? new CancellationToken(canceled: true) : downloadEpoch.Token; } }
	/// <summary>
	/// Swaps in a new epoch before cancelling the old one, so tokens taken afterwards are
	/// unaffected. Cancellation and disposal run in the background.
	/// </summary>
	private void CancelDownloads()
	{
		var old = downloadEpoch;
		downloadEpoch = new();
		_ = CancelAndDispose(old);
	}
	/// <summary>
	/// Callback exceptions surfacing as AggregateException are ignored, and the source is disposed
	/// either way.
	/// </summary>
	private static async Task CancelAndDispose(CancellationTokenSource source)
	{
		try { await source.CancelAsync(); }
		catch (AggregateException) { }
		finally { source.Dispose(); }
	}
	public int PendingReclaim => reclaim.Count;
	public StoredRepresentation? ReadHeld(ServingIdentity identity) => Volatile.Read(ref state).Objects.GetValueOrDefault(identity);
	/// <summary>
	/// Returns a view only when everything agrees. The published authority must be the committed
	/// instance, and the sale must be Current under the scope's binding and sync version. Its
	/// binding epoch must parse and equal both the manifest's advertised epoch and the authority's
	/// validated epoch. For example, binding epoch 7 with advertised 7 but SaleEpochs 6 gives null.
	/// </summary>
	public CommittedSaleObservation? ReadCommittedSale(SyncScope scope)
	{
		var value = Volatile.Read(ref state);
		var authority = ReadCurrent();
		var sale = value.Sales.GetValueOrDefault(scope.SaleId);
		if (!ReferenceEquals(authority, value.Authority) || sale?.Phase != SyncPhase.Current || !Matches(sale.Binding, scope) || sale.Binding.V != scope.SyncVersion || authority?.ManifestSaleEpochs is null || !authority.ManifestSaleEpochs.TryGetValue(scope.SaleId, out var advertised) || !authority.SaleEpochs.TryGetValue(scope.SaleId, out var validated) || !long.TryParse(sale.Binding.SaleEpoch, NumberStyles.None, CultureInfo.InvariantCulture, out var committed) || committed != advertised || committed != validated) return null;
		// Every held object must be stored with the entry's exact length and MIME type; a single
		// mismatch returns null.
		foreach (var id in sale.Held) if (!sale.Entries.TryGetValue(id, out var entry) || !value.Objects.TryGetValue(new(scope.SaleId, id, entry.Representation.Version, entry.Resource.Context), out var stored) || stored.Length != entry.Representation.Length || stored.Mime != entry.Representation.Mime) return null;
		// Collects the sale's stored representations; Distinct removes repeated stored values.
		return new(sale, [.. value.Objects.Values.Where(value => value.Sale.SaleId == scope.SaleId).Distinct()]);
	}
	/// <summary>
	/// Lock-free read of the committed sale. A sale whose binding SyncBindings.SameSale rejects for
	/// the scope raises a binding refusal; an absent sale yields null.
	/// </summary>
	public ValueTask<SyncState?> ReadAsync(SyncScope scope, CancellationToken cancellation)
	{
		cancellation.ThrowIfCancellationRequested();
		var sale = Volatile.Read(ref state).Sales.GetValueOrDefault(scope.SaleId);
		if (sale is not null && !SyncBindings.SameSale(sale.Binding, scope)) throw new SyncRefusedException { SyncFailure = SyncFailure.Binding };
		return ValueTask.FromResult(sale);
	}
	public ValueTask<bool> CommitAsync(ISyncSession session, long expectedRevision, SyncState next, RemovalFence fence, CancellationToken cancellation)
	{
		lock (writer)
		{
			cancellation.ThrowIfCancellationRequested();
			var current = state;
			var saleId = session.Scope.SaleId;
			var oldSale = current.Sales.GetValueOrDefault(saleId);
			// Rejects without change if the session is stale or the binding or sync version
			// differs from the scope. It also rejects a revision other than expected plus one, a
			// stored revision other than expected (0 for a new sale), a disallowed binding change,
			// or invalid ACLs. With expectedRevision 4 and stored revision 4, next.Revision must
			// be 5.
			if (!session.IsCurrent || !Matches(next.Binding, session.Scope) || next.Binding.V != session.Scope.SyncVersion || next.Revision != expectedRevision + 1 || (oldSale?.Revision ?? 0) != expectedRevision || !ValidBindingTransition(oldSale, next, fence) || !ValidAcls(next, oldSale, () => BeforeAclValidation?.Invoke())) return ValueTask.FromResult(false);
			var diff = SaleDiff.Compute(saleId, oldSale, next);
			// Footprint after applying the diff to the last committed one; it is stored only if
			// the commit succeeds.
			var nextFootprint = diff.Footprint(footprints.GetValueOrDefault(saleId));
			// The ceiling is skipped when a sale already Current or Suspended stays in one of
			// those phases. Other transitions are checked, counting a new sale as one more. A
			// refusal is recorded and reported, and the method returns false without writing.
			if (!(oldSale is { Phase: SyncPhase.Current or SyncPhase.Suspended } && next.Phase is SyncPhase.Current or SyncPhase.Suspended) && ceiling.Refusal(saleId, footprints.GetValueOrDefault(saleId), nextFootprint, footprints, state.Sales.ContainsKey(saleId) ? state.Sales.Count : state.Sales.Count + 1) is { } refusal) { ceilingRefusals[saleId] = refusal; refusedFootprints[saleId] = nextFootprint; CeilingExceeded?.Invoke(saleId, refusal); Raise("store:ceiling", refusal); return ValueTask.FromResult(false); }
			// The fence selects which objects to drop: every object of the sale, or those of the
			// listed representations.
			var selected = fence.EntireSale ? objectIndex.ForSale(saleId) : fence.Representations.SelectMany(id => objectIndex.For(saleId, id));
			var removed = selected.Distinct().ToList();
			var target = current with { Revision = checked(current.Revision + 1), Sales = current.Sales.SetItem(saleId, next), Objects = current.Objects.RemoveRange(removed) };
			// Removing the sale from the suspended set before composing lets ComposeChange put it
			// back into the manifest.
			if (next.Phase is SyncPhase.Current) suspendedSales.Remove(saleId);
			try
			{
				var composed = ComposeChange(current, target, [(saleId, diff.ManifestIds(removed))]);
				// On failure or exception the sale is suspended again, so later compositions keep
				// it out of the manifest.
				if (!Save(composed, new([diff], removed, [], false), cancellation, () => session.IsCurrent)) { suspendedSales.Add(saleId); return ValueTask.FromResult(false); }
				footprints[saleId] = nextFootprint;
				ceilingRefusals.TryRemove(saleId, out _);
				refusedFootprints.TryRemove(saleId, out _);
				// A successful sale commit ends the startup-reset degraded state.
				resetUntilCommit = false;
				return ValueTask.FromResult(true);
			}
			catch { suspendedSales.Add(saleId); throw; }
		}
	}
	public ValueTask<bool> CommitHeldAsync(ISyncSession session, long expectedRevision, ManifestEntry entry, IVerifiedStagedContent content, CancellationToken cancellation) => CommitHeldCore(session, expectedRevision, [new VerifiedSyncItem(entry, content)], false, cancellation);
	public ValueTask<bool> CommitHeldBatchAsync(ISyncSession session, long expectedRevision, IReadOnlyList<VerifiedSyncItem> items, CancellationToken cancellation) => CommitHeldCore(session, expectedRevision, items, true, cancellation);
	/// <summary>
	/// Adopts staged content into the sale's held set in one commit. The batch is all-or-nothing:
	/// any invalid item returns false before anything is written.
	/// </summary>
	private ValueTask<bool> CommitHeldCore(ISyncSession session, long expectedRevision, IReadOnlyList<VerifiedSyncItem> items, bool smallBatch, CancellationToken cancellation)
	{
		lock (writer)
		{
			cancellation.ThrowIfCancellationRequested();
			var current = state;
			var oldSale = current.Sales.GetValueOrDefault(session.Scope.SaleId);
			// The sale must be Current at the expected revision and bound to the scope, and a
			// small batch may carry at most 64 items.
			if (!session.IsCurrent || oldSale is not { Phase: SyncPhase.Current } || oldSale.Revision != expectedRevision || !Matches(oldSale.Binding, session.Scope) || oldSale.Binding.V != session.Scope.SyncVersion || items.Count == 0 || smallBatch && items.Count > 64) return ValueTask.FromResult(false);
			var adopted = new List<SyncStagingStore.Staged>(items.Count);
			var held = oldSale.Held;
			var objects = current.Objects;
			long addedBytes = 0;
			var manifestObjects = new List<(ServingIdentity, StoredRepresentation)>(items.Count);
			var removed = new List<ServingIdentity>();
			var requested = new List<Guid>(items.Count);
			foreach (var (entry, content) in items)
			{
				var representation = entry.Representation;
				// Each item must equal the sale's current manifest entry and not be held yet,
				// including earlier in this batch. Its content must be available staged content
				// from this staging store, matching id, version, length and MIME. Small batches
				// cap each item at 1 MiB and the total at 16 MiB, and the subtraction avoids
				// overflow. After 15 MiB, one more 1 MiB item passes and any further item fails.
				if (entry.Resource.SaleId != session.Scope.SaleId || !oldSale.Entries.TryGetValue(representation.RepresentationId, out var previous) || previous != entry || held.Contains(representation.RepresentationId) || representation.Length < 0 || (smallBatch && (representation.Length > 1024 * 1024 || addedBytes > 16L * 1024 * 1024 - representation.Length)) || content is not SyncStagingStore.Staged reference || reference.Owner != staging || !reference.Available || reference.Reference.Sale.SaleId != session.Scope.SaleId || reference.Reference.RepresentationId != representation.RepresentationId || reference.Reference.Version != representation.Version || reference.Reference.Length != representation.Length || reference.Reference.Mime != representation.Mime) return ValueTask.FromResult(false);
				addedBytes = checked(addedBytes + representation.Length);
				var identity = new ServingIdentity(session.Scope.SaleId, representation.RepresentationId, representation.Version, entry.Resource.Context);
				// An identity already stored is replaced, so it is listed as removed for the delta
				// and the object index.
				if (current.Objects.ContainsKey(identity)) removed.Add(identity);
				held = held.Add(representation.RepresentationId);
				objects = objects.SetItem(identity, reference.Reference);
				adopted.Add(reference);
				manifestObjects.Add((identity, reference.Reference));
				requested.Add(representation.RepresentationId);
			}
			var sale = oldSale with { Revision = checked(oldSale.Revision + 1), Held = held };
			var target = current with { Revision = checked(current.Revision + 1), Sales = current.Sales.SetItem(session.Scope.SaleId, sale), Objects = objects };
			var diff = SaleDiff.Compute(session.Scope.SaleId, oldSale, sale, requested);
			var composed = ComposeChange(current, target, [(session.Scope.SaleId, requested)]);
			// Staged references are adopted only after the commit is durable and before the new
			// state is published; a rejected or failed Save leaves them unadopted.
			return ValueTask.FromResult(Save(composed, new([diff], removed, manifestObjects, false), cancellation, () => session.IsCurrent, () => { foreach (var reference in adopted) reference.Adopt(); }));
		}
	}
	/// <summary>
	/// Applies a complete authority update if the poll state still equals expected. Local keys win
	/// over the feed's once TryUpdateKeys has saved, and Graft keeps the manifest composed from
	/// local sales.
	/// </summary>
	public bool TryCommit(AuthorityPollState expected, AuthorityChangesResult.Complete update, CancellationToken cancellation)
	{
		lock (writer)
		{
			cancellation.ThrowIfCancellationRequested();
			if (ReadState() != expected || update.Snapshot.Server != state.Authority.Server || !AuthorityFeedWire.Opaque(update.Checkpoint)) return false;
			var incoming = liveKeys ? update.Snapshot with { Keys = state.Authority.Keys, KeysSyncedMonotonicMilliseconds = state.Authority.KeysSyncedMonotonicMilliseconds } : update.Snapshot;
			var next = state with { Revision = state.Revision + 1, AuthorityRevision = state.AuthorityRevision + 1, Authority = Graft(incoming, state.Authority), Checkpoint = update.Checkpoint };
			// An update that only advances watermark time is applied in memory and not written, so
			// a restart returns to the last durable authority.
			if (TimeOnlyRefresh(state, next))
			{
				cancellation.ThrowIfCancellationRequested();
				if (faulted) return false;
				suspended = false;
				Volatile.Write(ref state, next);
				if (!shredOwed) Volatile.Write(ref published, next.Authority);
				return true;
			}
			// Serving resumes only once the write is durable. On success, the new watermark time
			// becomes the base for later time-only refreshes.
			var committed = Save(next, Change.Authority, cancellation, static () => true, () => suspended = false);
			if (committed) authorityDurableMonotonic = next.Authority.AuthorityWatermarkMonotonicMilliseconds;
			return committed;
		}
	}
	public Func<TimeSpan?>? AuthorityDurableRefresh { get; set; }
	/// <summary>
	/// True only when several conditions all hold: a positive window, a recorded durable commit, a
	/// checkpoint, the new watermark within the window of that commit, and every other authority
	/// field unchanged. Keys must be the same instance, as when liveKeys copied them from state.
	/// With a 30,000 ms window and base 100,000, watermark 125,000 qualifies and 130,000 does not.
	/// A throwing window callback forces a durable write.
	/// </summary>
	private bool TimeOnlyRefresh(State before, State next)
	{
		TimeSpan? window;
		try { window = AuthorityDurableRefresh?.Invoke(); }
		catch { return false; }
		if (window is not { } policy || policy <= TimeSpan.Zero || authorityDurableMonotonic is not { } boot || before.Checkpoint is null) return false;
		var elapsed = next.Authority.AuthorityWatermarkMonotonicMilliseconds - boot;
		if (elapsed < 0 || elapsed >= (long)policy.TotalMilliseconds) return false;
		var auth = before.Authority;
		var incoming = next.Authority;
		return auth.Mode == incoming.Mode && auth.AuthorityGeneration == incoming.AuthorityGeneration && auth.AuthorityHighWatermark == incoming.AuthorityHighWatermark && auth.MemberEpochDefault == incoming.MemberEpochDefault && ReferenceEquals(auth.Keys, incoming.Keys) && auth.KeysSyncedMonotonicMilliseconds == incoming.KeysSyncedMonotonicMilliseconds && Same(auth.MemberEpochs, incoming.MemberEpochs) && Same(auth.SaleEpochs, incoming.SaleEpochs) && Same(auth.SaleEpochFloors, incoming.SaleEpochFloors) && Same(auth.SessionRetainUntil, incoming.SessionRetainUntil) && auth.RevokedSessions.SetEquals(incoming.RevokedSessions) && auth.CompromisedKids.SetEquals(incoming.CompromisedKids);
	}
	/// <summary>
	/// Equal when both are the same instance, or have the same count with each key mapping to the
	/// same value.
	/// </summary>
	private static bool Same<TKey>(ImmutableDictionary<TKey, long> left, ImmutableDictionary<TKey, long> right) where TKey : notnull => ReferenceEquals(left, right) || (left is not null && right is not null && left.Count == right.Count && left.All(pair => right.TryGetValue(pair.Key, out var value) && value == pair.Value));
	public bool TryUpdateKeys(ImmutableDictionary<string, ServingPublicKey> keys, long monotonic, CancellationToken cancellation)
	{
		// Accepts 1 to 32 keys, each stored under its own kid, and a non-negative sync time.
		if (keys.Count is < 1 or > 32 || monotonic < 0 || keys.Any(pair => pair.Key != pair.Value.Kid)) return false;
		lock (writer)
		{
			var history = state.KeyHistory ?? state.Authority.Keys;
			// A kid already in history may never map to a different key.
			if (keys.Any(pair => history.TryGetValue(pair.Key, out var prior) && prior != pair.Value)) return false;
			var retiredOrder = state.Authority.Keys.Keys.Except(keys.Keys);
			var retainedOrder = !state.RetiredKids.IsDefault ? (IEnumerable<string>)state.RetiredKids : history.Keys.Order(StringComparer.Ordinal);
			// Newly retired kids come first, then the previous retirement order, or history kids
			// in ordinal order when none is recorded. Kids now live or unknown are dropped, and at
			// most 32 are kept. With live {a,b}, retired [c] and new keys {b,d}, the order is
			// [a,c] and history becomes {b,d,a,c}.
			var appended = retiredOrder.Concat(retainedOrder).Where(kid => !keys.ContainsKey(kid) && history.ContainsKey(kid)).Distinct(StringComparer.Ordinal).Take(32).ToImmutableArray();
			history = keys.SetItems(appended.Select(kid => new KeyValuePair<string, ServingPublicKey>(kid, history[kid])));
			// liveKeys is set only after the save is durable.
			return Save(state with { Revision = checked(state.Revision + 1), KeyHistory = history, RetiredKids = appended, Authority = state.Authority with { Keys = keys, KeysSyncedMonotonicMilliseconds = monotonic } }, Change.Authority, cancellation, () => true, () => liveKeys = true);
		}
	}
	/// <summary>
	/// Drops every sale not in configured, together with all its stored objects, in one commit. It
	/// returns true without writing when nothing needs removing. Footprints and refusals are
	/// forgotten only after success.
	/// </summary>
	public bool RetireSalesExcept(IReadOnlySet<int> configured, CancellationToken cancellation)
	{
		lock (writer)
		{
			var remove = state.Sales.Keys.Where(id => !configured.Contains(id)).ToArray();
			if (remove.Length == 0) return true;
			var removed = remove.SelectMany(objectIndex.ForSale).Distinct().ToList();
			var next = state with { Revision = checked(state.Revision + 1), Sales = state.Sales.RemoveRange(remove), Objects = state.Objects.RemoveRange(removed) };
			var diffs = remove.Select(id => SaleDiff.Compute(id, state.Sales[id], null)).ToList();
			if (!Save(ComposeChange(state, next, remove.Select(id => (id, (IReadOnlyCollection<Guid>?)null))), new(diffs, removed, [], false), cancellation, static () => true)) return false;
			foreach (var id in remove) { footprints.Remove(id); ceilingRefusals.TryRemove(id, out _); refusedFootprints.TryRemove(id, out _); }
			return true;
		}
	}
	public bool TryRequireSnapshot(AuthorityPollState expected, CancellationToken cancellation)
	{
		lock (writer)
		{
			cancellation.ThrowIfCancellationRequested();
			if (ReadState() != expected) return false;
			(suspended, published) = (true, null);
			// Serving stops before the save and stays stopped even if the save fails, until a
			// later TryCommit succeeds. Clearing the checkpoint also rules out a time-only refresh
			// on the next commit.
			return Save(state with { Revision = checked(state.Revision + 1), AuthorityRevision = checked(state.AuthorityRevision + 1), Checkpoint = null }, Change.None, cancellation, static () => true);
		}
	}
	/// <summary>
	/// Stops serving without writing anything; a successful TryCommit resumes it.
	/// </summary>
	public void Suspend()
	{
		lock (writer)
			(suspended, published) = (true, null);
	}
	/// <summary>
	/// Takes a sale out of the manifest in memory only; the manifest is never persisted, so no
	/// store write follows. The sale returns on its next commit to Current.
	/// </summary>
	public void SuspendSale(int saleId)
	{
		lock (writer)
		{
			suspendedSales.Add(saleId);
			var next = ComposeChange(state, state, [(saleId, (IReadOnlyCollection<Guid>?)null)]);
			Volatile.Write(ref state, next);
			Volatile.Write(ref published, suspended || shredOwed ? null : next.Authority);
		}
	}
	/// <summary>
	/// Startup cleanup against a snapshot of state. Recovered generations go to reclaim, and
	/// unshredded staging generations held by no stored object go to retired. Key material of sales
	/// with neither state nor objects is shredded. Reclaim then runs for up to 4096 items, ignoring
	/// failures other than the caller's cancellation.
	/// </summary>
	public async Task SweepOrphansAsync(CancellationToken cancellation = default)
	{
		var snapshot = Volatile.Read(ref state);
		var held = snapshot.Objects.Values.Select(value => value.Sale).ToHashSet();
		foreach (var generation in await staging.RecoverAsync(cancellation)) reclaim.TryAdd(generation, 0);
		foreach (var generation in staging.ListGenerations()) if (!held.Contains(generation) && !staging.IsShredded(generation)) retired.TryAdd(generation, 0);
		var wholeSales = staging.ListKeySales().Where(id => !snapshot.Sales.ContainsKey(id) && !held.Any(value => value.SaleId == id)).ToHashSet();
		await ShredAsync(wholeSales, cancellation);
		try { if (reclaim.Count > 0) await ReclaimAsync(StartupReclaimLimit, cancellation); }
		catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
		catch { }
	}
	public Task PurgeRetiredAsync(CancellationToken cancellation = default) => ShredAsync(new HashSet<int>(), cancellation);
	/// <summary>
	/// Shreds the retired generations and the keys of sales with neither state nor stored objects.
	/// A failure marks the shred as owed and stops serving before rethrowing. Success moves the
	/// batch to reclaim and republishes unless suspended.
	/// </summary>
	private async Task ShredAsync(IReadOnlySet<int> extraWholeSales, CancellationToken cancellation)
	{
		var batch = retired.Keys.ToArray();
		if (batch.Length == 0 && extraWholeSales.Count == 0) return;
		var snapshot = Volatile.Read(ref state);
		var sales = batch.Select(value => value.SaleId).Concat(extraWholeSales).Distinct().Where(id => !snapshot.Sales.ContainsKey(id) && !snapshot.Objects.Keys.Any(value => value.SaleId == id)).ToHashSet();
		try { await staging.ShredAsync(batch, sales, cancellation); }
		catch { lock (writer) shredOwed = true; Suspend(); throw; }
		foreach (var generation in batch) { reclaim.TryAdd(generation, 0); retired.TryRemove(generation, out _); }
		lock (writer)
		{
			shredOwed = false;
			if (!suspended) Volatile.Write(ref published, Volatile.Read(ref state).Authority);
		}
	}
	/// <summary>
	/// Reclaims at least one and at most maxItems queued generations, trying each even after
	/// failures, then throws if any failed. It returns how many remain, and the caller's
	/// cancellation propagates at once.
	/// </summary>
	public async Task<int> ReclaimAsync(int maxItems, CancellationToken cancellation = default)
	{
		var failed = 0;
		foreach (var sale in reclaim.Keys.Take(Math.Max(1, maxItems)).ToArray())
		{
			try { await staging.ReclaimAsync(sale, cancellation); reclaim.TryRemove(sale, out _); }
			catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
			catch { failed++; }
		}
		if (failed > 0) throw new IOException("reclaim incomplete");
		return reclaim.Count;
	}
	public long? OldestPendingReclaimUnixMs => staging.OldestPendingReclaimUnixMs;
	public bool DirectoryFlushDegraded => staging.DirectoryFlushDegraded;
	/// <summary>
	/// Rebuilds the manifest, manifest epochs and sync versions from each Current, non-suspended
	/// sale, adding held objects while that sale's member-list pool is entered.
	/// </summary>
	private State Compose(State value)
	{
		var manifest = ImmutableDictionary.CreateBuilder<ServingIdentity, ServingManifestEntry>();
		var epochs = ImmutableDictionary.CreateBuilder<int, long>();
		var syncVersions = ImmutableDictionary.CreateBuilder<int, int>();
		foreach (var (id, sale) in value.Sales)
		{
			if (sale.Phase is not SyncPhase.Current || suspendedSales.Contains(id)) continue;
			var saleEpoch = long.Parse(sale.Binding.SaleEpoch, CultureInfo.InvariantCulture);
			epochs.Add(id, saleEpoch);
			syncVersions.Add(id, sale.Binding.V);
			using var acl = PoolFor(id, sale).Enter();
			foreach (var objectId in sale.Held) AddManifest(manifest, id, sale, objectId, value.Objects, saleEpoch);
		}
		return value with { Authority = value.Authority with { Manifest = manifest.ToImmutable(), ManifestSaleEpochs = epochs.ToImmutable(), ManifestSyncVersions = syncVersions.ToImmutable(), UpgradeRequired = value.Sales.Values.Any(static sale => sale.UpgradeRequired) } };
	}
	/// <summary>
	/// Updates the earlier manifest only for touched sales. A sale that was and stays served at the
	/// same epoch and sync version, with changed ids given, has just those ids re-added. Otherwise
	/// all its old entries are removed and, if it is now served, all held objects are re-added.
	/// </summary>
	private State ComposeChange(State before, State next, IEnumerable<(int SaleId, IReadOnlyCollection<Guid>? Objects)> touched)
	{
		var authority = before.Authority;
		var manifest = authority.Manifest.ToBuilder();
		var epochs = (authority.ManifestSaleEpochs ?? ImmutableDictionary<int, long>.Empty).ToBuilder();
		var syncVersions = (authority.ManifestSyncVersions ?? ImmutableDictionary<int, int>.Empty).ToBuilder();
		foreach (var (saleId, objects) in touched)
		{
			var previousSale = before.Sales.GetValueOrDefault(saleId);
			var currentSale = next.Sales.GetValueOrDefault(saleId);
			if (currentSale is null) aclPools.Remove(saleId);
			var hadMarker = epochs.TryGetValue(saleId, out var previousEpoch);
			_ = syncVersions.TryGetValue(saleId, out var previousVersion);
			var current = currentSale?.Phase is SyncPhase.Current && !suspendedSales.Contains(saleId);
			var currentEpoch = current ? long.Parse(currentSale!.Binding.SaleEpoch, CultureInfo.InvariantCulture) : 0;
			// Neither served before nor after: nothing to change.
			if (!hadMarker && !current) continue;
			if (objects is not null && hadMarker && current && previousEpoch == currentEpoch && previousVersion == currentSale!.Binding.V)
			{
				using var fast = PoolFor(saleId, currentSale).Enter();
				foreach (var id in objects)
				{
					// The old identity can differ from the new one when version or context
					// changed, so it is removed via the previous entry.
					if (previousSale?.Entries.TryGetValue(id, out var oldEntry) == true) manifest.Remove(Identity(saleId, id, oldEntry));
					AddManifest(manifest, saleId, currentSale!, id, next.Objects, currentEpoch);
				}
				continue;
			}
			// Old entries are located through the previous held set; a sale that was absent before
			// has none to remove.
			if (hadMarker && previousSale is not null)
				foreach (var id in previousSale.Held)
					if (previousSale.Entries.TryGetValue(id, out var old)) manifest.Remove(Identity(saleId, id, old));
			epochs.Remove(saleId);
			syncVersions.Remove(saleId);
			if (!current) continue;
			epochs[saleId] = currentEpoch; syncVersions[saleId] = currentSale!.Binding.V;
			using var scope = PoolFor(saleId, currentSale).Enter();
			foreach (var id in currentSale!.Held) AddManifest(manifest, saleId, currentSale, id, next.Objects, currentEpoch);
		}
		var composed = next with { Authority = next.Authority with { Manifest = manifest.ToImmutable(), ManifestSaleEpochs = epochs.ToImmutable(), ManifestSyncVersions = syncVersions.ToImmutable(), UpgradeRequired = next.Sales.Values.Any(static sale => sale.UpgradeRequired) } };
		// With VerifyCompose set, the incremental result must equal a full Compose of the same
		// state.
		if (VerifyCompose) ManifestCheck.RequireEqual(Compose(next).Authority, composed.Authority);
		return composed;
	}
	/// <summary>
	/// Takes the new authority but keeps the manifest fields composed locally.
	/// </summary>
	private static ServingAuthoritySnapshot Graft(ServingAuthoritySnapshot authority, ServingAuthoritySnapshot composed) => authority with { Manifest = composed.Manifest, ManifestSaleEpochs = composed.ManifestSaleEpochs, ManifestSyncVersions = composed.ManifestSyncVersions, UpgradeRequired = composed.UpgradeRequired };
	private static ServingIdentity Identity(int saleId, Guid id, ManifestEntry entry) => new(saleId, id, entry.Representation.Version, entry.Resource.Context);
	/// <summary>
	/// Skips ids that are not held or have no entry, and objects that are missing or differ in
	/// length or MIME type.
	/// </summary>
	private static void AddManifest(ImmutableDictionary<ServingIdentity, ServingManifestEntry>.Builder manifest, int saleId, SyncState sale, Guid id, ImmutableDictionary<ServingIdentity, StoredRepresentation> objects, long epoch)
	{
		if (!sale.Held.Contains(id) || !sale.Entries.TryGetValue(id, out var entry)) return;
		var representation = entry.Representation;
		var identity = Identity(saleId, id, entry);
		if (!objects.TryGetValue(identity, out var stored) || stored.Length != representation.Length || stored.Mime != representation.Mime) return;
		var mime = representation.Mime;
		// PDF and DICOM JSON match exact MIME types, while video and image match prefixes. For
		// example, video/mp4 gives Video and text/plain gives Unknown.
		var media = mime == "application/pdf" ? MediaKind.Pdf : mime.StartsWith("video/") ? MediaKind.Video : mime == "application/dicom+json" ? MediaKind.Dicom : mime.StartsWith("image/") ? MediaKind.Image : MediaKind.Unknown;
		manifest[identity] = new ServingManifestEntry(new ServingMetadata(identity, representation.Length, representation.Mime, media), true, true, entry.Audience.Kind, entry.Audience.MemberIds, entry.Audience.RequiredAudiences, epoch, sale.Binding.V);
	}
	/// <summary>
	/// Reuses a sale's pool while its binding generation is unchanged; a new generation gets a
	/// fresh 65,536-entry pool.
	/// </summary>
	private MemberListPool PoolFor(int saleId, SyncState sale)
	{
		if (aclPools.TryGetValue(saleId, out var saved) && saved.Generation == sale.Binding.Generation) return saved.Pool;
		var pool = new MemberListPool(65536);
		aclPools[saleId] = (sale.Binding.Generation, pool);
		return pool;
	}
	/// <summary>
	/// The single commit path. It checks the lock, fault state, cancellation and the caller's
	/// freshness predicate. It then commits, passing both a delta writer and WriteFull, and updates
	/// memory in order: authority hash, object index, afterDurable, state, released generations and
	/// download cancellation.
	/// </summary>
	private bool Save(State next, Change change, CancellationToken cancellation, Func<bool> current, Action? afterDurable = null)
	{
		if (!Monitor.IsEntered(writer)) throw new InvalidOperationException("state commit outside the writer lock");
		if (faulted) return false;
		cancellation.ThrowIfCancellationRequested();
		if (!current()) return false;
		var old = state;
		byte[]? authority = null, authorityHash = null;
		// Authority bytes and their hash are computed only when the change may touch the
		// authority.
		if (change.AuthorityChanged) { authority = AuthorityJson(next); authorityHash = SHA256.HashData(authority); }
		cancellation.ThrowIfCancellationRequested();
		// A space refusal leaves state unchanged and reports degraded metadata space. Any other
		// failure faults the instance permanently and stops serving.
		try
		{
			// Computed against the old objects before committing: the staging generations this
			// change leaves unreferenced.
			var released = objectIndex.Released(old.Objects, change.Removed, change.Added);
			store.Commit(w =>
			{
				w.Meta(next.Revision, next.AuthorityRevision, next.Checkpoint);
				// The authority record is written only when it differs from the last one written.
				if (authority is not null && (authorityWritten is null || !MemoryExtensions.AsSpan(authorityHash!).SequenceEqual(authorityWritten))) w.Authority(authority);
				foreach (var sale in change.Sales) sale.Write(w);
				foreach (var id in change.Removed) w.ObjectDel(id);
				foreach (var (id, reference) in change.Added) { w.ObjectPut(id, reference); }
			}, w => WriteFull(w, next), AfterStateFlushed);
			if (authorityHash is not null) authorityWritten = authorityHash;
			objectIndex.Apply(old.Objects, change.Removed, change.Added);
			// afterDurable runs before publishing, so TryCommit clears suspended in time for the
			// publish check below.
			afterDurable?.Invoke();
			Volatile.Write(ref state, next);
			foreach (var value in released) retired.TryAdd(value, 0);
			// Released generations invalidate outstanding download tokens.
			if (released.Count > 0) CancelDownloads();
			spaceRefused = false;
			// After the first commit following a legacy import, state.json is replaced by
			// state.json.imported. Once the store generation moves past the import generation,
			// that copy is deleted. Errors in either step are ignored and retried on later
			// commits.
			var imported = Path.Combine(directory, "state.json.imported");
			if (legacyPending)
			{
				try
				{
					var legacy = Path.Combine(directory, "state.json");
					disk.Check(legacy); disk.Check(imported);
					StoreDurability.Replace(disk, legacy, imported);
					(legacyPending, importedPending, importedGeneration) = (false, true, store.Generation);
				}
				catch { }
			}
			else if (importedPending && store.Generation > importedGeneration)
				try { disk.Check(imported); File.Delete(imported); importedPending = false; }
				catch { }
			if (!suspended && !shredOwed) Volatile.Write(ref published, next.Authority);
			return true;
		}
		catch (StoreSpaceException error) { spaceRefused = true; Raise("store:metadata-space", error.Message); return false; }
		catch { faulted = true; suspended = true; Volatile.Write(ref published, null); return false; }
	}
	/// <summary>
	/// Writes the whole state as a base image: metadata, full authority, each sale's records, then
	/// every stored object. A baseline entry that is the same instance as the current entry is
	/// written as a reference instead of a copy.
	/// </summary>
	internal static void WriteFull(StateWriter w, State value)
	{
		w.Meta(value.Revision, value.AuthorityRevision, value.Checkpoint);
		w.Authority(AuthorityJson(value));
		foreach (var (id, sale) in value.Sales)
		{
			w.SalePut(id, sale);
			foreach (var (objectId, entry) in sale.Entries) w.EntryPut(id, objectId, entry);
			foreach (var (objectId, entry) in sale.SnapshotBaseline) if (sale.Entries.TryGetValue(objectId, out var current) && ReferenceEquals(current, entry)) w.BaselineSame(id, objectId); else w.BaselinePut(id, objectId, entry);
			if (sale.Held.Count > 0) w.Held(StateOp.HeldAdd, id, sale.Held.ToArray());
			foreach (var (objectId, revision) in sale.ItemRevisions) w.RevisionPut(id, objectId, revision);
			foreach (var cursor in sale.SeenCursors) w.Cursor(StateOp.CursorAdd, id, cursor);
		}
		foreach (var (id, reference) in value.Objects) w.ObjectPut(id, reference);
	}
	private static bool ValidAcls(SyncState sale, SyncState? previous = null, Action? validating = null)
	{
		bool Known(Guid id, ManifestEntry entry) => previous is not null && (ReferenceEquals(previous.Entries.GetValueOrDefault(id), entry) || ReferenceEquals(previous.SnapshotBaseline.GetValueOrDefault(id), entry));
		bool Validate(ManifestEntry entry)
		{
			validating?.Invoke();
			return CommittedMemberAcl.Create(sale.Binding.V, entry.Resource.Context, entry.Audience.Kind, entry.Audience.MemberIds, entry.Audience.RequiredAudiences) is not null;
		}
		// The sync version must allow ACLs, and UpgradeRequired is allowed only at version 1. A
		// cursor or completed checkpoint must carry the binding version; an unversioned one is
		// accepted only at version 1.
		if (CommittedMemberAcl.Limit(sale.Binding.V) == 0 || sale.UpgradeRequired && sale.Binding.V != 1 || sale.Cursor is not null && sale.CursorVersion != sale.Binding.V && !(sale.CursorVersion is null && sale.Binding.V == 1) || sale.CompletedCheckpoint is not null && sale.CheckpointVersion != sale.Binding.V && !(sale.CheckpointVersion is null && sale.Binding.V == 1)) return false;
		// After a version change every entry is revalidated; otherwise entries carried over by
		// reference are trusted.
		if (previous?.Binding.V != sale.Binding.V) previous = null;
		// Skipped when the entry dictionary is the previous instance. Otherwise each entry not
		// carried over must yield a committed ACL.
		if (!ReferenceEquals(sale.Entries, previous?.Entries)) foreach (var pair in sale.Entries) if (!Known(pair.Key, pair.Value) && !Validate(pair.Value)) return false;
		// Baseline entries that are the same instance as the current entry were already checked
		// above.
		if (!ReferenceEquals(sale.SnapshotBaseline, previous?.SnapshotBaseline)) foreach (var pair in sale.SnapshotBaseline) if (!Known(pair.Key, pair.Value) && !ReferenceEquals(sale.Entries.GetValueOrDefault(pair.Key), pair.Value) && !Validate(pair.Value)) return false;
		return true;
	}

	private static bool ValidBindingTransition(SyncState? before, SyncState next, RemovalFence fence)
	{
		// A new sale may take any binding.
		if (before is null) return true;
		var old = before.Binding;
		var value = next.Binding;
		// Venue, server, sale and credential revision never change.
		if (old.VenueId != value.VenueId || old.VenueServerId != value.VenueServerId || old.SaleId != value.SaleId || old.CredentialRevision != value.CredentialRevision) return false;
		// A sync version change is allowed only as a full retirement: entire-sale fence, Retired
		// phase, nothing left, and the old generation recorded as retired.
		if (old.V != value.V) return fence.EntireSale && next.Phase is SyncPhase.Retired && next.Entries.Count == 0 && next.Held.Count == 0 && next.Cursor is null && next.CompletedCheckpoint is null && next.RetiredGenerations.Contains(old.Generation);
		// An assignment revision change is allowed only when retiring with no cursor, checkpoint
		// or completion point, and with nothing else in the binding changed.
		if (old.AssignmentRevision != value.AssignmentRevision) return next.Phase is SyncPhase.Retired && next.Cursor is null && next.CompletedCheckpoint is null && !next.CompleteThrough.HasValue && value == old with { AssignmentRevision = value.AssignmentRevision };
		// A non-retiring commit may not reuse a generation already retired.
		return next.Phase is SyncPhase.Retired || !before.RetiredGenerations.Contains(value.Generation);
	}
	/// <summary>
	/// Compares five binding fields; generation and sync version are checked separately where
	/// needed.
	/// </summary>
	private static bool Matches(Binding binding, SyncScope scope) => binding.VenueId == scope.VenueId && binding.VenueServerId == scope.VenueServerId && binding.SaleId == scope.SaleId && binding.CredentialRevision == scope.CredentialRevision && binding.AssignmentRevision == scope.AssignmentRevision;
	/// <summary>
	/// Serialises identities as objects with four named properties, and as dictionary keys in the
	/// form sale|id|version|context.
	/// </summary>
	private sealed class IdentityConverter : JsonConverter<ServingIdentity>
	{
		private static string Key(ServingIdentity value) => $"{value.SaleId}|{value.RepresentationId:D}|{value.Version}|{value.Context}";
		public override ServingIdentity Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			using var document = JsonDocument.ParseValue(ref reader);
			var value = document.RootElement;
			return new(value.GetProperty("SaleId").GetInt32(), value.GetProperty("RepresentationId").GetGuid(), value.GetProperty("Version").GetString()!, value.GetProperty("Context").GetString()!);
		}
		public override void Write(Utf8JsonWriter writer, ServingIdentity value, JsonSerializerOptions options)
		{
			writer.WriteStartObject();
			writer.WriteNumber("SaleId", value.SaleId);
			writer.WriteString("RepresentationId", value.RepresentationId);
			writer.WriteString("Version", value.Version);
			writer.WriteString("Context", value.Context);
			writer.WriteEndObject();
		}
		public override ServingIdentity ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
		{
			var parts = reader.GetString()!.Split('|');
			// Exactly four parts are required; any other count raises JsonException.
			if (parts.Length != 4) throw new JsonException();
			return new(int.Parse(parts[0]), Guid.Parse(parts[1]), parts[2], parts[3]);
		}
		public override void WriteAsPropertyName(Utf8JsonWriter writer, ServingIdentity value, JsonSerializerOptions options) => writer.WritePropertyName(Key(value));
	}
	/// <summary>
	/// Stops serving first, then disposes the download epoch and the store once under the lock;
	/// owner.lock is released last.
	/// </summary>
	public void Dispose()
	{
		Suspend();
		lock (writer)
		{
			if (disposed) return;
			disposed = true;
			_ = CancelAndDispose(downloadEpoch);
			store.Dispose();
		}
		ownership.Dispose();
	}
}
