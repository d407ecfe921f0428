/*
 * Lists certificate phases; Starting, the first member, is the default value.
 */
namespace BelvoVio.Venue.Runtime;

internal enum VenueCertificatePhase
{
	Starting,
	NoCertificate,
	Pending,
	Issued,
	CooldownRefused,
	CredentialRejected,
	NameRefused,
	Unavailable
}
