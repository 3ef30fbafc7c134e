using System.Security.Cryptography;

namespace TerminalManager.Services;

/// <summary>
/// Time-based one-time codes (RFC 6238) from a stored TOTP secret: either the Base32 secret
/// itself or an otpauth:// address carrying it with its digits, period and algorithm.
/// </summary>
public static class TotpService
{
    /// <summary>
    /// The code valid now, or null when <paramref name="secret"/> is empty or not a usable TOTP
    /// secret.
    /// </summary>
    public static string? Compute(string? secret) => Compute(secret, DateTimeOffset.UtcNow);

    /// <summary>The code valid at <paramref name="at"/>; null for a missing or unusable secret.</summary>
    public static string? Compute(string? secret, DateTimeOffset at)
    {
        if (string.IsNullOrWhiteSpace(secret)) return null;
        int digits = 6, period = 30;
        string algorithm = "SHA1";
        string base32 = secret.Trim();

        if (base32.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(base32, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase)) return null;
            string? found = null;
            foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                string name = pair[..eq], value = Uri.UnescapeDataString(pair[(eq + 1)..]);
                switch (name.ToLowerInvariant())
                {
                    case "secret": found = value; break;
                    case "digits": if (!int.TryParse(value, out digits)) return null; break;
                    case "period": if (!int.TryParse(value, out period)) return null; break;
                    case "algorithm": algorithm = value.ToUpperInvariant(); break;
                }
            }
            if (found == null) return null;
            base32 = found;
        }
        if (digits is < 6 or > 8 || period <= 0) return null;

        byte[]? key = FromBase32(base32);
        if (key == null || key.Length == 0) return null;

        long counter = at.ToUnixTimeSeconds() / period;
        byte[] message = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(message);
        byte[]? hash = algorithm switch
        {
            "SHA1" => HMACSHA1.HashData(key, message),
            "SHA256" => HMACSHA256.HashData(key, message),
            "SHA512" => HMACSHA512.HashData(key, message),
            _ => null
        };
        if (hash == null) return null;

        // Dynamic truncation: the low nibble of the last byte picks four bytes of the hash.
        int offset = hash[^1] & 0x0F;
        int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        int code = binary % (int)Math.Pow(10, digits);
        return code.ToString().PadLeft(digits, '0');
    }

    /// <summary>Base32 (RFC 4648) as typed: case, spaces, dashes and padding are ignored. Null when a letter is outside the alphabet.</summary>
    private static byte[]? FromBase32(string text)
    {
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>(text.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (char ch in text)
        {
            if (ch is ' ' or '-' or '=') continue;
            int value = Alphabet.IndexOf(char.ToUpperInvariant(ch));
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }
        return bytes.ToArray();
    }
}
