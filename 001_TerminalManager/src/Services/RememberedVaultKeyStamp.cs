using System.Security.Cryptography;
using System.Text;

namespace TerminalManager.Services;

/// <summary>
/// A remembered vault key carries a stamp of the vault it was remembered for (its salt and
/// verifier), so a key remembered before the master password changed is told apart from the
/// current one. Stored form: the key in Base64, then "|" and the stamp; an older form has no stamp.
/// </summary>
public static class RememberedVaultKeyStamp
{
    private const char Separator = '|';

    /// <summary>The stamp of a vault: a short hash of its salt and verifier.</summary>
    public static string Of(string? salt, string? verifier) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((salt ?? "") + "\n" + (verifier ?? ""))))[..32];

    /// <summary>The stored form of a key and its stamp.</summary>
    public static string Compose(byte[] key, string? stamp) =>
        Convert.ToBase64String(key) + (string.IsNullOrEmpty(stamp) ? "" : Separator + stamp);

    /// <summary>Reads the stored form; false when the key part is not Base64.</summary>
    public static bool TryParse(string? stored, out byte[]? key, out string? stamp)
    {
        key = null;
        stamp = null;
        if (string.IsNullOrWhiteSpace(stored)) return false;
        int at = stored.IndexOf(Separator);
        var keyPart = at < 0 ? stored : stored[..at];
        stamp = at < 0 || at == stored.Length - 1 ? null : stored[(at + 1)..];
        try
        {
            key = Convert.FromBase64String(keyPart.Trim());
            return key.Length > 0;
        }
        catch (FormatException)
        {
            key = null;
            stamp = null;
            return false;
        }
    }

    /// <summary>Whether the stamp is the one of this salt and verifier.</summary>
    public static bool Matches(string? stamp, string? salt, string? verifier) =>
        stamp != null && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(stamp), Encoding.ASCII.GetBytes(Of(salt, verifier)));
}
