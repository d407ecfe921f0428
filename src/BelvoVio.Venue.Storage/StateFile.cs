/*
 * Computes the change between two snapshots of a sale's sync state once, as a SaleDiff that sorts
 * each collection into per-key writes and deletions or into a whole-collection clear followed by
 * survivors. That one result feeds three readers: ManifestIds names the manifest items to
 * reconsider, Footprint adjusts the stored size estimate, and Write emits matching records to a
 * StateWriter. ObjectIndex keeps an in-memory inverse map from each sale's representation ids to
 * the serving identities that claim them, plus a reference count per sale generation. Released
 * reads those counts as they stand, so it is meant to run before Apply updates them with the same
 * removed and added lists.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Storage;

// One sale's change between two states (null after: the sale was removed), built
// once and used both for the footprint and for the written records.
internal sealed class SaleDiff
{
    private readonly int sale;
    private readonly SyncState? before;
    private readonly SyncState? after;
    // A changed header row.
    private bool header;
    // Collections written as a whole-collection clear followed by the survivors.
    private bool entriesCleared;
    /// <summary>
    /// Set when the new baseline is the very instance of the previous entries, so it is recorded as
    /// one copy record instead of a per-key diff.
    /// </summary>
    private bool baselineFromEntries;
    /// <summary>
    /// Like entriesCleared, these flags are the Dictionary or Set helper returning true; any
    /// survivors then sit in the matching puts or adds list.
    /// </summary>
    private bool baselineCleared;
    private bool heldCleared;
    private bool revisionsCleared;
    private bool cursorsCleared;

    // Incremental sets are the common shape: an item appended to a large
    // manifest must not serialise the whole set.
    private readonly List<KeyValuePair<Guid, ManifestEntry>> entryPuts = new();
    private readonly List<KeyValuePair<Guid, ManifestEntry>> baselinePuts = new();
    private readonly List<Guid> entryDels = new();
    private readonly List<Guid> baselineDels = new();
    /// <summary>
    /// Held additions come either verbatim from Compute's heldAdded argument or from the Set diff;
    /// in the first case heldDels stays empty and heldCleared stays false.
    /// </summary>
    private readonly List<Guid> heldAdds = new();
    private readonly List<Guid> heldDels = new();
    private readonly List<Guid> revisionDels = new();
    private readonly List<KeyValuePair<Guid, long>> revisionPuts = new();
    private readonly List<string> cursorAdds = new();
    private readonly List<string> cursorDels = new();

    private SaleDiff(int sale, SyncState? before, SyncState? after)
    {
        this.sale = sale;
        this.before = before;
        this.after = after;
        // The ctor deliberately stays minimal: the static Compute classifies.
    }

    /// <summary>
    /// Fills every list and flag in one pass, and the consumers below only read them. A null after
    /// returns with all flags false and all lists empty, which each consumer treats as a removal.
    /// </summary>
    internal static SaleDiff Compute(
        int sale, SyncState? before, SyncState? after, IReadOnlyCollection<Guid>? heldAdded = null)
    {
        var d = new SaleDiff(sale, before, after);
        if (after is null)
        {
            return d;
        }

        // A new sale (before null) always gets a full header row; an existing one only when
        // SameHeader finds a field difference.
        d.header = before is null || !SameHeader(before, after);

        ImmutableDictionary<Guid, ManifestEntry> oldBaseline = before?.SnapshotBaseline
            ?? ImmutableDictionary<Guid, ManifestEntry>.Empty;
        // Baselines are compared by instance, so an untouched baseline skips all work here.
        if (!ReferenceEquals(oldBaseline, after.SnapshotBaseline))
        {
            // An empty previous entries set is excluded and falls through to the per-key diff.
            if (before is not null
                && ReferenceEquals(after.SnapshotBaseline, before.Entries)
                && !before.Entries.IsEmpty)
            {
                d.baselineFromEntries = true;
            }
            else
            {
                d.baselineCleared = Dictionary(
                    oldBaseline, after.SnapshotBaseline, (x, y) => ReferenceEquals(x, y),
                    d.baselinePuts, d.baselineDels);
            }
        }

        // Entry values count as changed when they are a different instance, so a replaced entry is
        // rewritten even if its contents match.
        d.entriesCleared = Dictionary(
            before?.Entries ?? ImmutableDictionary<Guid, ManifestEntry>.Empty,
            after.Entries,
            (x, y) => ReferenceEquals(x, y),
            d.entryPuts,
            d.entryDels);
        if (heldAdded is not null)
        {
            // The caller names exactly the held items added for this sale.
            d.heldAdds.AddRange(heldAdded);
        }
        else
        {
            // Without the caller's list, held is diffed in full and may be cleared.
            d.heldCleared = Set(
                before?.Held ?? ImmutableHashSet<Guid>.Empty, after.Held, d.heldAdds, d.heldDels);
        }

        // Revisions are longs, so they compare by value rather than by instance.
        d.revisionsCleared = Dictionary(
            before?.ItemRevisions ?? ImmutableDictionary<Guid, long>.Empty,
            after.ItemRevisions,
            (x, y) => x == y,
            d.revisionPuts,
            d.revisionDels);
        d.cursorsCleared = Set(
            before?.SeenCursors ?? ImmutableHashSet<string>.Empty,
            after.SeenCursors,
            d.cursorAdds,
            d.cursorDels);
        return d;
    }

    // The manifest items whose state changed. Null when the manifest was
    // rebuilt (the entries or the held set cleared) and the whole sale must be
    // reconsidered; otherwise the changed entries plus the removed objects'
    // representations.
    internal IReadOnlyCollection<Guid>? ManifestIds(IEnumerable<ServingIdentity> removedObjects)
    {
        // A removed sale also yields null: a removal or a clear has no per-key detail from which
        // to name individual items.
        if (after is null || entriesCleared || heldCleared)
        {
            return null;
        }

        HashSet<Guid> ids = new();
        foreach (KeyValuePair<Guid, ManifestEntry> put in entryPuts)
        {
            ids.Add(put.Key);
        }

        ids.UnionWith(entryDels);
        ids.UnionWith(heldAdds);
        ids.UnionWith(heldDels);
        // Removed objects of other sales are ignored; for this sale their representation ids join
        // the set.
        foreach (ServingIdentity identity in removedObjects)
        {
            if (identity.SaleId == sale)
            {
                ids.Add(identity.RepresentationId);
            }
        }

        return ids;
    }

    // A removed sale charges nothing; otherwise the previous footprint is
    // adjusted by this diff.
    internal SaleFootprint Footprint(SaleFootprint previous)
    {
        if (after is null)
        {
            return default;
        }

        long entryCount = previous.Entries;
        long entryBytes = previous.EntryBytes;
        long baselineCount = previous.BaselineEntries;
        long baselineBytes = previous.BaselineBytes;
        // A baseline taken from the entries starts from the entries' footprint.
        if (baselineFromEntries)
        {
            // This must read the previous entries footprint before the entries Apply below changes
            // entryCount, because the new baseline is the old entries instance, not the new one.
            baselineCount = entryCount;
            baselineBytes = entryBytes;
        }

        // For a copied baseline the lists are empty and the flag is false, so this call changes
        // nothing.
        Apply(before?.SnapshotBaseline, baselineCleared, baselineDels, baselinePuts, ref baselineCount, ref baselineBytes);
        Apply(before?.Entries, entriesCleared, entryDels, entryPuts, ref entryCount, ref entryBytes);
        return new SaleFootprint(entryCount, entryBytes, baselineCount, baselineBytes);
    }

    // Adjust one dictionary's footprint: a cleared collection first, then each
    // deletion's departure and each write's arrival — an overwritten entry
    // charges its NEW bytes only.
    private static void Apply(
        ImmutableDictionary<Guid, ManifestEntry>? old,
        bool cleared,
        List<Guid> dels,
        List<KeyValuePair<Guid, ManifestEntry>> puts,
        ref long count,
        ref long bytes)
    {
        // After a clear the previous totals no longer apply; the survivors in puts rebuild them
        // from zero.
        if (cleared)
        {
            count = 0;
            bytes = 0;
        }

        foreach (Guid g in dels)
        {
            // A deleted key that the old dictionary lacks changes neither total.
            if (old is not null && old.TryGetValue(g, out ManifestEntry d))
            {
                count--;
                bytes -= VenueStoreCeiling.Estimate(d);
            }
        }

        foreach ((Guid g, ManifestEntry v) in puts)
        {
            // Example: an overwritten key whose old entry estimates 40 bytes and new one 55 leaves
            // count unchanged and adds 15 to bytes. After a clear nothing is subtracted, since the
            // zeroing already removed it.
            if (!cleared && old is not null && old.TryGetValue(g, out ManifestEntry existing))
            {
                count--;
                bytes -= VenueStoreCeiling.Estimate(existing);
            }

            count++;
            bytes += VenueStoreCeiling.Estimate(v);
        }
    }

    /// <summary>
    /// Within each collection the clear comes first, then deletions, then writes; a clear written
    /// after the survivors would erase them. A removed sale is a single record.
    /// </summary>
    internal void Write(StateWriter w)
    {
        if (after is null)
        {
            w.SaleRemove(sale);
            return;
        }

        if (header)
        {
            w.SalePut(sale, after);
        }
        else if (before!.Revision != after.Revision)
        {
            w.SaleRevision(sale, after.Revision);
        }

        // Written before any entry record so that, applied in order, the copy takes the entries as
        // they stood before this diff, which is the instance the new baseline is.
        if (baselineFromEntries)
        {
            w.BaselineFromEntries(sale);
        }

        if (baselineCleared)
        {
            w.BaselineClear(sale);
        }

        foreach (Guid g in baselineDels)
        {
            w.BaselineDel(sale, g);
        }

        foreach ((Guid g, ManifestEntry v) in baselinePuts)
        {
            w.BaselinePut(sale, g, v);
        }

        if (entriesCleared)
        {
            w.EntriesClear(sale);
        }

        foreach (Guid g in entryDels)
        {
            w.EntryDel(sale, g);
        }

        foreach ((Guid g, ManifestEntry v) in entryPuts)
        {
            w.EntryPut(sale, g, v);
        }

        if (heldCleared)
        {
            w.HeldClear(sale);
        }

        // Deletions go before additions; when both lists come from Set they never share an item.
        if (heldDels.Count > 0)
        {
            w.Held(StateOp.HeldDel, sale, heldDels);
        }

        if (heldAdds.Count > 0)
        {
            w.Held(StateOp.HeldAdd, sale, heldAdds);
        }

        if (revisionsCleared)
        {
            w.RevisionsClear(sale);
        }

        foreach (Guid g in revisionDels)
        {
            w.RevisionDel(sale, g);
        }

        foreach ((Guid g, long rev) in revisionPuts)
        {
            w.RevisionPut(sale, g, rev);
        }

        if (cursorsCleared)
        {
            w.CursorsClear(sale);
        }

        foreach (string c in cursorDels)
        {
            w.Cursor(StateOp.CursorDel, sale, c);
        }

        foreach (string c in cursorAdds)
        {
            w.Cursor(StateOp.CursorAdd, sale, c);
        }
    }

    // Every field the header row carries, including the retired generations.
    private static bool SameHeader(SyncState b, SyncState a)
    {
        // Retired generations compare by membership, so a rebuilt set with the same members does
        // not force a header row.
        return b.Binding == a.Binding
            && b.Phase == a.Phase
            && b.AppliedThrough == a.AppliedThrough
            && b.CompleteThrough == a.CompleteThrough
            && b.Cursor == a.Cursor
            && b.CompletedCheckpoint == a.CompletedCheckpoint
            && b.CursorVersion == a.CursorVersion
            && b.CheckpointVersion == a.CheckpointVersion
            && b.UpgradeRequired == a.UpgradeRequired
            && (ReferenceEquals(b.RetiredGenerations, a.RetiredGenerations)
                || b.RetiredGenerations.SetEquals(a.RetiredGenerations));
    }

    // A dictionary's net change: per-key puts and deletes, or a whole-collection
    // clear when the diff would dwarf the collection.
    private static bool Dictionary<TValue>(
        ImmutableDictionary<Guid, TValue> b,
        ImmutableDictionary<Guid, TValue> a,
        Func<TValue, TValue, bool> same,
        List<KeyValuePair<Guid, TValue>> puts,
        List<Guid> dels)
    {
        // Returns true when the caller must write a clear; any survivors are then in puts and dels
        // stays empty.
        if (ReferenceEquals(a, b))
        {
            return false;
        }

        if (a.IsEmpty)
        {
            // A cleared collection is cheaper as one record than as N deletions.
            return !b.IsEmpty;
        }

        // Integer halving: with 5 keys before the threshold is 2, so only an after count of 1
        // takes this branch (0 is handled above); with 1 key before the threshold is 0 and this
        // never fires.
        if (!b.IsEmpty && a.Count < b.Count / 2)
        {
            // A major shrink: a clear followed by the survivors, without
            // enumerating the deletions at all.
            puts.AddRange(a);
            return true;
        }

        // survived counts the keys of a that b lacks, which are exactly the new keys put.
        int survived = 0;
        foreach (KeyValuePair<Guid, TValue> kv in a)
        {
            if (!b.TryGetValue(kv.Key, out TValue? old))
            {
                puts.Add(kv);
                survived++;
            }
            else if (!same(old, kv.Value))
            {
                puts.Add(kv);
            }
        }

        // Some key was deleted exactly when more keys existed before than
        // remain among the current ones.
        if (b.Count > a.Count - survived)
        {
            // Example: 10 keys before, 9 after of which 2 are new: 9 - 2 = 7 old keys remain, 10 >
            // 7, so this scan finds 3 deletions; with 10 after and none new, 10 > 10 fails and the
            // scan is skipped.
            foreach (Guid key in b.Keys)
            {
                if (!a.ContainsKey(key))
                {
                    dels.Add(key);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Same rules as Dictionary, but with no values to compare, only additions and deletions.
    /// </summary>
    private static bool Set<T>(
        ImmutableHashSet<T> b, ImmutableHashSet<T> a, List<T> adds, List<T> dels)
    {
        if (ReferenceEquals(a, b))
        {
            return false;
        }

        if (a.IsEmpty)
        {
            return !b.IsEmpty;
        }

        if (!b.IsEmpty && a.Count < b.Count / 2)
        {
            // A major shrink: a clear followed by the surviving set.
            adds.AddRange(a);
            return true;
        }

        int survived = 0;
        foreach (T item in a)
        {
            if (!b.Contains(item))
            {
                adds.Add(item);
                survived++;
            }
        }

        if (b.Count > a.Count - survived)
        {
            foreach (T item in b)
            {
                if (!a.Contains(item))
                {
                    dels.Add(item);
                }
            }
        }

        return false;
    }
}

// An inverse index from each sale's representations to the objects that
// currently refer to them, with per-generation reference counts.
internal sealed class ObjectIndex
{
    /// <summary>
    /// Sale id to representation id to claim: a bare ServingIdentity, or a List once a second
    /// distinct identity claims the same representation.
    /// </summary>
    private readonly Dictionary<int, Dictionary<Guid, object>> bySale = new();

    // Number of current objects backed by each generation's body.
    private readonly Dictionary<SaleGeneration, int> references = new();

    /// <summary>
    /// Discards all state and replays every object through Add, so each count ends up as the number
    /// of objects in its generation.
    /// </summary>
    internal void Rebuild(ImmutableDictionary<ServingIdentity, StoredRepresentation> objects)
    {
        bySale.Clear();
        references.Clear();
        foreach ((ServingIdentity identity, StoredRepresentation stored) in objects)
        {
            Add(identity, stored);
        }
    }

    // A representation claimed by one object holds it directly; several share a list.
    private static IEnumerable<ServingIdentity> Each(object value)
    {
        if (value is not ServingIdentity identity)
        {
            return (List<ServingIdentity>)value;
        }

        return new List<ServingIdentity> { identity };
    }

    internal IEnumerable<ServingIdentity> ForSale(int sale)
    {
        if (!bySale.TryGetValue(sale, out Dictionary<Guid, object>? representations))
        {
            // An unknown sale yields an empty list, not null.
            return new List<ServingIdentity>();
        }

        // ToList copies the claims, so the result does not see later Add or Remove calls and the
        // internal lists never leave the index.
        return representations.Values.SelectMany(Each).ToList();
    }

    internal IEnumerable<ServingIdentity> For(int sale, Guid representation)
    {
        if (!bySale.TryGetValue(sale, out Dictionary<Guid, object>? representations)
            || !representations.TryGetValue(representation, out object? claims))
        {
            return new List<ServingIdentity>();
        }

        return Each(claims).ToList();
    }

    // The generations that the given change leaves without any current object.
    internal List<SaleGeneration> Released(
        ImmutableDictionary<ServingIdentity, StoredRepresentation> before,
        IReadOnlyList<ServingIdentity> removed,
        IReadOnlyList<(ServingIdentity, StoredRepresentation)> added)
    {
        // Net change per generation. Example: a generation with 2 current references loses 2
        // objects and gains none, so delta is -2 and 2 - 2 = 0 releases it; if one object is also
        // added, delta is -1, 2 - 1 = 1 and it stays.
        Dictionary<SaleGeneration, int> delta = new();
        foreach (ServingIdentity identity in removed)
        {
            // A removed identity that before does not hold contributes nothing.
            if (before.TryGetValue(identity, out StoredRepresentation stored))
            {
                delta[stored.Sale] = delta.GetValueOrDefault(stored.Sale) - 1;
            }
        }

        foreach ((ServingIdentity _, StoredRepresentation stored) in added)
        {
            delta[stored.Sale] = delta.GetValueOrDefault(stored.Sale) + 1;
        }

        // Only generations with a net loss qualify, so one that merely gains objects, or a
        // net-zero swap, is never reported.
        return delta
            .Where(p => p.Value < 0 && !(references.GetValueOrDefault(p.Key) + p.Value > 0))
            .Select(p => p.Key)
            .ToList();
    }

    internal void Apply(
        ImmutableDictionary<ServingIdentity, StoredRepresentation> before,
        IReadOnlyList<ServingIdentity> removed,
        IReadOnlyList<(ServingIdentity, StoredRepresentation)> added)
    {
        // Removals run before additions: an identity both removed and re-added ends up claimed,
        // whereas adding first would find it present and the later removal would drop it.
        foreach (ServingIdentity identity in removed)
        {
            if (before.TryGetValue(identity, out StoredRepresentation stored))
            {
                Remove(identity, stored);
            }
        }

        foreach ((ServingIdentity identity, StoredRepresentation stored) in added)
        {
            Add(identity, stored);
        }
    }

    private void Add(ServingIdentity identity, StoredRepresentation stored)
    {
        if (!bySale.TryGetValue(identity.SaleId, out Dictionary<Guid, object>? representations))
        {
            bySale[identity.SaleId] = representations = new Dictionary<Guid, object>();
        }

        if (!representations.TryGetValue(identity.RepresentationId, out object? claims))
        {
            representations[identity.RepresentationId] = identity;
        }
        else if (claims is ServingIdentity single)
        {
            if (single != identity)
            {
                representations[identity.RepresentationId] = new List<ServingIdentity> { single, identity };
            }
        }
        else if (!((List<ServingIdentity>)claims).Contains(identity))
        {
            ((List<ServingIdentity>)claims).Add(identity);
        }

        references[stored.Sale] = references.GetValueOrDefault(stored.Sale) + 1;
    }

    private void Remove(ServingIdentity identity, StoredRepresentation stored)
    {
        if (bySale.TryGetValue(identity.SaleId, out Dictionary<Guid, object>? representations)
            && representations.TryGetValue(identity.RepresentationId, out object? claims))
        {
            if (claims is ServingIdentity single)
            {
                if (single == identity)
                {
                    representations.Remove(identity.RepresentationId);
                }
            }
            else
            {
                var list = (List<ServingIdentity>)claims;
                list.Remove(identity);
                // A list shrunk to one member collapses back to the bare identity, the one-claim
                // shape that Each expects.
                if (list.Count == 1)
                {
                    representations[identity.RepresentationId] = list[0];
                }
                else if (list.Count == 0)
                {
                    representations.Remove(identity.RepresentationId);
                }
            }

            // An emptied sale is dropped, so the map holds only sales that still have claims.
            if (representations.Count == 0)
            {
                bySale.Remove(identity.SaleId);
            }
        }

        // The count is lowered even when no claim was found; at zero or below the entry is
        // removed, so references holds only positive counts and a missing generation reads as 0.
        int remaining = references.GetValueOrDefault(stored.Sale) - 1;
        if (remaining <= 0)
        {
            references.Remove(stored.Sale);
            return;
        }

        references[stored.Sale] = remaining;
    }
}
