namespace BelvoVio.Venue.Runtime;

/// <summary>
/// A reply, file or value the venue runtime will not accept. Create serves where a refusal factory is
/// taken.
/// </summary>
internal sealed class VenueRuntimeRefusal() : Exception("venue-runtime-refused")
{
    internal static Exception Create() => new VenueRuntimeRefusal();
}

/// <summary>
/// A device API reply outside the caller's success set: its status, Retry-After, the error token of a
/// JSON error body, and the raw body of a 400.
/// </summary>
internal sealed class VenueApiStatus(int status, TimeSpan? retryAfter, string? error = null, byte[]? problem = null)
    : Exception("venue-api-status-" + status)
{
    internal int Status { get; } = status;
    internal TimeSpan? RetryAfter { get; } = retryAfter;
    internal string? Error { get; } = error;
    internal byte[]? Problem { get; } = problem;
}
