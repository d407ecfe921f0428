/*
 * Serializes updater commands against a persisted ledger. Each public method takes one shared
 * semaphore, reads the ledger snapshot, derives a new state with a `with` copy and commits it, so
 * concurrent read-modify-write cycles cannot interleave. ConsumeAsync checks a receipt against
 * cloud time, the boot clock, the installation id and the last applied sequence. It then applies
 * hold, release, quarantine or retirement effects and records the new sequence.
 * SettleRetirementAsync later clears the pending retirement that ConsumeAsync stored and records
 * the report.
 */
using BelvoVio.Server.Installation;
using BelvoVio.Server.Core;

namespace BelvoVio.Updater;

public sealed class CommandDispatcher(ICommandLedger ledger, IBootClock clock, IUpdaterCloudTime cloudTime, Guid installationId)
{
    /// <summary>
    /// Count 1 makes this a mutual-exclusion lock shared by both methods; it is released in
    /// finally, so an exception from the ledger or a refusal never leaves it taken.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);

    /// Removes the pending retirement only when it matches the command that was acted on.
    public async Task SettleRetirementAsync(LegacyRetirementCommand acted,
        LegacyRetirementReport report, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var current = ledger.Read();
            // If a newer retirement command replaced the pending one after acted was read, the
            // newer one is kept, while the report is recorded either way.
            ledger.Commit(current with
            {
                PendingRetirement = current.PendingRetirement == acted ? null : current.PendingRetirement,
                LastRetirement = report
            });
        }
        finally { gate.Release(); }
    }

    /// Returns the trusted cloud time only after the latest installation-scoped sequence commits.
    public async Task<DateTimeOffset> ConsumeAsync(AuthorityReceipt receipt, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // Cloud time and the ledger are read inside the gate, so the freshness check and the
            // later commit work from one snapshot.
            var cloudNow = await cloudTime.ReadAsync(ct);
            var ledgerState = ledger.Read();
            var trustedNow = CommandFreshness.Require(receipt, cloudNow, clock, installationId,
                ledgerState.LastAppliedSequence);
            var command = receipt.Command!.Value;

            // Refusals throw before Commit, so a refused update leaves the sequence and every
            // ledger field unchanged.
            if (command.Operation is "updateAuthority" or "updateNow")
            {
                if (ledgerState.Held) throw new UpdateRefused("operatorHold");
                if (ledgerState.EnforcedAppQuarantine.Contains(command.Version!))
                {
                    throw new UpdateRefused("trustRefused");
                }
            }

            var held = command.Operation switch
            {
                "holdUpdates" => true,
                "releaseHold" => false,
                _ => ledgerState.Held
            };
            var quarantine = ledgerState.AppQuarantinedVersions;
            var quarantineOverflow = ledgerState.AppQuarantineOverflow;
            if (command.Operation == "quarantineAppVersion" &&
                !quarantine.Contains(command.Version!) &&
                !(quarantineOverflow ?? []).Contains(command.Version!))
            {
                // Example: with eight versions already quarantined, a ninth new version goes to
                // overflow instead, which keeps its last 55 entries plus the new one (at most 56),
                // and updates are forced on hold.
                if (quarantine.Length >= 8)
                {
                    held = true;
                    quarantineOverflow = [.. (quarantineOverflow ?? [])
                        .TakeLast(55), command.Version!];
                }
                else quarantine = [.. quarantine, command.Version!];
            }
            var retire = command.Operation == "retireLegacyGateway"
                ? new LegacyRetirementCommand(command.MigrationId!.Value,
                    command.ClinicId!.Value, command.LegacyGatewayId!.Value,
                    command.RevokedUtc!.Value)
                : ledgerState.PendingRetirement;

            // Every accepted command, including one with no other effect, advances
            // LastAppliedSequence.
            ledger.Commit(ledgerState with
            {
                LastAppliedSequence = command.CommandSequence!,
                Held = held,
                AppQuarantinedVersions = quarantine,
                AppQuarantineOverflow = quarantineOverflow,
                PendingRetirement = retire
            });
            return trustedNow;
        }
        finally { gate.Release(); }
    }
}

/// <summary>
/// Reason carries the refusal code, also used as the exception message, such as operatorHold or
/// trustRefused.
/// </summary>
public sealed class UpdateRefused : Exception
{
    public UpdateRefused(string reason) : base(reason) { Reason = reason; }
    public string Reason { get; }
}
