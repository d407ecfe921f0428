/*
 * Declares purpose-bound byte protection and unprotection, plus outcomes for choosing an adapter.
 */
namespace BelvoVio.Venue.Runtime;

internal interface IVenueSecretProtector
{
	byte[] Protect(byte[] plain, byte[] purpose);
	byte[] Unprotect(byte[] encrypted, byte[] purpose);
}

internal enum VenueNicOutcome
{
	Selected,
	NoPrivateAdapter,
	Ambiguous,
	PinnedUnavailable
}
