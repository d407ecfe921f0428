/*
 * Declares an etag-keyed asynchronous desired-state read, plus a separate enum of desired-state
 * phases.
 */
namespace BelvoVio.Venue.Runtime;

internal interface IVenueDesiredStateSource
{
	Task<VenueDesiredStateReply> ReadAsync(string etag, CancellationToken cancellation);
}

internal enum VenueDesiredPhase
{
	Unknown,
	Waiting,
	Current,
	Stale,
	CredentialRejected,
	Unavailable
}
