/*
 * Describes the updater status sent to callers as JSON; the optional service fields are left out
 * of the output when null or, for SecurityFix, false. WithServiceFields copies a base status and
 * overlays engine fields, falling back to a pending update's values for the hold time and security
 * flag.
 */
using System.Text.Json.Serialization;

namespace BelvoVio.Updater;

public sealed record UpdateStatus(
    string AppVersion,
    string AppOfferedVersion,
    string EngineVersion,
    string UpdaterVersion,
    string EngineOfferedVersion,
    string State,
    string Reason,
    int? ConflictOwnerPid,
    DateTimeOffset ObservedUtc)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? HeldUntilUtc { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SecurityFix { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InstallingVersion { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? InstallingSinceUtc { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FailedVersion { get; init; }

    /// <summary>
    /// HeldUntilUtc takes the engine's time when set, else the pending one; SecurityFix is true if
    /// either source says so; the installing and failed fields come from the engine alone, so a
    /// null there clears any earlier value.
    /// </summary>
    public UpdateStatus WithServiceFields(EngineStatusFields engine, PendingUpdateStatus? pending) => this with
    {
        HeldUntilUtc = engine.HeldUntilUtc ?? pending?.HeldUntilUtc,
        SecurityFix = engine.SecurityFix || (pending?.SecurityFix ?? false),
        InstallingVersion = engine.InstallingVersion,
        InstallingSinceUtc = engine.InstallingSinceUtc,
        FailedVersion = engine.FailedVersion
    };
}

public sealed record PendingUpdateStatus(DateTimeOffset? HeldUntilUtc, bool SecurityFix);

public sealed record EngineStatusFields(
    DateTimeOffset? HeldUntilUtc,
    bool SecurityFix,
    string? InstallingVersion,
    DateTimeOffset? InstallingSinceUtc,
    string? FailedVersion);
