/*
 * Holds one sale's state while journal records are replayed: a SyncState header plus mutable
 * builders for entries, baseline, held ids, item revisions and seen cursors. Records change the
 * builders in place, and Freeze combines them into a new SyncState while leaving the builders
 * usable.
 */
namespace BelvoVio.Venue.Storage;

internal sealed class SaleModel {

	/// <summary>
	/// Freeze overwrites this header's collection properties, so only its other fields carry into
	/// the frozen state.
	/// </summary>
	internal BelvoVio.Venue.Sync.SyncState Header;

	internal System.Collections.Immutable.ImmutableDictionary<System.Guid, BelvoVio.Venue.Sync.ManifestEntry>.Builder Entries;

	internal System.Collections.Immutable.ImmutableDictionary<System.Guid, BelvoVio.Venue.Sync.ManifestEntry>.Builder Baseline;

	internal System.Collections.Immutable.ImmutableHashSet<System.Guid>.Builder Held;

	internal System.Collections.Immutable.ImmutableDictionary<System.Guid, long>.Builder Revisions;

	internal System.Collections.Immutable.ImmutableHashSet<string>.Builder Cursors;

	public SaleModel(BelvoVio.Venue.Sync.SyncState header) {
		Header = header;
		Entries = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<System.Guid, BelvoVio.Venue.Sync.ManifestEntry>();
		Baseline = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<System.Guid, BelvoVio.Venue.Sync.ManifestEntry>();
		Held = System.Collections.Immutable.ImmutableHashSet.CreateBuilder<System.Guid>();
		Revisions = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<System.Guid, long>();
		Cursors = System.Collections.Immutable.ImmutableHashSet.CreateBuilder<string>();
	}

	internal BelvoVio.Venue.Sync.SyncState Freeze() {
		return Header with { Entries = Entries.ToImmutable(), SnapshotBaseline = Baseline.ToImmutable(), Held = Held.ToImmutable(), ItemRevisions = Revisions.ToImmutable(), SeenCursors = Cursors.ToImmutable()};
	}
}
