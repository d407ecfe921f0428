/*
 * Immutable records describing update and app-start state, which UpdateHeartbeatV2 bundles with a
 * schema version, an instance nonce and a counter.
 */
namespace BelvoVio.Updater;
public sealed record AppStartReport(string AppVersion,int Failures,int Starts,int WindowMinutes);
public sealed record ServiceUpdateReport(string Version,bool SecurityFix,bool DuringLiveWindow,DateTimeOffset?StartedUtc);
public sealed record EngineRollbackReport(string Version,int Count,bool AutomaticReadmissionUsed);
/// <summary>
/// Rollback, service-update and legacy-retirement reports default to null when callers omit them.
/// </summary>
public sealed record UpdateHeartbeatV2(int SchemaVersion,string InstanceNonce,long Counter,UpdateStatus Update,AppStartReport AppStarts,EngineRollbackReport[]? EngineCloudRollbacks=null,ServiceUpdateReport? ServiceUpdate=null,LegacyRetirementReport? LegacyRetirement=null);
