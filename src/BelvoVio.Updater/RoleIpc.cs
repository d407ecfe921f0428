/*
 * Defines how the updater and the role talk: reading relayed commands, preparing for an update
 * within a time budget and live windows, and resuming.
 */
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using BelvoVio.Server.Installation;
using BelvoVio.Updater;

namespace BelvoVio.Updater;

#pragma warning disable CA1031

public sealed record RelayedCommand(byte[] SignedBytes, ulong RoleReceiptAgeMilliseconds);

public interface IRoleUpdateControl
{
    Task<IReadOnlyList<RelayedCommand>> ReadUpdateAuthorityAsync(CancellationToken cancellationToken);
    Task<string> PrepareForUpdateAsync(Guid attemptId, int applyBudgetSeconds, IReadOnlyList<LiveWindow> windows, DateTimeOffset cloudUtc, CancellationToken cancellationToken);
    Task ResumeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// By default, security-fix preparation forwards to ordinary update preparation, so
    /// implementers override it only to behave differently.
    /// </summary>
    Task<string> PrepareForSecurityFixAsync(Guid attemptId, int applyBudgetSeconds, IReadOnlyList<LiveWindow> windows, DateTimeOffset cloudUtc, CancellationToken cancellationToken) =>
        PrepareForUpdateAsync(attemptId, applyBudgetSeconds, windows, cloudUtc, cancellationToken);
}
