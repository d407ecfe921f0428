namespace BelvoVio.Venue.Sync;

/// <summary>Download closed family: the classifier
/// is a total switch over causes, so a new failure shape must update one
/// family rather than a scattered `when` clause; the payload (transport type,
/// URI, ETag) stays on the value, the cause here is the compatibility signal.</summary>
public enum DownloadFailure
{
    /// <summary>
    /// Other is the first member, so the value 0 means an unclassified failure.
    /// </summary>
    Other, TimeoutIdle, TimeoutTtfb, TimeoutTotal,
    RefusedHeaders, RefusedOrigin, HttpStatus,
    AuthorizationWindow, AuthorizeStatus, AuthorizeTimeout, AuthorizeThrottled,
    AuthorizeBatchRejected, AuthorizeUnavailable, AuthorizeDenied,
    Length, Hash, Signature, AuthorizationMismatch, AuthorizationMalformed,
    Transport, TimeoutConnect, AuthorizeTransport, FeedSnapshotRequired, UpgradeRequired,
    None = Other,
}

/// <summary>The two retryable 429/5xx holds (§16.5) differ only by decision
/// copy; one exception shape carries the cause.</summary>
public enum DownloadHoldCause { Throttled, ServerError }
