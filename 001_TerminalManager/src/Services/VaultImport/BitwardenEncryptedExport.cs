using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services.VaultImport;

/// <summary>
/// Reads an encrypted Bitwarden export — the JSON that "Export vault" writes when its format
/// is set to encrypted, and so this one is NOT what the unencrypted reader reads.
/// </summary>
/// <remarks>
/// The master key is derived from the password (PBKDF2 or Argon2id), HKDF expands it into the
/// encryption and MAC keys, and the data is AES-256-CBC, with its MAC checked before the decryption.
/// An unsupported KDF or cipher type is a clear message rather than "could not be read".
/// </remarks>
internal static class BitwardenEncryptedExport
{
    // Bounds on the file's own KDF parameters, so that an export cannot keep this reader busy
    // or make it take any amount of memory or threads.
    private const uint MaxPbkdf2Iterations = 10_000_000;
    private const uint MaxArgon2MemoryMib = 1024;
    private const uint MaxArgon2Iterations = 10;
    private const uint MaxArgon2Parallelism = 16;

    /// <summary>Decrypts; <see cref="VaultWrongPasswordException"/> on a bad password only, a damaged file is a <see cref="VaultFormatException"/>.</summary>
    public static string Decrypt(string text, string password, CancellationToken cancellation = default)
    {
        using var document = JsonDocument.Parse(text);
        JsonElement root = document.RootElement;

        // The salt is the UTF-8 of the JSON string, not decoded base64.
        byte[] salt = System.Text.Encoding.UTF8.GetBytes(Str(root, "salt"));
        if (salt.Length == 0)
            throw new VaultFormatException(
                "Bitwarden export: no salt.");
        // A missing or non-integer kdfType becomes -1, which DeriveMasterKey rejects as
        // unsupported.
        int kdf = Int(root, "kdfType", -1);
        int iterations = Int(root, "kdfIterations", 0);
        string validation = Str(root, "encKeyValidation_DO_NOT_EDIT");
        string data = Str(root, "data");
        if (validation.Length == 0 || data.Length == 0)
            throw new VaultFormatException(
                "Bitwarden export: no validation or data.");

        byte[] master = DeriveMasterKey(kdf, password, salt, iterations,
            Int(root, "kdfMemory", 0), Int(root, "kdfParallelism", 0), cancellation);
        byte[] encKey = HKDF.Expand(HashAlgorithmName.SHA256, master, 32, System.Text.Encoding.UTF8.GetBytes("enc"));
        byte[] macKey = HKDF.Expand(HashAlgorithmName.SHA256, master, 32, System.Text.Encoding.UTF8.GetBytes("mac"));
        // The master key is needed only to expand the two keys, so it is cleared before any MAC or
        // decryption can throw.
        CryptographicOperations.ZeroMemory(master);
        try
        {
            // The validation string is checked before the data, so a key that fails here means the
            // password is wrong, while a failure on the data below, with the right key, means the
            // file is damaged.
            if (!Verify(validation, macKey)) throw new VaultWrongPasswordException();
            // Nothing is decrypted until its MAC matches, so a tampered ciphertext never reaches
            // the AES padding check.
            if (!Verify(data, macKey))
                throw new VaultFormatException(
                    "Bitwarden export: the data's MAC does not match — the file is damaged.");
            byte[] plain = DecryptString(data, encKey);
            string decrypted = System.Text.Encoding.UTF8.GetString(plain);
            // The returned string cannot be cleared, but the byte copy of the plaintext can be.
            CryptographicOperations.ZeroMemory(plain);
            return decrypted;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encKey);
            CryptographicOperations.ZeroMemory(macKey);
        }
    }

    /// Rfc2898DeriveBytes.Pbkdf2 takes no cancellation, so a cancellable call runs it on a task over
    /// a copy of the password and stops waiting as soon as it is cancelled; the task zeroes its copy,
    /// and also the key when no one will take it.
    private static byte[] Pbkdf2Stoppable(byte[] password, byte[] salt, int iterations, CancellationToken cancellation)
    {
        // With a token that can never be cancelled, the call runs inline with no task and no copy.
        if (!cancellation.CanBeCanceled)
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
        cancellation.ThrowIfCancellationRequested();
        // The caller zeroes its password bytes as soon as this returns, which may be before an
        // abandoned task has finished, so the task works on a copy of its own.
        byte[] own = (byte[])password.Clone();
        // The task gets CancellationToken.None, so it always runs to its finally and zeroes its
        // copy, even after the caller has stopped waiting.
        return Task.Run(() =>
        {
            try
            {
                var k = Rfc2898DeriveBytes.Pbkdf2(own, salt, iterations, HashAlgorithmName.SHA256, 32);
                // after a cancellation no one takes the key from the task, so it is not left behind.
                if (cancellation.IsCancellationRequested) CryptographicOperations.ZeroMemory(k);
                return k;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(own);
            }
        }, CancellationToken.None).WaitAsync(cancellation).GetAwaiter().GetResult();
    }

    internal static byte[] DeriveMasterKey(int kdfType, string password, byte[] salt, int iterations, int memoryMib, int parallelism,
        CancellationToken cancellation = default)
    {
        byte[] pw = System.Text.Encoding.UTF8.GetBytes(password);
        try
        {
            switch (kdfType)
            {
                case 0:
                    // The check is done as uint, so a negative count fails as well as one above
                    // the cap.
                    if (iterations < 1 || (uint)iterations > MaxPbkdf2Iterations)
                        throw new VaultUnsupportedException(
                            $"PBKDF2 iterations {iterations}");
                    return Pbkdf2Stoppable(pw, salt, iterations, cancellation);

                case 1: // Argon2id over the SHA-256 of the salt
                    // the parameters come from the file, so they are bounded before any memory
                    // or thread is spent on them.
                    if (iterations < 1 || (uint)iterations > MaxArgon2Iterations ||
                        memoryMib < 1 || (uint)memoryMib > MaxArgon2MemoryMib ||
                        parallelism < 1 || (uint)parallelism > MaxArgon2Parallelism)
                        throw new VaultUnsupportedException(
                            $"Argon2id parameters ({iterations} iterations, {memoryMib} MiB, {parallelism} lanes)");
                    // The salt is hashed to 32 bytes first, so a salt of any length gives the same
                    // key size to Argon2.
                    byte[] saltKey = SHA256.HashData(salt);
                    // The memory is passed in KiB, so a file asking for 64 MiB gives 65536; with
                    // the 1024 MiB cap the largest value is 1048576, well inside uint.
                    return KeePass.Crypto.Argon2.Hash(KeePass.Crypto.Argon2Type.Argon2id, 0x13, pw, saltKey,
                        (uint)parallelism, (uint)(memoryMib * 1024), (uint)iterations, 32, default, default, cancellation);

                default:
                    throw new VaultUnsupportedException(
                        $"kdfType {kdfType}");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pw);
        }
    }

    // --- A "2.<iv>|<data>|<mac>" sealed string.

    private static (byte[] iv, byte[] data, byte[] mac) Parts(string sealed_)
    {
        int dot = sealed_.IndexOf('.');
        if (dot < 0)
            throw new VaultFormatException(
                "Bitwarden export: a sealed string without a type.");
        string type = sealed_[..dot];
        if (type != "2")
            throw new VaultUnsupportedException(
                $"cipher string type {type[..Math.Min(dot, 8)]}");
        string[] bits = sealed_[(dot + 1)..].Split('|');
        // Pieces after the third are ignored, and fewer than three is a damaged string.
        if (bits.Length < 3)
            throw new VaultFormatException(
                "Bitwarden export: a sealed string without a MAC.");
        try
        {
            return (Convert.FromBase64String(bits[0]), Convert.FromBase64String(bits[1]), Convert.FromBase64String(bits[2]));
        }
        catch (FormatException)
        {
            throw new VaultFormatException(
                "Bitwarden export: a sealed string that is not base64.");
        }
    }

    /// The MAC is the HMAC of the iv and the data, as the spec orders it.
    private static bool Verify(string sealed_, byte[] macKey)
    {
        (byte[] iv, byte[] data, byte[] mac) = Parts(sealed_);
        // The HMAC input is the iv followed by the data, with nothing in between.
        var over = new byte[iv.Length + data.Length];
        iv.CopyTo(over, 0);
        data.CopyTo(over, iv.Length);
        byte[] expected = HMACSHA256.HashData(macKey, over);
        // The comparison takes the same time wherever the bytes differ, and a MAC of the wrong
        // length is simply unequal.
        return CryptographicOperations.FixedTimeEquals(expected, mac);
    }

    private static byte[] DecryptString(string sealed_, byte[] encKey)
    {
        (byte[] iv, byte[] data, _) = Parts(sealed_);
        // AES-CBC needs a 16-byte IV; a wrong length is reported as damage, not as a library
        // error.
        if (iv.Length != 16)
            throw new VaultFormatException(
                "Bitwarden export: a sealed string with an IV that is not 16 bytes.");
        using var aes = Aes.Create();
        aes.Key = encKey;
        try { return aes.DecryptCbc(data, iv, PaddingMode.PKCS7); }
        catch (CryptographicException) // a block that is not a whole number of them, a padding that is not right
        {
            throw new VaultFormatException(
                "Bitwarden export: the data does not decrypt — the file is damaged.");
        }
    }

    private static int Int(JsonElement root, string name, int fallback)
    {
        // A number that does not fit in an int, or a fraction, also gives the fallback.
        return root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.Number
               && e.TryGetInt32(out int v) ? v : fallback;
    }

    private static string Str(JsonElement root, string name)
    {
        // A missing property, a null or a non-string all give an empty string, which the callers
        // treat as absent.
        return root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? "" : "";
    }
}
