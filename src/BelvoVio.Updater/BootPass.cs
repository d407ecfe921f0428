/*
 * Runs boot-time recovery bounded by a 120-second limit or caller cancellation, then records a
 * single BootPass for the current boot and marks the platform running. While recovery runs, a
 * background loop reports start-pending progress to the platform every 10 seconds. Recovery
 * happens only when the platform reports it is needed: the role is stopped, then the journal is
 * reconciled. Any failure sets the result to "recoveryRequired" instead of propagating. The
 * progress loop is stopped and awaited before the commit, so no progress report follows
 * CommitBootPass.
 */
namespace BelvoVio.Updater;

/// <summary>Committed only after bounded recovery admits to steady state.</summary>
public sealed record BootPass(Guid BootId, string Result);

public static class BootRecovery
{
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(120);

    /// <summary>Contract: reconcile → commit boot pass exactly once → Running.</summary>
    public static async Task RunAsync(
        IBootRecoveryPlatform platform, IBootClock clock,
        CancellationToken ct, TimeProvider? time = null)
    {
        // The supplied TimeProvider, when given, drives both this deadline and the progress timer,
        // so both run on one clock.
        using var deadline = new CancellationTokenSource(Limit, time ?? TimeProvider.System);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        var result = "ok";
        // Constant 30s wait hint; the checkpoint advances once per progress tick.
        var checkpoint = 1;
        platform.StartPending(checkpoint, 30000);
        using var progressCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(limit.Token);
        // Started with CancellationToken.None so the task always exists to be awaited in finally.
        // It ends only when progressCancellation fires, which also follows the limit. The
        // checkpoint is 1 at start, 2 after 10 s, 3 after 20 s.
        var progress = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10), time ?? TimeProvider.System);
            try
            {
                while (await timer.WaitForNextTickAsync(progressCancellation.Token))
                    platform.StartPending(++checkpoint, 30000);
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
        try
        {
            // When no recovery is needed, the result stays "ok".
            if (platform.RecoveryNeeded)
            {
                await platform.StopRoleAndWaitForExitAsync(limit.Token);
                await platform.ReconcileVerifiedJournalAsync(limit.Token);
            }
        }
        catch
        {
            // This also catches the timeout: a reconcile still running at 120 s throws a
            // cancellation here, and the boot pass is still committed.
            result = "recoveryRequired";
        }
        finally
        {
            // Cancelling first is required; otherwise awaiting progress would block until the
            // limit expired.
            await progressCancellation.CancelAsync();
            await progress;
        }

        // Bounded recovery and one boot pass precede Running.
        platform.CommitBootPass(new BootPass(clock.BootId, result));
        platform.Running();
    }
}
