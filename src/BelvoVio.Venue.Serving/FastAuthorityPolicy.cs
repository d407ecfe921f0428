namespace BelvoVio.Venue.Serving;

/// <summary>
/// The desired state's fast authority block: how often the authority feed is read, how long one
/// read may take, how old an Operational snapshot may grow before serving refuses, and whether the
/// feed must confirm access coverage.
/// </summary>
public sealed class FastAuthorityPolicy
{
    /// <summary>
    /// No snapshot may be older than the 45 seconds the feed reader and serving allow without a policy.
    /// </summary>
    public const int MaximumFreshnessMilliseconds = 45000;

    FastAuthorityPolicy(TimeSpan interval, TimeSpan readDeadline, TimeSpan freshness, bool requireCoverage)
    {
        Interval = interval;
        ReadDeadline = readDeadline;
        Freshness = freshness;
        RequireCoverage = requireCoverage;
    }

    public TimeSpan Interval { get; }
    public TimeSpan ReadDeadline { get; }
    public TimeSpan Freshness { get; }
    public bool RequireCoverage { get; }

    /// <summary>
    /// Null when a value is out of range: the interval 1 to 30 s, the read deadline 1 to 30 s, and a
    /// freshness of at most 45 s that still covers one interval plus one read, so a snapshot read on
    /// time stays fresh until the next read lands.
    /// </summary>
    public static FastAuthorityPolicy? TryCreate(int pollMs, int readDeadlineMs, int freshnessMs, bool requireCoverage) =>
        pollMs is >= 1000 and <= 30000 && readDeadlineMs is >= 1000 and <= 30000
        && freshnessMs >= pollMs + readDeadlineMs && freshnessMs <= MaximumFreshnessMilliseconds
            ? new(TimeSpan.FromMilliseconds(pollMs), TimeSpan.FromMilliseconds(readDeadlineMs), TimeSpan.FromMilliseconds(freshnessMs), requireCoverage)
            : null;
}
