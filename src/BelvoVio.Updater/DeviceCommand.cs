/*
 * Holds one device command as immutable positional data: its identifiers, sequence number, issue
 * and expiry times, operation, version, live windows and optional revocation time.
 */
using System.Text.Json;
using BelvoVio.Updater;

namespace BelvoVio.Updater;

public sealed record DeviceCommand(
    Guid CommandId,
    Guid InstallationId,
    long CommandSequence,
    DateTimeOffset IssuedUtc,
    DateTimeOffset NotAfterUtc,
    string Operation,
    string Version,
    DateTimeOffset? NotBeforeUtc,
    IReadOnlyList<LiveWindow> LiveWindows,
    Guid? MigrationId,
    string Reason,
    int? ClinicId = null,
    int? LegacyGatewayId = null,
    DateTimeOffset? RevokedUtc = null);
