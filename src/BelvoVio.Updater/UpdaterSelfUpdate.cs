/*
 * Replaces the updater through two slots, "a" and "b". PrepareAsync requires a strictly newer
 * version, admits the image into the inactive slot and checks its hash. It then sets and reads
 * back an image-and-revert action targeting that slot, with the current slot as fallback. Refusals
 * throw UpdateRefused("trustRefused"). ConfirmAsync returns false on any failure.
 */
namespace BelvoVio.Updater;

/// <summary>Contract: inactive admission + image-and-revert command.</summary>
public static class UpdaterSelfUpdate
{
    public static readonly TimeSpan HealthDeadline = TimeSpan.FromSeconds(120);

    public static async Task PrepareAsync(
        IUpdaterSlots slots, VerifiedAppInventory inventory, CancellationToken ct)
    {
        var old = slots.Current;
        // Only the exact strings "a" and "b" pass; null or any other value is refused.
        if (old is not ("a" or "b"))
            throw new UpdateRefused("trustRefused");
        // Replacement advances only with a strictly newer updater version.
        if (Versions.Engine(inventory.Updater.Version)
            <= Versions.Engine(slots.CurrentVersion))
            throw new UpdateRefused("trustRefused");
        // For example, current "b" gives next "a".
        var next = old == "a" ? "b" : "a";
        // The hash returned by admission must equal the inventory's Sha256 string exactly.
        if (await slots.AdmitInactiveAsync(inventory, ct)
            != inventory.Updater.Sha256)
            throw new UpdateRefused("trustRefused");
        slots.SetImageAndRevertAction(next, old);
        slots.RequireImageAndRevertReadback(next, old);
    }

    /// <summary>Healthy within the deadline: restart action only, readback, then
    /// commit; otherwise false.</summary>
    public static async Task<bool> ConfirmAsync(
        IUpdaterSlots slots, Func<CancellationToken, Task> health,
        CancellationToken ct, TimeProvider? time = null)
    {
        using var timeout = new CancellationTokenSource(HealthDeadline, time ?? TimeProvider.System);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            // WaitAsync makes the deadline hold even if the health check ignores its token.
            await health(deadline.Token).WaitAsync(deadline.Token);
            slots.SetRestartOnlyAndClearRevert();
            slots.RequireRestartOnlyReadback();
            slots.CommitHealthy();
            return true;
        }
        catch
        {
            // Timeout, caller cancellation, health failure and readback failure all end here as
            // false.
            return false;
        }
    }
}
