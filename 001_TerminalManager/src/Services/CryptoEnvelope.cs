using System.Security.Cryptography;

namespace TerminalManager.Services;

/// <summary>
/// The password seal of backups and snapshots: PBKDF2-SHA256 over a fresh 16-byte salt gives
/// an AES-256-GCM key; the file keeps salt, nonce, tag and cipher text beside the iteration count.
/// </summary>
public static class CryptoEnvelope
{
    /// <summary>The iteration count new seals use; the callers write the same number into their files.</summary>
    public const int Iterations = 600_000;
    private const int SaltBytes = 16;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public static (byte[] Salt, byte[] Nonce, byte[] Tag, byte[] CipherText) Seal(byte[] plain, string password)
    {
        ArgumentNullException.ThrowIfNull(plain);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        try
        {
            var cipher = new byte[plain.Length];
            var tag = new byte[TagBytes];
            using var gcm = new AesGcm(key, TagBytes);
            gcm.Encrypt(nonce, plain, cipher, tag);
            return (salt, nonce, tag, cipher);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>The plain bytes; <see cref="CryptographicException"/> for a wrong password or a changed file.</summary>
    public static byte[] Open(byte[] salt, byte[] nonce, byte[] tag, byte[] cipherText, string password, int iterations)
    {
        if (nonce.Length != NonceBytes || tag.Length != TagBytes)
            throw new CryptographicException("The sealed data is damaged.");
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
        try
        {
            var plain = new byte[cipherText.Length];
            using var gcm = new AesGcm(key, TagBytes);
            gcm.Decrypt(nonce, cipherText, tag, plain);
            return plain;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
