namespace BelvoVio.Venue.Sync;

/// <summary>Closed protocol family: spelled states
/// compare against this, not text; the wire values stay the serving contract's
/// lower-case spellings.</summary>
public enum SyncPhase { Snapshot, Ready, Changes, SnapshotRequired, Current = Ready, Active = Ready, Retired = SnapshotRequired, Suspended = Changes }

/// <summary>Bounded refusal families, in the serving contract's translated
/// vocabulary: one non-2xx shape with the status kept in the value, not
/// per-status shapes.</summary>
public enum SyncFailure
{
    /// <summary>
    /// Other is the first member, so an unset value classifies as other; the log switch maps each
    /// of these to one fixed reason token.
    /// </summary>
    Other, Binding, AwaitingRebind, SnapshotRequired, UpgradeRequired,
    SnapshotRefused, ChangesRefused, HttpStatus, Timeout, Network, Store,
    SnapshotUnavailable, ChangesUnavailable,
}
