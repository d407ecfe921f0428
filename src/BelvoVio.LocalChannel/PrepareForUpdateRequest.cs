using System;

namespace BelvoVio.LocalChannel;

/// <summary>One mutating request in the bounded idle-point window (spec 10):
/// absent security-fix means the deferrable meaning, never a default to true.</summary>
public sealed record PrepareForUpdateRequest(Guid UpdateAttemptId, int ApplyBudgetSeconds, bool SecurityFix)
{
    /// <summary>
    /// A live sale holds the update only when it is not a security fix; a security fix proceeds
    /// regardless.
    /// </summary>
    public bool HoldsDuringLiveSale(bool liveSale) => liveSale && !SecurityFix;
}
