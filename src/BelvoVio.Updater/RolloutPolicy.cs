/*
 * Stateless boolean gates that decide when update authority may be issued and when an app may be
 * quarantined.
 */
namespace BelvoVio.Updater;

public static class RolloutPolicy
{
    public static bool MayIssueAuthority(bool targetIsPilot, bool matchingPilotHealthy, bool liveSale,
        bool forkSuspected, bool securityFix = false) => (!liveSale || securityFix) && !forkSuspected &&
        (targetIsPilot || matchingPilotHealthy);

    /// <summary>
    /// Needs human review or three distinct non-empty installation ids; Take(3) stops enumerating
    /// once three are found.
    /// </summary>
    public static bool MayQuarantineApp(IEnumerable<Guid> failedInstallations, bool humanReviewed)
        => humanReviewed || failedInstallations.Where(id => id != Guid.Empty).Distinct().Take(3).Count() >= 3;
}
