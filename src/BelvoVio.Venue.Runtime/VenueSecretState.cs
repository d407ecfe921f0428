/*
 * Defines secret states and registration outcomes, whose defaults are Absent and Registered.
 */
namespace BelvoVio.Venue.Runtime;

internal enum VenueSecretState { Absent, Current, Foreign }
internal enum VenueRegistrationOutcome
{
	Registered, NotListening, HealthFailed, InvalidSyncTime, Refused
}
