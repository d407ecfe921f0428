/*
 * Protects and unprotects byte secrets, with each call taking a purpose value.
 */
namespace BelvoVio.Server.Core.Security;

public interface IMachineSecretProtector
{
    byte[] Protect(byte[] plaintext, byte[] purpose);
    byte[] Unprotect(byte[] ciphertext, byte[] purpose);
}
