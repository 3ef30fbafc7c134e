using System.Security.Cryptography;

namespace TerminalManager.Services.KeePass.Crypto;

/// <summary>
/// The AES key transformation of KeePass 1.x and KDBX: the 32-byte composite key is encrypted
/// with AES-256-ECB under the seed, round after round, then hashed with SHA-256.
/// </summary>
internal static class AesKdf
{
    /// <summary>Rounds run between two looks at the cancellation token.</summary>
    private const ulong RoundsPerCheck = 1 << 16;

    public static byte[] Transform(byte[] composite, byte[] seed, ulong rounds, CancellationToken cancellation = default)
    {
        if (composite.Length != 32) throw new ArgumentException("The composite key is 32 bytes.", nameof(composite));
        if (seed.Length != 32) throw new KeePassFormatException("AES-KDF seed is not 32 bytes.");
        var block = (byte[])composite.Clone();
        try
        {
            using var aes = Aes.Create();
            aes.Key = seed;
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            using var encryptor = aes.CreateEncryptor();
            for (ulong done = 0; done < rounds;)
            {
                cancellation.ThrowIfCancellationRequested();
                ulong batch = Math.Min(RoundsPerCheck, rounds - done);
                for (ulong i = 0; i < batch; i++)
                    encryptor.TransformBlock(block, 0, 32, block, 0);
                done += batch;
            }
            return SHA256.HashData(block);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(block);
        }
    }
}
