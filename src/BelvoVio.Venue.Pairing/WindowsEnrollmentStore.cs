using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace BelvoVio.Venue.Pairing;

/// <summary>
/// The production store: the durable store sealed with DPAPI (machine scope, the purpose as
/// entropy). Every path it touches must sit in the required enrollment directory and be no link.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsEnrollmentStore(PairingOptions options, Action requireEnrollmentDirectory,
    Func<Guid?> committedVenue)
    : DurableEnrollmentStore(options, new DpapiProtector(), path => Check(requireEnrollmentDirectory, path),
        committedVenue)
{
    private static void Check(Action requireEnrollmentDirectory, string path)
    {
        requireEnrollmentDirectory();
        if ((File.Exists(path) || Directory.Exists(path))
            && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
        {
            throw new PairingRefusal();
        }
    }

    private sealed class DpapiProtector : IEnrollmentProtector
    {
        public byte[] Protect(byte[] plaintext, byte[] purpose) =>
            ProtectedData.Protect(plaintext, purpose, DataProtectionScope.LocalMachine);

        public byte[] Unprotect(byte[] ciphertext, byte[] purpose) =>
            ProtectedData.Unprotect(ciphertext, purpose, DataProtectionScope.LocalMachine);
    }
}
