using System;
using System.Security.Cryptography;
using System.Text;

namespace TerminalManager.Services;

// A master password can be forgotten, and the vault would then be lost with it. The recovery key is an extra way to unwrap the same
// database key: twenty random bytes a person writes down when the master password is set.
//
// The format is a line a person can read out: 32 base-32 characters keep the key (20 bytes is exactly 32 five-bit groups, so encoding it
// needs no padding), a 4-character check lets a wrong character be told apart from a key that simply is not this one, and nine groups of
// four separated by dashes follow the prefix. I, L, O and U are left out of the alphabet, and I, L and O typed back are read as 1 and 0,
// so that handwriting is not guessed at.
//
// The check is not there to stop anyone typing a key that looks right: it is only 20 bits, so a guessed key passes it about once in a
// million tries. It only tells a mistyped character from the right key.
public static class VaultRecoveryKey
{
    public const string Prefix = "BCM1";       // a person who finds the line can tell what it is without starting the program
    public const int KeyBytes = 20;            // 32 five-bit characters
    public const int Groups = 9;               // nine groups of four characters
    private const int BodyChars = 32;          // the key itself
    private const int CheckChars = 4;          // the check after the key
    /// <summary>
    /// 32 body characters and 4 check characters, so nine groups of four.
    /// </summary>
    private const int KeyChars = 36;
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";       // 32 characters, I, L, O and U taken out

    /// <summary>
    /// Changing this text changes every wrapping key, and keys written down earlier would no longer
    /// open their slot.
    /// </summary>
    public const string HkdfInfo = "FenneNex vault recovery v1";              // a version of the key stretching, so another one is another object
    public const string Method = "recovery";

    // The secret the recovery slot is bound to.
    public static SecretRef Binding => SecretRef.VaultWrap(Method, "v1");

    // The key a person writes down.
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(KeyBytes);

    // The prefix, then the 36 characters of key and check in groups of four, each after a dash.
    public static string Format(ReadOnlySpan<byte> key)
    {
        if (key.Length != KeyBytes) throw new ArgumentException($"A recovery key is {KeyBytes} bytes.", nameof(key));
        string code = Encode(key) + Check(key);
        // The capacity is exact: 4 + 36 + 9 dashes = 49 characters.
        var line = new StringBuilder(Prefix, Prefix.Length + KeyChars + Groups);
        for (int i = 0; i < KeyChars; i += 4) line.Append('-').Append(code, i, 4);
        return line.ToString();
    }

    // The typed line. false means the characters are not a well-formed key with a matching check.
    // The prefix is taken off if it is there.
    public static bool TryParse(string typed, out byte[] key)
    {
        key = Array.Empty<byte>();
        string text = Normalize(typed);
        // The prefix is only taken off when the length is exactly prefix plus key, so a
        // 36-character line that happens to start with those letters is still read as a key.
        if (text.Length == Prefix.Length + KeyChars && text.StartsWith(Prefix, StringComparison.Ordinal)) text = text.Substring(Prefix.Length);
        if (text.Length != KeyChars) return false;
        byte[] bytes = new byte[KeyBytes];
        bool done = false;
        try
        {
            int acc = 0, left = 0, written = 0;
            for (int i = 0; i < BodyChars; i++)
            {
                // A is 10 and Z is 31. Normalize has already turned I, L and O into 1 and 0, so
                // only U, or a character outside base-32, is refused here.
                int symbol = Alphabet.IndexOf(text[i]);
                if (symbol < 0) return false;
                // At most 12 bits are ever held, because after each byte is taken off fewer than 8
                // remain, so the int cannot overflow.
                acc = (acc << 5) | symbol;
                left += 5;
                if (left >= 8)
                {
                    left -= 8;
                    // 32 × 5 = 160 bits is exactly 20 bytes, so written ends at 20 with no bits
                    // left over.
                    bytes[written++] = (byte)(acc >> left);
                    acc &= (1 << left) - 1;
                }
            }
            ReadOnlySpan<char> check = text.AsSpan(BodyChars);
            // The check characters are checked against the alphabet first, so stray text is
            // reported as malformed even before the comparison.
            foreach (char symbol in check) if (Alphabet.IndexOf(symbol) < 0) return false;
            if (!check.SequenceEqual(Check(bytes))) return false;   // a wrong character, not a wrong key
            key = bytes;
            done = true;                                            // from here the bytes are the key's, and nothing must wipe them
            return true;
        }
        finally
        {
            if (!done) CryptographicOperations.ZeroMemory(bytes);   // a refused line leaves no partial key behind
        }
    }

    // The dashes and spaces written between groups are taken out, letters are made capitals, and I, L and O are read as 1 and 0.
    public static string Normalize(string typed)
    {
        // Null is read as empty, so TryParse refuses it by its length rather than throwing.
        var text = new StringBuilder((typed ?? "").Length);
        foreach (char ch in typed ?? "")
        {
            // Dashes and all whitespace are dropped anywhere, so groups may be typed with any
            // spacing or none.
            if (ch is '-' || char.IsWhiteSpace(ch)) continue;
            var c = char.ToUpperInvariant(ch);
            text.Append(c switch
            {
                'I' or 'L' => '1',
                'O' => '0',
                _ => c
            });
        }
        return text.ToString();
    }

    // The key that wraps the database key for the recovery slot. HKDF rather than a password hash: the key already has 160 random bits.
    public static byte[] WrappingKey(ReadOnlySpan<byte> key)
    {
        if (key.Length != KeyBytes) throw new ArgumentException($"A recovery key is {KeyBytes} bytes.", nameof(key));
        var secret = new byte[32];
        // There is no salt: the input is already uniformly random, and the info text separates
        // this key from other uses.
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key, secret, ReadOnlySpan<byte>.Empty, Encoding.UTF8.GetBytes(HkdfInfo));
        return secret;
    }

    private static string Encode(ReadOnlySpan<byte> bytes)
    {
        var text = new StringBuilder(BodyChars);
        int acc = 0, left = 0;
        foreach (byte b in bytes)
        {
            acc = (acc << 8) | b;
            left += 8;
            while (left >= 5)
            {
                left -= 5;
                text.Append(Alphabet[(acc >> left) & 31]);
            }
            // The bits already sent out are dropped, so acc never holds more than 12 bits.
            acc &= (1 << left) - 1;
        }
        return text.ToString();
    }

    // Computed over the twenty bytes, never over the body's own characters.
    private static string Check(ReadOnlySpan<byte> key)
    {
        Span<byte> sha = stackalloc byte[32];
        SHA256.HashData(key, sha);
        // For example, a digest starting AB CD EF gives 0xABCDE: all of the first two bytes and
        // the high four bits of the third.
        int word = (sha[0] << 12) | (sha[1] << 4) | (sha[2] >> 4);   // the digest's first 20 bits
        var text = new char[CheckChars];
        // Filled from the right, so the first character holds the highest five bits.
        for (int i = CheckChars - 1; i >= 0; i--)
        {
            text[i] = Alphabet[word & 31];
            word >>= 5;
        }
        return new string(text);
    }
}

/// <summary>
/// TextOf maps every value other than the two named failures to the "does not open" text.
/// </summary>
public enum VaultRecoveryFailure
{
    NoRecoveryKey,
    DoesNotOpen,
    NotARecoveryKey,
    VerifierMismatch,
}

public sealed class VaultRecoveryException : InvalidOperationException
{
    public VaultRecoveryException(VaultRecoveryFailure failure) : base(TextOf(failure)) => Failure = failure;

    public VaultRecoveryFailure Failure { get; }

    // Fixed texts shown to a person. None of them carries the key's own characters or a file path.
    public const string NoRecoveryKeyText =
        "No recovery key was issued for this database.";
    public const string NotARecoveryKeyText =
        "That is not a valid recovery key. Check the characters.";
    public const string DoesNotOpenText =
        "This recovery key does not open this database. It may belong to an earlier master password setup. If you can still unlock the database, issue a new recovery key in Settings > Security.";

    /// <summary>
    /// Anything not matched, DoesNotOpen and VerifierMismatch included, gets the "does not open" text.
    /// </summary>
    public static string TextOf(VaultRecoveryFailure failure) => failure switch
    {
        VaultRecoveryFailure.NoRecoveryKey => NoRecoveryKeyText,
        VaultRecoveryFailure.NotARecoveryKey => NotARecoveryKeyText,
        _ => DoesNotOpenText,
    };
}
