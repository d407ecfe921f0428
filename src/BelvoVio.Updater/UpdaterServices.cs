/*
 * Declares the ports the updater core works through. They cover a transaction lock, persisted
 * fork, ledger, engine and slot state, boot recovery and engine control, API and cloud time
 * probes, a download cache, a boot clock and an inventory staging area. WindowsBootClock is one
 * implementation. It also defines the legacy retirement outcome with fixed JSON names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BelvoVio.Server.Core.Security;

namespace BelvoVio.Updater;

public interface IUpdateTransaction
{
    /// <summary>
    /// The handle is nullable, so a caller must check for null before assuming it holds the
    /// transaction, and must dispose it when done.
    /// </summary>
    System.IDisposable? TryAcquire();
    bool MigrationOpen { get; }
    bool ForkSuspected { get; }
    bool AppPresent { get; }
}

public interface IForkDeviceStore
{
    IDisposable AcquireLifetimeExclusiveLock();
    ForkDeviceState Read();
    void CommitSealed(ForkDeviceState state);
}

public interface ICommandLedger
{
    CommandLedger Read();
    void Commit(CommandLedger state);
}

public interface IBootRecoveryPlatform
{
    bool RecoveryNeeded { get; }
    void StartPending(int checkpoint, int waitHintMilliseconds);
    Task StopRoleAndWaitForExitAsync(CancellationToken ct);
    Task ReconcileVerifiedJournalAsync(CancellationToken ct);
    void CommitBootPass(BootPass marker);
    void Running();
}

public interface IUpdaterApiProbe
{
    Task<ApiReachability> ProbeAsync(CancellationToken ct);
}

public interface IUpdaterCloudTime
{
    Task<CloudTimeSample> ReadAsync(CancellationToken cancellationToken);
}

public interface ILegacyRetirementPort
{
    Task<LegacyRetirementResult> RetireAsync(
        LegacyRetirementCommand command, DateTimeOffset? cloudUtc,
        CancellationToken ct);
}

public interface IEnginePlatform
{
    EngineState Read();
    void Commit(EngineState state);
    Task CaptureVerifiedPredecessorAsync(CancellationToken ct);
    Task StopAndWaitForExitAsync(CancellationToken ct);
    Task SwapAdmittedAsync(VerifiedVenueRelease release, CancellationToken ct);
    Task StartAndVerifyAsync(CancellationToken ct);
    /// <summary>
    /// A predecessor is restored by version and hash together, so it is identified by content as
    /// well as by name.
    /// </summary>
    Task RestoreVerifiedPredecessorAsync(string version, string hash, CancellationToken ct);
    Task<EngineHealth> HealthAsync(CancellationToken ct);
    string CurrentHash { get; }
}

public interface IAppSlotPlatform
{
    bool HasProcesses(string version);
    void SetUsersExecute(string version, bool enabled);
    void DeleteVerifiedDirectory(
        string version, string inventorySha256);
    void PopulateNew(VerifiedAppInventory inventory);
    void Commit(AppSlots state);
}

public interface IUpdaterSlots
{
    string Current { get; }
    string CurrentVersion { get; }
    Task<string> AdmitInactiveAsync(VerifiedAppInventory inventory, CancellationToken ct);
    /// <summary>
    /// Each of the two slot setters has a matching Require...Readback member that takes the same
    /// arguments; CommitHealthy has none.
    /// </summary>
    void SetImageAndRevertAction(string newSlot, string oldSlot);
    void RequireImageAndRevertReadback(string newSlot, string oldSlot);
    void SetRestartOnlyAndClearRevert();
    void RequireRestartOnlyReadback();
    void CommitHealthy();
}

public interface IUpdateCache
{
    Task<bool> HasVerifiedAsync(string version, string inventorySha256, CancellationToken ct);
    Task DownloadAndVerifyAsync(VerifiedAppInventory inventory, CancellationToken ct);
}

public interface IBootClock
{
    ulong Milliseconds { get; }
    /// <summary>
    /// WindowsBootClock sets BootId once from the boot sequence, while Milliseconds is read fresh
    /// on every get.
    /// </summary>
    System.Guid BootId { get; }
}

/// <summary>
/// The stage is disposable, so its owner must dispose it after the copy and verify calls.
/// </summary>
public interface IInventoryStage : IDisposable
{
    void RequireProtected();
    /// <summary>
    /// A per-file flag controls whether Authenticode checking applies to that copy.
    /// </summary>
    void CopyVerifyAndFlush(InventoryFile file, Stream source, bool requireAuthenticode);
    void VerifyComplete(IReadOnlyList<InventoryFile> files);
}

public interface IReleasePlan
{
    VerifiedAppInventory Inventory { get; }
    VerifiedVenueRelease Engine { get; }
    AppSlots AppState { get; }
    string RunningEngineVersion { get; }
    bool SupportsEngine(string version);
    bool GatewayOutsideIdleWindow { get; }
    string EngineFloorFor(VerifiedAppInventory inventory);
    void SaveAppState(AppSlots state);
}

/// <summary>
/// The converter writes these members as the camel-case strings named in the attributes instead of
/// numbers. Renaming a C# member leaves the JSON unchanged, but editing an attribute changes the
/// wire value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<LegacyRetirementOutcome>))]
public enum LegacyRetirementOutcome
{
    [JsonStringEnumMemberName("finalized")]
    Finalized,
    [JsonStringEnumMemberName("alreadyFinalized")]
    AlreadyFinalized,
    [JsonStringEnumMemberName("refused")]
    Refused,
    [JsonStringEnumMemberName("deferred")]
    Deferred,
}
