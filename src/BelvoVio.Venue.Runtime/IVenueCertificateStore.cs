/*
 * Declares synchronous loading and saving of a single certificate record.
 */
namespace BelvoVio.Venue.Runtime;

internal interface IVenueCertificateStore
{
	VenueCertificateRecord Load();
	void Save(VenueCertificateRecord record);
}
