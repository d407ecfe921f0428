/*
 * Turns a signed device-command document into a VerifiedCommand, refusing any unknown operation,
 * unexpected field set or out-of-range value by throwing UpdateRefused with a reason code. Verify
 * only checks the command's own consistency. CommandFreshness.Require later binds it to this
 * installation, the applied sequence and a trusted current time taken from the boot clock and a
 * cloud time sample. HeldUntil and RequireSafeWindow test an update's time budget against live
 * windows, and CommandLedger keeps the applied sequence, hold flag and quarantined app versions.
 */
using System.Text.Json;

namespace BelvoVio.Updater;

public sealed class CommandVerifier(SignedDocuments documents)
{
    // Live windows may end at most 400 days after the command was issued.
    public const int MaxWindowDays = 400;

    public VerifiedCommand Verify(ReadOnlyMemory<byte> bytes)
    {
        // The document is disposed when Verify returns, so every value is read out into
        // DeviceCommand before then.
        using var document = documents.Verify(bytes, "device-command", 8192);
        var root = document.RootElement;
        var operation = StrictJson.String(root, "operation");
        string[] commonFields =
            ["commandId", "installationId", "commandSequence", "issuedUtc", "notAfterUtc", "operation"];
        // Each operation has its own exact field list, and an unknown operation is refused before
        // any other field is read.
        var fields = operation switch
        {
            "updateAuthority" => commonFields.Concat(["version", "notBeforeUtc", "liveWindows"]).ToArray(),
            "updateNow" => commonFields.Concat(["version"]).ToArray(),
            "holdUpdates" or "releaseHold" => commonFields,
            "quarantineAppVersion" => commonFields.Concat(["appVersion", "reason"]).ToArray(),
            "returnToPreviousGateway" => commonFields.Concat(["migrationId", "issuedByClinicAdmin"]).ToArray(),
            "retireLegacyGateway" => commonFields.Concat(["migrationId", "clinicId", "legacyGatewayId", "revokedUtc"]).ToArray(),
            _ => throw new UpdateRefused("trustRefused"),
        };
        StrictJson.Fields(root, fields);
        var sequence = root.GetProperty("commandSequence");
        // The sequence must be a JSON integer that fits Int64 and is at least 1, so 0 or 1.5 is
        // refused.
        if (sequence.ValueKind != JsonValueKind.Number
            || !sequence.TryGetInt64(out var commandSequence)
            || commandSequence <= 0)
            throw new UpdateRefused("trustRefused");
        var issued = Utc(root, "issuedUtc");
        var notAfter = Utc(root, "notAfterUtc");
        // The expiry must come 1 to 900 seconds after issue; issued 12:00:00 with notAfter
        // 12:15:01 is 901 seconds and is refused.
        if (notAfter <= issued || notAfter - issued > TimeSpan.FromSeconds(900))
            throw new UpdateRefused("authorityStale");

        var version = operation is "updateAuthority" or "updateNow"
            ? Versions.App(StrictJson.String(root, "version")) : null;
        // A quarantine command reuses the version slot for the quarantined app version.
        if (operation == "quarantineAppVersion")
            version = Versions.App(StrictJson.String(root, "appVersion"));
        var notBefore = operation == "updateAuthority" ? Utc(root, "notBeforeUtc") : (DateTimeOffset?)null;
        // For operations other than updateAuthority notBefore is null, and lifted comparisons with
        // null are false, so this check is skipped.
        if (notBefore < issued || notBefore > notAfter)
            throw new UpdateRefused("trustRefused");

        var liveWindows = new List<LiveWindow>();
        if (operation == "updateAuthority")
        {
            var windows = root.GetProperty("liveWindows");
            // At most 8 windows are allowed, and an empty array passes.
            if (windows.ValueKind != JsonValueKind.Array || windows.GetArrayLength() > 8)
                throw new UpdateRefused("trustRefused");
            foreach (var window in windows.EnumerateArray())
            {
                StrictJson.Fields(window, ["startUtc", "endUtc"]);
                var start = Utc(window, "startUtc");
                var end = Utc(window, "endUtc");
                if (end <= start) throw new UpdateRefused("trustRefused");
                // Only a window's end is bounded against issue time, so its start may lie before
                // issuedUtc.
                if (end - issued > TimeSpan.FromDays(MaxWindowDays))
                    throw new UpdateRefused("trustRefused");
                liveWindows.Add(new(start, end));
            }
        }
        if (operation == "returnToPreviousGateway")
        {
            var admin = root.GetProperty("issuedByClinicAdmin");
            // Only the JSON literal true passes; the string "true" is refused.
            if (admin.ValueKind != JsonValueKind.True) throw new UpdateRefused("trustRefused");
        }
        var retiredClinic = operation == "retireLegacyGateway" ? PositiveId(root, "clinicId") : (int?)null;
        var retiredGateway = operation == "retireLegacyGateway" ? PositiveId(root, "legacyGatewayId") : (int?)null;
        var revoked = operation == "retireLegacyGateway" ? Utc(root, "revokedUtc") : (DateTimeOffset?)null;
        var appReason = operation == "quarantineAppVersion"
            ? StrictJson.String(root, "reason") : null;
        // A quarantine reason must be non-empty and at most 128 characters.
        if (appReason is not null and ("" or { Length: > 128 }))
            throw new UpdateRefused("trustRefused");
        var command = new DeviceCommand(Id(root, "commandId"), Id(root, "installationId"),
            commandSequence, issued, notAfter, operation, version, notBefore,
            liveWindows.AsReadOnly(),
            operation is "returnToPreviousGateway" or "retireLegacyGateway" ? Id(root, "migrationId") : null,
            appReason, retiredClinic, retiredGateway, revoked);
        return new VerifiedCommand(command);
    }

    internal static Guid Id(JsonElement element, string field)
    {
        // Only the hyphenated 36-character "D" form parses, and the all-zero Guid is refused.
        if (!Guid.TryParseExact(StrictJson.String(element, field), "D", out var id) || id == Guid.Empty)
            throw new UpdateRefused("trustRefused");
        return id;
    }

    internal static DateTimeOffset Utc(JsonElement element, string field)
    {
        var value = element.GetProperty(field);
        // The offset must be zero, so a timestamp with "+02:00" is refused even when it names a
        // valid instant.
        if (value.ValueKind != JsonValueKind.String || !value.TryGetDateTimeOffset(out var date)
            || date.Offset != TimeSpan.Zero)
            throw new UpdateRefused("trustRefused");
        return date;
    }

    internal static int PositiveId(JsonElement element, string field)
    {
        var value = element.GetProperty(field);
        // Accepts integers from 1 up to Int32.MaxValue only.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var id) || id <= 0)
            throw new UpdateRefused("trustRefused");
        return id;
    }
}

public sealed record AuthorityReceipt(VerifiedCommand Command, ulong RoleAge, ulong ReadAt, Guid BootId);

public static class CommandFreshness
{
    public static readonly TimeSpan DateResolution = TimeSpan.FromSeconds(1);

    public static DateTimeOffset Require(
        AuthorityReceipt receipt,
        CloudTimeSample sample,
        IBootClock clock,
        Guid installationId,
        long lastAppliedSequence)
    {
        var command = receipt.Command.Value;
        var now = clock.Milliseconds;
        if (command.InstallationId != installationId)
            throw new UpdateRefused("trustRefused");
        if (command.CommandSequence <= lastAppliedSequence)
            throw new UpdateRefused("authorityStale");
        // Boot-clock milliseconds are only comparable within one boot, and a reading earlier than
        // ReadAt or ReceivedAt means the values cannot be ordered.
        if (receipt.BootId != clock.BootId || sample.BootId != clock.BootId
            || now < receipt.ReadAt || now < sample.ReceivedAt)
            throw new UpdateRefused("authorityStale");
        // Compare by subtraction so the sum cannot wrap; the role age is capped at 15 minutes.
        var elapsed = now - receipt.ReadAt;
        // With RoleAge 600_000 only 300_000 ms remain, so an elapsed time of 300_001 is refused.
        if (receipt.RoleAge > 900_000 || elapsed > 900_000 - receipt.RoleAge)
            throw new UpdateRefused("authorityStale");
        // A cloud time sample received more than two minutes ago is refused.
        if (now - sample.ReceivedAt > 120_000)
            throw new UpdateRefused("authorityStale");
        // Trusted time is the sample's UTC plus the milliseconds since it arrived; a 12:00:00
        // sample received 30_000 ms ago gives 12:00:30.
        var trusted = sample.Utc.AddMilliseconds(checked((long)(now - sample.ReceivedAt)));
        // Widen the current time by one resolution step so an authority issued
        // within the same second is accepted.
        var eligibleAt = trusted + DateResolution;
        // A missing NotBeforeUtc falls back to IssuedUtc, and the widened time also requires
        // trusted time to be at least one second before NotAfterUtc.
        if (eligibleAt < command.IssuedUtc
            || eligibleAt < (command.NotBeforeUtc ?? command.IssuedUtc)
            || eligibleAt > command.NotAfterUtc)
            throw new UpdateRefused("authorityStale");
        return trusted;
    }

    public static void RequireSafeWindow(DateTimeOffset now, int budgetSeconds,
        IReadOnlyList<LiveWindow> windows)
    {
        // The budget must lie between 20 and 60 minutes.
        if (budgetSeconds is < 1200 or > 3600) throw new UpdateRefused("incompatible");
        // Any window touching the span from now to now plus the budget refuses with liveSale.
        if (Overlaps(now, budgetSeconds, windows)) throw new UpdateRefused("liveSale");
    }

    public static DateTimeOffset? HeldUntil(DateTimeOffset now, int budgetSeconds,
        IReadOnlyList<LiveWindow> windows)
    {
        DateTimeOffset? releaseAt = null;
        // If now is already clear, the loop breaks at once and null is returned.
        var candidate = now;
        // Every pass either reports no overlap or continues from a later end date,
        // so at most N+1 passes are needed.
        for (var iterations = 0; iterations <= windows.Count; iterations++)
        {
            if (!Overlaps(candidate, budgetSeconds, windows)) break;
            // Jumps to one second after the latest end among overlapping windows; window 10:00 to
            // 10:30, now 09:50, budget 1200 s gives 10:30:01.
            candidate = windows
                .Where(w => w.StartUtc <= candidate.AddSeconds(budgetSeconds) && w.EndUtc >= candidate)
                .Max(w => w.EndUtc) + DateResolution;
            releaseAt = candidate;
        }
        return releaseAt;
    }

    /// <summary>
    /// Both comparisons are inclusive, so a window ending exactly at now still overlaps.
    /// </summary>
    public static bool Overlaps(DateTimeOffset now, int budgetSeconds,
        IReadOnlyList<LiveWindow> windows)
        => windows.Any(w => w.StartUtc <= now.AddSeconds(budgetSeconds) && w.EndUtc >= now);
}

public sealed record CommandLedger(
    long LastAppliedSequence,
    bool Held,
    string[] AppQuarantinedVersions,
    string[]? AppQuarantineOverflow = null,
    LegacyRetirementCommand? PendingRetirement = null,
    LegacyRetirementReport? LastRetirement = null)
{
    public const int MaxOverflow = 56;
    /// <summary>
    /// Combines both lists and treats a null overflow list as empty; JsonIgnore keeps this computed
    /// list out of the serialized ledger.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<string> EnforcedAppQuarantine
        => [.. AppQuarantinedVersions, .. AppQuarantineOverflow ?? []];
}
