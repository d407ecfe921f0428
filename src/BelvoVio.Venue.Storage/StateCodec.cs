/*
 * Encodes and replays a binary journal of state changes. StateWriter writes one opcode byte per
 * record followed by its fields, assigning audience ids on first use and emitting their Acl record
 * ahead of the record that refers to them; Finish ends the stream and Adopt moves the new ids into
 * the shared AclTable. StateCodec.Apply reads the same fields in the same order into a StateModel,
 * throwing InvalidDataException on unknown opcodes, unknown sales, duplicate or absent keys and
 * out-of-range lengths.
 */
namespace BelvoVio.Venue.Storage;

internal sealed partial class StateWriter {
	private readonly AclTable table;
	private readonly System.IO.MemoryStream buffer;
	private readonly System.IO.BinaryWriter w;
	/// <summary>
	/// Audiences first written by this writer, with their ids; they stay out of the table until
	/// Adopt, so lookups check both.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<BelvoVio.Venue.Sync.Audience, int> pending = new(AudienceContent.Instance);

	/// <summary>
	/// Without an output stream, records go to an internal MemoryStream whose bytes Finish returns;
	/// leaveOpen keeps a caller's stream open when the writer is disposed.
	/// </summary>
	internal StateWriter(AclTable table, System.IO.Stream? output = null) {
		this.table = table;
		if (output == null) {
			buffer = new();
			output = buffer;
		}
		w = new(output, System.Text.Encoding.UTF8, leaveOpen: true);
	}

	/// <summary>
	/// With a caller-supplied stream there is no buffer, so this returns an empty array and the
	/// records are already in that stream.
	/// </summary>
	internal byte[] Finish() {
		Op(StateOp.End);
		w.Flush();
		return buffer?.ToArray() ?? System.Array.Empty<byte>();
	}

	/// <summary>Promote the audiences written by this writer into the table.</summary>
	internal void Adopt() {
		// Each audience keeps the id already written into the journal; clearing afterwards makes a
		// repeated Adopt a no-op.
		foreach (System.Collections.Generic.KeyValuePair<BelvoVio.Venue.Sync.Audience, int> item in pending)
			table.Add(item.Key, item.Value);
		pending.Clear();
	}

	private void Op(StateOp op) { w.Write((byte)op); }
	private void Id(System.Guid value) {
		System.Span<byte> bytes = stackalloc byte[16];
		value.TryWriteBytes(bytes);
		w.Write(bytes);
	}
	/// <summary>
	/// A presence flag comes first, then the value only when present; the decoder reads the flag
	/// with ReadBoolean before reading the number.
	/// </summary>
	private void OptInt(int? value) {
		w.Write(value.HasValue);
		if (value.HasValue) w.Write(value.Value);
	}
	private void OptLong(long? value) {
		w.Write(value.HasValue);
		if (value.HasValue) w.Write(value.Value);
	}

	internal void Meta(long revision, long authorityRevision, string? checkpoint) {
		Op(StateOp.Meta);
		w.Write(revision);
		w.Write(authorityRevision);
		Str(checkpoint);
	}

	/// <summary>
	/// The decoder rejects lengths below 2, above 64 MiB or beyond the bytes left in the stream.
	/// </summary>
	internal void Authority(byte[] json) {
		Op(StateOp.Authority);
		w.Write(json.Length);
		w.Write(json);
	}

	/// <summary>
	/// Reuses an id from the table or this writer's pending set. A new audience gets table.Next
	/// plus the pending count, so Next 5 with two pending gives 7, and its Acl record is written at
	/// once. Default member or required-audience arrays are written as -1, keeping them distinct
	/// from empty.
	/// </summary>
	private int Acl(BelvoVio.Venue.Sync.Audience audience) {
		if (table.TryGet(audience, out int existing) || pending.TryGetValue(audience, out existing))
			return existing;
		existing = table.Next + pending.Count;
		pending.Add(audience, existing);
		Op(StateOp.Acl);
		w.Write(existing);
		Str(audience.Kind);
		w.Write(audience.MemberIds.IsDefault ? -1 : audience.MemberIds.Length);
		if (!audience.MemberIds.IsDefault)
			foreach (int member in audience.MemberIds) w.Write(member);
		w.Write(audience.RequiredAudiences.IsDefault ? -1 : audience.RequiredAudiences.Length);
		if (!audience.RequiredAudiences.IsDefault)
			foreach (string required in audience.RequiredAudiences) Str(required);
		return existing;
	}

	/// <summary>
	/// StateCodec.Header reads these fields positionally, so their order matters. It requires the
	/// high watermark and epoch to be non-null and allows at most 4096 retired generations.
	/// Per-item collections are not part of this record; they travel in their own records.
	/// </summary>
	internal void SalePut(int sale, BelvoVio.Venue.Sync.SyncState s) {
		Op(StateOp.SalePut);
		w.Write(sale);
		w.Write(s.Revision);
		BelvoVio.Venue.Sync.Binding binding = s.Binding;
		w.Write(binding.V);
		Id(binding.VenueId);
		Id(binding.VenueServerId);
		w.Write(binding.SaleId);
		Id(binding.CredentialRevision);
		Id(binding.AssignmentRevision);
		Id(binding.Generation);
		Str(binding.HighWatermark);
		Str(binding.SaleEpoch);
		w.Write((int)s.Phase);
		w.Write(s.AppliedThrough);
		OptLong(s.CompleteThrough);
		Str(s.Cursor);
		w.Write(s.RetiredGenerations.Count);
		foreach (System.Guid retired in s.RetiredGenerations) Id(retired);
		Str(s.CompletedCheckpoint);
		OptInt(s.CursorVersion);
		OptInt(s.CheckpointVersion);
		w.Write(s.UpgradeRequired);
	}

	internal void SaleRevision(int sale, long revision) {
		Op(StateOp.SaleRevision);
		w.Write(sale);
		w.Write(revision);
	}

	internal void SaleRemove(int sale) { Op(StateOp.SaleRemove); w.Write(sale); }

	/// <summary>
	/// The audience is written last as the id returned by Acl; StateCodec.Entry resolves it against
	/// Acl records already applied.
	/// </summary>
	private void Entry(BelvoVio.Venue.Sync.ManifestEntry e, int acl) {
		BelvoVio.Venue.Sync.Representation r = e.Representation;
		Id(r.RepresentationId);
		Str(r.Version);
		w.Write(r.Length);
		Str(r.Mime);
		Str(r.LocalETag);
		Str(r.CloudETag);
		BelvoVio.Venue.Sync.Resource resource = e.Resource;
		Str(resource.Class);
		w.Write(resource.SaleId);
		w.Write(resource.SourceId);
		Str(resource.Context);
		Str(resource.Kind);
		Str(resource.Rendition);
		OptInt(e.LotId);
		Str(e.ItemRevision);
		w.Write(acl);
	}

	private void Keyed(StateOp op, int sale, System.Guid id) { Op(op); w.Write(sale); Id(id); }

	/// <summary>
	/// Acl must run before Keyed: a new audience writes its own Acl record, which has to precede
	/// this one in the stream.
	/// </summary>
	internal void EntryPut(int sale, System.Guid id, BelvoVio.Venue.Sync.ManifestEntry e) {
		int acl = Acl(e.Audience);
		Keyed(StateOp.EntryPut, sale, id);
		Entry(e, acl);
	}
	internal void EntryDel(int sale, System.Guid id) => Keyed(StateOp.EntryDel, sale, id);
	internal void EntriesClear(int sale) { Op(StateOp.EntriesClear); w.Write(sale); }

	/// <summary>
	/// Unlike EntryPut, the decoder does not check this key against the representation id.
	/// </summary>
	internal void BaselinePut(int sale, System.Guid id, BelvoVio.Venue.Sync.ManifestEntry e) {
		int acl = Acl(e.Audience);
		Keyed(StateOp.BaselinePut, sale, id);
		Entry(e, acl);
	}
	/// <summary>
	/// No entry body is written; the decoder copies the entry stored under the same id and fails if
	/// there is none.
	/// </summary>
	internal void BaselineSame(int sale, System.Guid id) => Keyed(StateOp.BaselineSame, sale, id);
	internal void BaselineDel(int sale, System.Guid id) => Keyed(StateOp.BaselineDel, sale, id);
	internal void BaselineClear(int sale) { Op(StateOp.BaselineClear); w.Write(sale); }
	/// <summary>
	/// The decoder allows this at most once per sale within one Apply call.
	/// </summary>
	internal void BaselineFromEntries(int sale) { Op(StateOp.BaselineFromEntries); w.Write(sale); }

	/// <summary>
	/// Splits ids into records of at most 4096, matching the decoder's limit of 1 to 4096 per
	/// record. For example, 5000 ids give records of 4096 and 904, and an empty collection writes
	/// nothing.
	/// </summary>
	internal void Held(StateOp op, int sale, System.Collections.Generic.IReadOnlyCollection<System.Guid> ids) {
		foreach (System.Guid[] batch in System.Linq.Enumerable.Chunk(ids, 4096)) {
			Op(op);
			w.Write(sale);
			w.Write(batch.Length);
			foreach (System.Guid id in batch) Id(id);
		}
	}
	internal void HeldClear(int sale) { Op(StateOp.HeldClear); w.Write(sale); }

	internal void RevisionPut(int sale, System.Guid id, long value) { Keyed(StateOp.RevisionPut, sale, id); w.Write(value); }
	internal void RevisionDel(int sale, System.Guid id) => Keyed(StateOp.RevisionDel, sale, id);
	internal void RevisionsClear(int sale) { Op(StateOp.RevisionsClear); w.Write(sale); }

	/// <summary>
	/// The decoder rejects a null cursor and any add or delete that leaves the set unchanged.
	/// </summary>
	internal void Cursor(StateOp op, int sale, string cursor) { Op(op); w.Write(sale); Str(cursor); }
	internal void CursorsClear(int sale) { Op(StateOp.CursorsClear); w.Write(sale); }

	/// <summary>
	/// The serving key is written first, then the stored sale, generation, id, version, length and
	/// mime; ObjectDel writes the same key part.
	/// </summary>
	internal void ObjectPut(BelvoVio.Venue.Serving.ServingIdentity id, StoredRepresentation stored) {
		Op(StateOp.ObjectPut);
		w.Write(id.SaleId);
		Id(id.RepresentationId);
		Str(id.Version);
		Str(id.Context);
		w.Write(stored.Sale.SaleId);
		Id(stored.Sale.Generation);
		Id(stored.RepresentationId);
		Str(stored.Version);
		w.Write(stored.Length);
		Str(stored.Mime);
	}
	internal void ObjectDel(BelvoVio.Venue.Serving.ServingIdentity id) {
		Op(StateOp.ObjectDel);
		w.Write(id.SaleId);
		Id(id.RepresentationId);
		Str(id.Version);
		Str(id.Context);
	}
}

/// <summary>
/// The authoritative state's journal record decoder, mirroring StateWriter above byte for byte.
/// </summary>
internal static class StateCodec {
	/// <summary>
	/// These bounds are checked before allocating: 1 MiB per string, 65536 acl members and a 64 MiB
	/// authority blob.
	/// </summary>
	private const int MaximumString = 1048576;
	private const int MaximumMembers = 65536;
	private const int MaximumAuthorityBytes = 67108864;

	/// <summary>
	/// With untilEnd false, one record is applied; with true, records are applied until End.
	/// Changes go straight into the model, so records applied before a failing one stay applied.
	/// </summary>
	internal static void Apply(System.IO.BinaryReader r, StateModel m, bool untilEnd) {
		// Sales whose baseline was rebuilt from entries during this call.
		var copiedSales = new System.Collections.Generic.HashSet<int>();
		do {
			StateOp op = (StateOp)r.ReadByte();
			switch (op) {
				case StateOp.End: return;
				case StateOp.Meta: m.Revision = r.ReadInt64(); m.AuthorityRevision = r.ReadInt64(); m.Checkpoint = Str(r); break;
				case StateOp.Authority: {
					int length = r.ReadInt32();
					if (length < 2 || length > MaximumAuthorityBytes || length > Remaining(r))
						throw Bad("authority length");
					m.Authority = Bytes(r, length);
					break;
				}
				case StateOp.Acl: {
					int id = r.ReadInt32();
					string kind = m.Intern(Required(r));
					int count = r.ReadInt32();
					// A count of -1 stands for a default array, distinct from empty. Each member
					// takes 4 bytes, so 10 members need 40 bytes left, or the record is rejected
					// before allocation.
					if (count < -1 || count > MaximumMembers || (long)4 * count > Remaining(r)) throw Bad("acl members");
					var members = count < 0 ? default : ReadInts(r, count);
					int audiences = r.ReadInt32();
					if (audiences < -1 || audiences > 256) throw Bad("acl audiences");
					var required = default(System.Collections.Immutable.ImmutableArray<string>);
					if (audiences >= 0) {
						var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<string>(audiences);
						for (int index = 0; index < audiences; index++) builder.Add(m.Intern(Required(r)));
						required = builder.MoveToImmutable();
					}
					// Ids must be positive and new; redefining an id is an error, not an
					// overwrite.
					if (id < 1 || !m.Acls.TryAdd(id, new BelvoVio.Venue.Sync.Audience(kind, members, required)))
						throw Bad("acl id");
					break;
				}
				case StateOp.SalePut: {
					int sale = r.ReadInt32();
					BelvoVio.Venue.Sync.SyncState header = Header(r, m);
					// An existing sale keeps its builders, and only the header changes.
					if (m.Sales.TryGetValue(sale, out SaleModel? existing)) existing.Header = header; else m.Sales.Add(sale, new(header));
					break;
				}
				case StateOp.SaleRevision: { SaleModel s = Sale(r, m); s.Header = s.Header with { Revision = r.ReadInt64() }; break; }
				case StateOp.SaleRemove: if (!m.Sales.Remove(r.ReadInt32())) throw Bad("sale"); break;
				// The key must equal the representation id inside the entry; an existing entry is
				// overwritten.
				case StateOp.EntryPut: { SaleModel s = Sale(r, m); System.Guid id = Id(r); BelvoVio.Venue.Sync.ManifestEntry entry = Entry(r, m); if (entry.Representation.RepresentationId != id) throw Bad("entry key"); s.Entries[id] = entry; break; }
				case StateOp.EntryDel: if (!Sale(r, m).Entries.Remove(Id(r))) throw Bad("entry"); break;
				case StateOp.EntriesClear: Sale(r, m).Entries.Clear(); break;
				case StateOp.BaselinePut: { SaleModel s = Sale(r, m); System.Guid id = Id(r); s.Baseline[id] = Entry(r, m); break; }
				case StateOp.BaselineSame: { SaleModel s = Sale(r, m); System.Guid id = Id(r); s.Baseline[id] = s.Entries.TryGetValue(id, out BelvoVio.Venue.Sync.ManifestEntry e) ? e : throw Bad("baseline source"); break; }
				case StateOp.BaselineDel: if (!Sale(r, m).Baseline.Remove(Id(r))) throw Bad("baseline"); break;
				case StateOp.BaselineClear: Sale(r, m).Baseline.Clear(); break;
				// Taking a snapshot and then rebuilding gives an independent copy, so later entry
				// changes leave the baseline alone.
				case StateOp.BaselineFromEntries: { int sale = r.ReadInt32(); if (!m.Sales.TryGetValue(sale, out SaleModel? s) || !copiedSales.Add(sale)) throw Bad("baseline copy"); s.Baseline = s.Entries.ToImmutable().ToBuilder(); break; }
				case StateOp.HeldAdd: case StateOp.HeldDel: {
					SaleModel s = Sale(r, m);
					int count = r.ReadInt32();
					if (count < 1 || count > 4096) throw Bad("held count");
					for (int index = 0; index < count; index++) {
						System.Guid id = Id(r);
						// Each id must change the set: adding a present id or removing an absent
						// one is an error.
						if (op == StateOp.HeldAdd ? !s.Held.Add(id) : !s.Held.Remove(id)) throw Bad("held");
					}
					break;
				}
				case StateOp.HeldClear: Sale(r, m).Held.Clear(); break;
				case StateOp.RevisionPut: { SaleModel s = Sale(r, m); System.Guid id = Id(r); s.Revisions[id] = r.ReadInt64(); break; }
				case StateOp.RevisionDel: if (!Sale(r, m).Revisions.Remove(Id(r))) throw Bad("revision"); break;
				case StateOp.RevisionsClear: Sale(r, m).Revisions.Clear(); break;
				case StateOp.CursorAdd: if (!Sale(r, m).Cursors.Add(Str(r) ?? throw Bad("cursor"))) throw Bad("cursor"); break;
				case StateOp.CursorDel: if (!Sale(r, m).Cursors.Remove(Str(r) ?? throw Bad("cursor"))) throw Bad("cursor"); break;
				case StateOp.CursorsClear: Sale(r, m).Cursors.Clear(); break;
				case StateOp.ObjectPut: {
					BelvoVio.Venue.Serving.ServingIdentity id = Identity(r, m);
					// C# evaluates arguments left to right, which keeps these inline reads in the
					// writer's order. The version is shared with the identity's entry when the two
					// are equal.
					StoredRepresentation stored = new(new SaleGeneration(r.ReadInt32(), Id(r)), Id(r), SharedVersion(m, id, Required(r)), r.ReadInt64(), m.Intern(Required(r)));
					m.Objects[id] = stored;
					break;
				}
				case StateOp.ObjectDel: if (!m.Objects.Remove(Identity(r, m))) throw Bad("object"); break;
				default: throw Bad("op " + ((byte)op).ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
		} while (untilEnd);
	}

	/// <summary>
	/// Every per-sale record therefore needs an earlier SalePut for that sale.
	/// </summary>
	private static SaleModel Sale(System.IO.BinaryReader r, StateModel m) =>
		m.Sales.TryGetValue(r.ReadInt32(), out SaleModel? sale) ? sale : throw Bad("sale");

	/// <summary>
	/// Returns the header with its per-item collections empty, except the retired generations read
	/// here; SaleModel's builders supply the rest on Freeze. The phase must be a defined SyncPhase
	/// value.
	/// </summary>
	private static BelvoVio.Venue.Sync.SyncState Header(System.IO.BinaryReader r, StateModel m) {
		long revision = r.ReadInt64();
		BelvoVio.Venue.Sync.Binding binding = new(r.ReadInt32(), Id(r), Id(r), r.ReadInt32(), Id(r), Id(r), Id(r), Required(r), Required(r));
		int phase = r.ReadInt32();
		if (!System.Enum.IsDefined((BelvoVio.Venue.Sync.SyncPhase)phase)) throw Bad("phase");
		long applied = r.ReadInt64();
		long? complete = r.ReadBoolean() ? r.ReadInt64() : null;
		string? cursor = Str(r);
		int count = r.ReadInt32();
		if (count < 0 || count > 4096) throw Bad("retired");
		var retired = System.Collections.Immutable.ImmutableHashSet.CreateBuilder<System.Guid>();
		for (int index = 0; index < count; index++) retired.Add(Id(r));
		string? checkpoint = Str(r);
		int? cursorVersion = r.ReadBoolean() ? r.ReadInt32() : null;
		int? checkpointVersion = r.ReadBoolean() ? r.ReadInt32() : null;
		bool upgrade = r.ReadBoolean();
		return new(revision, binding, (BelvoVio.Venue.Sync.SyncPhase)phase, applied, complete,
			cursor, System.Collections.Immutable.ImmutableDictionary<System.Guid, BelvoVio.Venue.Sync.ManifestEntry>.Empty,
			System.Collections.Immutable.ImmutableHashSet<System.Guid>.Empty, retired.ToImmutable(), System.Collections.Immutable.ImmutableHashSet<string>.Empty,
			System.Collections.Immutable.ImmutableDictionary<System.Guid, long>.Empty,
			System.Collections.Immutable.ImmutableDictionary<System.Guid, BelvoVio.Venue.Sync.ManifestEntry>.Empty,
			checkpoint, cursorVersion, checkpointVersion, upgrade);
	}

	/// <summary>
	/// Reads StateWriter.Entry's sequence, interning repeated strings through the model; the
	/// trailing acl id must name an Acl record already applied.
	/// </summary>
	private static BelvoVio.Venue.Sync.ManifestEntry Entry(System.IO.BinaryReader r, StateModel m) {
		BelvoVio.Venue.Sync.Representation representation = new(Id(r), Required(r), r.ReadInt64(), m.Intern(Required(r)), Required(r), Required(r));
		BelvoVio.Venue.Sync.Resource resource = new(m.Intern(Required(r)), r.ReadInt32(), r.ReadInt32(), m.Intern(Required(r)), m.Intern(Required(r)), m.Intern(Required(r)));
		int? lot = r.ReadBoolean() ? r.ReadInt32() : null;
		string item = m.Intern(Required(r));
		BelvoVio.Venue.Sync.Audience audience = m.Acls.TryGetValue(r.ReadInt32(), out BelvoVio.Venue.Sync.Audience value) ? value : throw Bad("acl reference");
		return new(representation, resource, lot, item, audience);
	}

	private static BelvoVio.Venue.Serving.ServingIdentity Identity(System.IO.BinaryReader r, StateModel m) {
		int sale = r.ReadInt32();
		System.Guid id = Id(r);
		string version = Required(r);
		string context = m.Intern(Required(r));
		return new(sale, id, SharedVersion(m, sale, id, version), context);
	}

	// Rebind a hydrated cache key to the same representation's durable string instance.
	private static string SharedVersion(StateModel m, BelvoVio.Venue.Serving.ServingIdentity identity, string version) =>
		SharedVersion(m, identity.SaleId, identity.RepresentationId, version);

	/// <summary>
	/// Returns the entry's own Version instance when the sale has an entry with this id and an
	/// ordinally equal version, so equal keys share one string; otherwise the decoded string is
	/// kept.
	/// </summary>
	private static string SharedVersion(StateModel m, int sale, System.Guid id, string version) =>
		m.Sales.TryGetValue(sale, out SaleModel? owner) && owner.Entries.TryGetValue(id, out BelvoVio.Venue.Sync.ManifestEntry entry) &&
			string.Equals(entry.Representation.Version, version, System.StringComparison.Ordinal)
			? entry.Representation.Version : version;

	private static System.Collections.Immutable.ImmutableArray<int> ReadInts(System.IO.BinaryReader r, int count) {
		int[] values = new int[count];
		for (int index = 0; index < count; index++) values[index] = r.ReadInt32();
		// Every caller binds the array into an immutable Acl below; the array never escapes as mutable.
		return System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(values);
	}

	private static System.Guid Id(System.IO.BinaryReader r) {
		System.Span<byte> bytes = stackalloc byte[16];
		r.BaseStream.ReadExactly(bytes);
		return new System.Guid(bytes);
	}
	private static byte[] Bytes(System.IO.BinaryReader r, int length) {
		byte[] value = new byte[length];
		r.BaseStream.ReadExactly(value);
		return value;
	}
	/// <summary>
	/// Needs a stream with Length and Position; lets length checks reject sizes beyond what is left
	/// before anything is allocated.
	/// </summary>
	private static long Remaining(System.IO.BinaryReader r) => r.BaseStream.Length - r.BaseStream.Position;

	private static string Required(System.IO.BinaryReader r) => Str(r) ?? throw Bad("required string");
	/// <summary>
	/// The length is stored 7-bit encoded plus one: 0 means null, 1 means empty and 4 means a
	/// 3-byte UTF-8 string. Strings up to 256 bytes are read into stack memory, and longer ones
	/// into a heap array.
	/// </summary>
	private static string? Str(System.IO.BinaryReader r) {
		int encoded = r.Read7BitEncodedInt();
		if (encoded == 0) return null;
		int length = encoded - 1;
		if (length < 0 || length > MaximumString || length > Remaining(r)) throw Bad("string length");
		if (length == 0) return "";
		System.Span<byte> bytes = length <= 256 ? stackalloc byte[length] : new byte[length];
		r.BaseStream.ReadExactly(bytes);
		return System.Text.Encoding.UTF8.GetString(bytes);
	}
	private static System.IO.InvalidDataException Bad(string what) => new("state record: " + what);
}
