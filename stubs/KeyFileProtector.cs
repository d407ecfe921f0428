// Stand-in for Windows DPAPI (machine scope, purpose as entropy) on machines without it: AES-256-GCM
// under a random key kept in a key file in the data dir (created once, owner-only), with the
// purpose bytes as associated data, so a value sealed for one purpose never opens under another.
using System.Security.Cryptography;
using BelvoVio.Server.Core.Security;
using BelvoVio.Venue.Pairing;
using BelvoVio.Venue.Runtime;

namespace BelvoVio.Server.Stubs;

public sealed class KeyFileProtector : IMachineSecretProtector, IEnrollmentProtector, IVenueSecretProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly byte[] key;

    public KeyFileProtector(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "machine.key");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(dataDirectory);
            var created = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var file = new FileStream(created, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write,
                UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
            {
                file.Write(RandomNumberGenerator.GetBytes(32));
                file.Flush(flushToDisk: true);
            }
            // Two first starts racing: the first key to land wins and the other is dropped.
            try { File.Move(created, path); }
            catch (IOException) when (File.Exists(path)) { File.Delete(created); }
        }
        key = File.ReadAllBytes(path);
        if (key.Length != 32) throw new CryptographicException("The machine key file is damaged.");
    }

    public byte[] Protect(byte[] plaintext, byte[] purpose)
    {
        var sealedBytes = new byte[NonceSize + TagSize + plaintext.Length];
        var nonce = sealedBytes.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize), purpose);
        return sealedBytes;
    }

    public byte[] Unprotect(byte[] ciphertext, byte[] purpose)
    {
        if (ciphertext.Length < NonceSize + TagSize) throw new CryptographicException("The protected value is too short.");
        var plain = new byte[ciphertext.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(ciphertext.AsSpan(0, NonceSize), ciphertext.AsSpan(NonceSize + TagSize),
            ciphertext.AsSpan(NonceSize, TagSize), plain, purpose);
        return plain;
    }
}
