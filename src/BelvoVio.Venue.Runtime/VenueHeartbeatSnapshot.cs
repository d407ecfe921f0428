/*
 * Defines immutable records for one heartbeat report. A snapshot holds version, health, storage
 * byte counts, error counters and capability flags, plus optional VenueSelfTest results that each
 * carry an id, a result and optional detail.
 */
using BelvoVio.Venue.Storage;

namespace BelvoVio.Venue.Runtime;

internal sealed record VenueSelfTest(
    string Id, string Result, string? DetailCode = null, long? Value = null);

internal sealed record VenueHeartbeatSnapshot(
    string Version, int Health, long CapacityBytes, long UsedBytes,
    long FreeBytes, int ErrorCode, int ErrorCount, bool Stills,
    bool UpgradeRequired,
    IReadOnlyList<VenueSelfTest>? SelfTest = null,
    string? NetworkCategory = null,
    string? EngineVersion = null, int SyncProfile = 0, bool Browser = false);
