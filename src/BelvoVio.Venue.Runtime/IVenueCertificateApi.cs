/*
 * Declares reading the certificate status and submitting a PEM signing request, both
 * asynchronously.
 */
namespace BelvoVio.Venue.Runtime;

internal interface IVenueCertificateApi
{
	Task<VenueCertificateStatus> ReadAsync(CancellationToken cancellation);
	Task<VenueCertificateStatus> SubmitAsync(string csrPem, CancellationToken cancellation);
}
