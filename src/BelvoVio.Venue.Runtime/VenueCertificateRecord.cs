namespace BelvoVio.Venue.Runtime;

/// <summary>
/// The stored certificate state of one installation: the served chain with the name and key it was
/// issued for (all three or none), and the order ledger.
/// </summary>
internal sealed record VenueCertificateRecord(int V, Guid InstallationId, string? ChainPem, string? DnsName,
    string? Spki, IReadOnlyList<VenueCertificateAttempt> Attempts);

/// <summary>
/// One certificate order. It is written as "intent" before it is sent and resolved to "submitted" when
/// the cloud took it or "refused" when it did not.
/// </summary>
internal sealed record VenueCertificateAttempt(string DnsName, string Spki, long AtUnixMilliseconds, string Outcome)
{
    internal static readonly string[] Outcomes = ["intent", "submitted", "refused"];

    /// <summary>An intent never answered may have reached the cloud, so it counts like a submitted order.</summary>
    internal bool Counts => Outcome != "refused";
}

/// <summary>The certificate state a read or submit reports; the chain comes with Issued.</summary>
internal sealed record VenueCertificateStatus(VenueCertificatePhase Phase, string? ChainPem = null,
    TimeSpan? RetryAfter = null);
