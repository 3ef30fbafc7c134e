using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace TerminalManager.Services;

/// <summary>The kinds of key <see cref="SshKeyGenerator"/> makes.</summary>
public enum SshKeyKind
{
    Ed25519,
    Rsa4096,
}

/// <summary>A new key pair: the private key in the OpenSSH format and the authorized_keys line.</summary>
public sealed record GeneratedSshKey(string PrivateKeyOpenSsh, string PublicKeyLine);

/// <summary>Makes SSH key pairs and reads public key lines.</summary>
public static class SshKeyGenerator
{
    private static readonly string[] KnownTypes =
    {
        "ssh-ed25519", "ssh-rsa", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521",
        "sk-ssh-ed25519@openssh.com", "sk-ecdsa-sha2-nistp256@openssh.com", "ssh-dss",
    };

    /// <summary>A new key of <paramref name="kind"/>, unencrypted, carrying the cleaned comment.</summary>
    public static GeneratedSshKey Generate(SshKeyKind kind, string comment)
    {
        comment = SanitizeComment(comment).Trim();
        byte[] publicBlob;
        byte[] privatePart;
        if (kind == SshKeyKind.Rsa4096)
        {
            using var rsa = RSA.Create(4096);
            var p = rsa.ExportParameters(true);
            publicBlob = Concat(Str("ssh-rsa"), MpInt(p.Exponent!), MpInt(p.Modulus!));
            privatePart = Concat(Str("ssh-rsa"), MpInt(p.Modulus!), MpInt(p.Exponent!), MpInt(p.D!),
                MpInt(p.InverseQ!), MpInt(p.P!), MpInt(p.Q!));
        }
        else
        {
            var secret = new Ed25519PrivateKeyParameters(new SecureRandom());
            byte[] pub = secret.GeneratePublicKey().GetEncoded();
            publicBlob = Concat(Str("ssh-ed25519"), Str(pub));
            privatePart = Concat(Str("ssh-ed25519"), Str(pub), Str(Concat(secret.GetEncoded(), pub)));
        }

        // openssh-key-v1, not encrypted: the check words, the key, the comment, then padding to 8.
        uint check = BinaryPrimitives.ReadUInt32BigEndian(RandomNumberGenerator.GetBytes(4));
        var section = new List<byte>(Concat(U32(check), U32(check), privatePart, Str(Encoding.UTF8.GetBytes(comment))));
        for (byte pad = 1; section.Count % 8 != 0; pad++) section.Add(pad);
        byte[] body = Concat(Encoding.ASCII.GetBytes("openssh-key-v1\0"), Str("none"), Str("none"), Str(Array.Empty<byte>()),
            U32(1), Str(publicBlob), Str(section.ToArray()));

        var pem = new StringBuilder("-----BEGIN OPENSSH PRIVATE KEY-----\n");
        string base64 = Convert.ToBase64String(body);
        for (int i = 0; i < base64.Length; i += 70)
            pem.Append(base64, i, Math.Min(70, base64.Length - i)).Append('\n');
        pem.Append("-----END OPENSSH PRIVATE KEY-----\n");

        string type = kind == SshKeyKind.Rsa4096 ? "ssh-rsa" : "ssh-ed25519";
        string line = type + " " + Convert.ToBase64String(publicBlob) + (comment.Length > 0 ? " " + comment : "");
        return new GeneratedSshKey(pem.ToString(), line);
    }

    /// <summary>
    /// Reads "type base64 [comment]": the type must be a known SSH key type and the base64 must
    /// decode to a key blob of that same type. The comment is the rest of the line, trimmed ("" when
    /// none). Null when the line is not a public key.
    /// </summary>
    public static (string Type, string Base64, string Comment)? ParsePublicKeyLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        var fields = line.Trim().Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length < 2 || Array.IndexOf(KnownTypes, fields[0]) < 0) return null;
        byte[] blob;
        try { blob = Convert.FromBase64String(fields[1]); }
        catch (FormatException) { return null; }
        if (blob.Length < 4) return null;
        uint length = BinaryPrimitives.ReadUInt32BigEndian(blob);
        if (length > blob.Length - 4 || Encoding.ASCII.GetString(blob, 4, (int)length) != fields[0]) return null;
        return (fields[0], fields[1], fields.Length > 2 ? fields[2].Trim() : "");
    }

    /// <summary>
    /// The comment with only letters, digits, spaces and <c>@ . _ + - = : , ( ) [ ]</c> kept, so it
    /// can stand in a shell line in double quotes and in authorized_keys; at most 200 characters.
    /// </summary>
    public static string SanitizeComment(string? comment)
    {
        if (string.IsNullOrEmpty(comment)) return "";
        var sb = new StringBuilder(comment.Length);
        foreach (char ch in comment)
        {
            if (sb.Length == 200) break;
            if (char.IsLetterOrDigit(ch) || ch == ' ' || "@._+-=:,()[]".IndexOf(ch) >= 0) sb.Append(ch);
        }
        return sb.ToString();
    }

    private static byte[] U32(uint value)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, value);
        return b;
    }

    private static byte[] Str(string text) => Str(Encoding.ASCII.GetBytes(text));

    private static byte[] Str(byte[] data) => Concat(U32((uint)data.Length), data);

    // An SSH mpint: big-endian, no leading zero bytes, one zero byte in front when the top bit is set.
    private static byte[] MpInt(byte[] bigEndianUnsigned)
        => Str(new BigInteger(bigEndianUnsigned, isUnsigned: true, isBigEndian: true).ToByteArray(isUnsigned: false, isBigEndian: true));

    private static byte[] Concat(params byte[][] parts)
    {
        var all = new byte[parts.Sum(p => p.Length)];
        int at = 0;
        foreach (var p in parts) { p.CopyTo(all, at); at += p.Length; }
        return all;
    }
}
