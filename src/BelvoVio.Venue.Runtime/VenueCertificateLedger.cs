namespace BelvoVio.Venue.Runtime;

/// <summary>
/// Pure ACME-policy arithmetic: per-name order spacing, the rolling name cap,
/// and ledger pruning.
/// </summary>
internal static class VenueCertificateLedger
{
    internal static readonly TimeSpan PerNameSpacing = TimeSpan.FromHours(34);
    internal static readonly TimeSpan NameWindow = TimeSpan.FromDays(7);
    internal static readonly TimeSpan Retention = TimeSpan.FromDays(8);
    internal const int NamesPerWindow = 3;

    internal static void Require(VenueCertificateRecord record)
    {
        // Rejects any record that breaks the stored shape. ChainPem, DnsName and Spki are either
        // all present or all absent, and the attempt list holds no more than 64 entries.
        if (record.V != 1 || record.InstallationId == Guid.Empty
            || record.Attempts is null || record.Attempts.Count > 64
            || (record.ChainPem is null) != (record.DnsName is null)
            || (record.ChainPem is null) != (record.Spki is null)
            || record.DnsName is not null
            && !VenueCertificateMaterial.IsChannelName(record.DnsName)
            || record.Spki is not null && !IsSpki(record.Spki)
            || record.ChainPem?.Length > 65_536
            || record.Attempts.Any(a => a is null
                || !VenueCertificateMaterial.IsChannelName(a.DnsName)
                || !IsSpki(a.Spki) || a.AtUnixMilliseconds <= 0
                || !VenueCertificateAttempt.Outcomes.Contains(a.Outcome)))
            throw new VenueRuntimeRefusal();
    }

    /// <summary>
    /// An SPKI value here is exactly 64 lowercase hex characters. Uppercase hex is refused.
    /// </summary>
    private static bool IsSpki(string value) =>
        value.Length == 64 && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Earliest time an order for <paramref name="dnsName"/> may be submitted. Counted
    /// attempts for the same name are spaced by <see cref="PerNameSpacing"/>, a
    /// future-dated attempt holds the slot until it has passed by that spacing, and a
    /// name without a recent attempt waits while <see cref="NamesPerWindow"/> other
    /// names were ordered within <see cref="NameWindow"/>.
    /// </summary>
    internal static DateTimeOffset NextSubmission(IReadOnlyList<VenueCertificateAttempt> attempts,
        string dnsName, DateTimeOffset now)
    {
        // Only attempts flagged Counts affect spacing or the cap. Other outcomes are ignored
        // entirely.
        var counted = attempts.Where(a => a.Counts).ToArray();
        var next = now;
        foreach (var previous in counted)
        {
            var at = DateTimeOffset.FromUnixTimeMilliseconds(previous.AtUnixMilliseconds);
            // The host clock regressed across an order the previous run persisted.
            // Hold the spacing slot until local time catches up.
            if (at > now) next = Max(next, at + PerNameSpacing);
            else if (previous.DnsName == dnsName && now < at + PerNameSpacing)
                next = Max(next, at + PerNameSpacing);
        }
        // Holds the latest counted time of each other name ordered within the window, oldest
        // first, with one entry per name.
        var times = counted
            .Where(a => a.DnsName != dnsName
                && DateTimeOffset.FromUnixTimeMilliseconds(a.AtUnixMilliseconds) > now - NameWindow)
            .GroupBy(a => a.DnsName)
            .Select(g => DateTimeOffset.FromUnixTimeMilliseconds(g.Max(a => a.AtUnixMilliseconds)))
            .OrderBy(time => time).ToArray();
        // The cap applies only when this name has no counted attempt inside the window. Waiting
        // until the third most recent name ages out frees a slot. Example: other names last
        // ordered at days 1, 2 and 3, with now at day 4, gives next at day 1 + 7 = day 8.
        if (counted.All(a => a.DnsName != dnsName
                || DateTimeOffset.FromUnixTimeMilliseconds(a.AtUnixMilliseconds) <= now - NameWindow)
            && times.Length >= NamesPerWindow)
            next = Max(next, times[^NamesPerWindow] + NameWindow);
        // Never earlier than now.
        return next;
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    internal static List<VenueCertificateAttempt> Prune(
        IEnumerable<VenueCertificateAttempt> attempts, DateTimeOffset now) =>
        attempts.Where(a => DateTimeOffset.FromUnixTimeMilliseconds(a.AtUnixMilliseconds) > now - Retention)
            .TakeLast(63).ToList();
}
