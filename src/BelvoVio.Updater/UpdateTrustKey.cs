/*
 * Pairs a key identifier and purpose with SubjectPublicKeyInfo bytes.
 */
namespace BelvoVio.Updater;
public sealed record UpdateTrustKey(string Kid, string Purpose, byte[] SubjectPublicKeyInfo);
