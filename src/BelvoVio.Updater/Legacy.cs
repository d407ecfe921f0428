/*
 * Records describe retiring a legacy gateway: the command, its outcome and a report. Reasons are
 * narrowed to a fixed vocabulary.
 */
namespace BelvoVio.Updater;
public sealed record LegacyRetirementCommand(Guid MigrationId, int ClinicId, int LegacyGatewayId, DateTimeOffset RevokedUtc);
public sealed record LegacyRetirementResult(LegacyRetirementOutcome Outcome, string? Reason = null);
public static class LegacyRetirementReasons
{
    public const string Other = "other";
    public static readonly IReadOnlySet<string> Known = new HashSet<string>(StringComparer.Ordinal)
    {
        "legacyNotRetired", "legacyKeepWindow", "invalidMigrationState", "legacyIdentityMismatch", "legacyOriginMismatch", "portConflict", "legacyUploadDisabled", "invalidLegacySettings", "invalidLegacyExecutable", "cloudTimeUnavailable", "hostUnavailable", "legacyRemovalFailed"
    };
    /// <summary>
    /// Null stays null, and a listed reason passes unchanged. Any other value, including a
    /// different case such as "PortConflict", becomes "other".
    /// </summary>
    public static string? Closed(string? reason) => reason is null ? null : Known.Contains(reason) ? reason : Other;
}
public sealed record LegacyRetirementReport(Guid MigrationId, LegacyRetirementOutcome Outcome, string? Reason);
