using System.Security.Cryptography;
using System.Text;
using TerminalManager.Services;

namespace TerminalManager.Tests.Import;

public class BackupSealTests
{
    [Fact]
    public void ASealedBackupOpensOnlyWithItsPasswordAndUntouched()
    {
        var plain = Encoding.UTF8.GetBytes("""{"clients":[{"name":"web1"}]}""");
        var (salt, nonce, tag, cipher) = CryptoEnvelope.Seal(plain, "backup pw 1");

        Assert.Equal(plain, CryptoEnvelope.Open(salt, nonce, tag, cipher, "backup pw 1", CryptoEnvelope.Iterations));
        Assert.ThrowsAny<CryptographicException>(() =>
            CryptoEnvelope.Open(salt, nonce, tag, cipher, "backup pw 2", CryptoEnvelope.Iterations));
        // Flipping one bit of the ciphertext must fail even with the right password, so the tag
        // covers the ciphertext.
        cipher[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() =>
            CryptoEnvelope.Open(salt, nonce, tag, cipher, "backup pw 1", CryptoEnvelope.Iterations));
    }
}
