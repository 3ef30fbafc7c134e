using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace TerminalManager.Services.WinRm;

// NTLMv2 client-side helpers for WinRM. When not running on Windows, the
// authenticate message is corrected for user names that Windows upper-cases
// differently from the invariant culture.

static class WinRmNtlm
{
    // Off Windows, a DOMAIN\user login is split into domain and user;
    // anything else is passed through as the user name.
    internal static NetworkCredential Credential(string login, string password)
    {
        // On Windows the login is never split, even if it contains a backslash.
        int at = OperatingSystem.IsWindows() ? -1 : login.IndexOf('\\');
        return at < 0 ? new NetworkCredential(login, password)
                      : new NetworkCredential(login[(at + 1)..], password, login[..at]);
    }

    // Upper-cases like Windows does: surrogates and the characters Windows
    // leaves alone keep their case, everything else uses the invariant culture.
    internal static string WindowsUpper(string name) =>
        string.Create(name.Length, name, static (to, from) =>
        {
            for (int i = 0; i < from.Length; i++)
            {
                int start = i;
                bool pair = char.IsSurrogate(from[i]);
                // Each UTF-16 unit is mapped alone, so the result always has the same length as
                // the input.
                to[start] = pair || KeepsCase(from[i]) ? from[i] : char.ToUpperInvariant(from[i]);
            }
        });

    static bool KeepsCase(char c) =>
        c is '\u00B5' or '\u017F' or '\u019B' or '\u01C5' or '\u01C8' or '\u01CB' or '\u01F2'
            or '\u023F' or '\u0240' or '\u0252' or '\u025C' or '\u0261' or (>= '\u0264' and <= '\u0266')
            or '\u026A' or '\u026C' or '\u0282' or '\u0287' or (>= '\u029D' and <= '\u0345')
            or '\u03C2' or (>= '\u03D0' and <= '\u03D6') or '\u03F0' or '\u03F1'
            or (>= '\u03F3' and <= '\u03F5') or (>= '\u0525' and <= '\u052F')
            or (>= '\u10D0' and <= '\u1C8A') or '\u1D8E' or '\u1E9B' or '\u1FBE' or '\u2C5F'
            or (>= '\u2CEC' and <= '\u2CF3') or (>= '\u2D27' and <= '\u2D2D') or '\uA661'
            or (>= '\uA699' and <= '\uA69B') or (>= '\uA791' and <= '\uABBF');

    // On Windows, or when both upper-case forms agree, the message stays as
    // it is. Otherwise the proof, the encrypted session key and the MIC are
    // recomputed with the key derived from the Windows upper-case name.
    internal static void SignAsWindows(byte[] negotiate, byte[] challenge,
                                       byte[] authenticate, NetworkCredential credential)
    {
        string upper = WindowsUpper(credential.UserName);
        string stored = credential.UserName.ToUpperInvariant();
        // Equal forms give identical keys, so the message is already right.
        if (OperatingSystem.IsWindows() || upper == stored) return;

        byte[] hash = new byte[16];
        byte[] utf16 = Encoding.Unicode.GetBytes(credential.Password);
        MD4Digest md4 = new();
        md4.BlockUpdate(utf16, 0, utf16.Length);
        md4.DoFinal(hash, 0);
        // The UTF-16 password copy is wiped once the NT hash is taken.
        CryptographicOperations.ZeroMemory(utf16);

        Span<byte> nt = Field(authenticate, 20);   // NtChallengeResponse
        Span<byte> at = Field(authenticate, 52);   // EncryptedRandomSessionKey
        Span<byte> mic = authenticate.AsSpan(72, 16);

        // The server challenge followed by the client blob of the NT response.
        ReadOnlySpan<byte> lmChallenge = challenge.AsSpan(24, 8);
        byte[] temp = [.. lmChallenge, .. nt[16..]];

        // The key is HMAC-MD5 under the NT hash over user plus domain in UTF-16; the domain is not
        // upper-cased here.
        byte[] identity(string user) =>
            HMACMD5.HashData(hash, Encoding.Unicode.GetBytes(user + credential.Domain));

        byte[] stored64 = identity(stored);          // key over the invariant upper-case name
        byte[] upper64 = identity(upper);            // key over the Windows upper-case name
        // If the NT proof was not made with the invariant-upper-case key, the message is left
        // untouched, so nothing is rewritten for a password or domain mismatch.
        if (!nt[..16].SequenceEqual(HMACMD5.HashData(stored64, temp))) return;

        // Recover the session key with the old key, write the new proof,
        // re-encrypt the same session key with the new key and redo the MIC.
        byte[] key = Rc4(HMACMD5.HashData(stored64, nt[..16]), at);
        // The new proof overwrites the first 16 bytes of the NT response in place; the blob after
        // it, and so temp, stay unchanged.
        HMACMD5.HashData(upper64, temp, nt);
        Rc4(HMACMD5.HashData(upper64, nt[..16]), key).AsSpan().CopyTo(at);
        // The MIC field is zeroed before hashing because it is part of the authenticate message
        // being covered by its own code.
        mic.Clear();
        byte[] macKey = key;
        // The MIC covers negotiate, challenge and authenticate in that order, so all three must be
        // the exact bytes sent.
        HMACMD5.HashData(macKey, [.. negotiate, .. challenge, .. authenticate], mic);
    }

    // A security buffer: two-byte length at the field, four-byte offset
    // four bytes further on.
    static Span<byte> Field(byte[] message, int at) =>
        message.AsSpan(
            System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(message.AsSpan(at + 4)),
            System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(message.AsSpan(at)));

    static byte[] Rc4(byte[] key, ReadOnlySpan<byte> data)
    {
        RC4Engine rc4 = new();
        rc4.Init(true, new KeyParameter(key));
        byte[] output = new byte[data.Length];
        rc4.ProcessBytes(data.ToArray(), 0, data.Length, output, 0);
        return output;
    }
}
