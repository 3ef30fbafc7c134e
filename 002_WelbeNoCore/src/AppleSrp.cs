using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace WelbeNo.Core;

/// <summary>The group, salt, server value and password-stretching count of one SRP challenge.</summary>
public sealed record AppleSrpParameters(
    byte[] Modulus,
    byte[] Generator,
    byte[] Salt,
    byte[] ServerPublicValue,
    ulong Iterations);

/// <summary>
/// The client's side of one SRP login: the public value and proof to send, the session key both
/// ends now share, and the proof the server must answer with.
/// </summary>
public sealed record AppleSrpResult(
    byte[] ClientPublicValue,
    byte[] ClientProof,
    byte[] SessionKey,
    byte[] ExpectedServerProof);

/// <summary>
/// SRP-6a over SHA-512 (RFC 5054 form), with the password first stretched by PBKDF2-SHA-512 over
/// the challenge's salt and iteration count.
/// </summary>
public static class AppleSrp
{
    /// <summary>Largest stretching count a challenge may ask for.</summary>
    public const ulong MaximumIterations = 10_000_000;

    public static AppleSrpResult Compute(string username, string password, AppleSrpParameters parameters)
        => Compute(username, password, parameters, RandomNumberGenerator.GetBytes(32));

    internal static AppleSrpResult Compute(string username, string password, AppleSrpParameters parameters, byte[] secret)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (parameters.Iterations is 0 or > MaximumIterations)
            throw new RfbProtocolException("The SRP challenge asks for an unreasonable iteration count.");
        var n = Number(parameters.Modulus);
        var g = Number(parameters.Generator);
        var b = Number(parameters.ServerPublicValue);
        var width = parameters.Modulus.Length;
        if (n.IsZero || b % n == 0)
            throw new RfbProtocolException("The SRP server public value is invalid.");

        var x = PrivateValue(username, password, parameters);
        var k = Number(Hash(parameters.Modulus, Pad(g, width)));
        var a = Number(secret);
        var bigA = BigInteger.ModPow(g, a, n);
        var aBytes = Pad(bigA, width);
        var u = Number(Hash(aBytes, Pad(b, width)));
        if (u.IsZero) throw new RfbProtocolException("The SRP scrambling value is zero.");

        var baseValue = (b - k * BigInteger.ModPow(g, x, n)) % n;
        if (baseValue.Sign < 0) baseValue += n;
        var s = BigInteger.ModPow(baseValue, a + u * x, n);
        var key = Hash(Pad(s, width));

        var hn = Hash(parameters.Modulus);
        var hg = Hash(Pad(g, width));
        for (var i = 0; i < hn.Length; i++) hn[i] ^= hg[i];
        var proof = Hash(hn, Hash(Encoding.UTF8.GetBytes(username)), parameters.Salt, aBytes,
            Pad(b, width), key);
        var serverProof = Hash(aBytes, proof, key);
        return new AppleSrpResult(aBytes, proof, key, serverProof);
    }

    /// <summary>
    /// The verifier the server keeps for this user and password: g^x mod N.
    /// </summary>
    public static byte[] Verifier(string username, string password, AppleSrpParameters parameters)
        => Pad(BigInteger.ModPow(Number(parameters.Generator), PrivateValue(username, password, parameters),
            Number(parameters.Modulus)), parameters.Modulus.Length);

    /// <summary>
    /// The 16-byte key that unwraps the record keys: the session key hashed with both ends' randoms.
    /// </summary>
    public static byte[] WrapKey(ReadOnlySpan<byte> sessionKey, ReadOnlySpan<byte> clientRandom, ReadOnlySpan<byte> serverRandom)
        => Hash(sessionKey.ToArray(), clientRandom.ToArray(), serverRandom.ToArray())[..16];

    private static BigInteger PrivateValue(string username, string password, AppleSrpParameters parameters)
    {
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        var stretched = Rfc2898DeriveBytes.Pbkdf2(passwordBytes, parameters.Salt,
            checked((int)parameters.Iterations), HashAlgorithmName.SHA512, 64);
        CryptographicOperations.ZeroMemory(passwordBytes);
        var inner = Hash(Encoding.UTF8.GetBytes(username + ":"), stretched);
        CryptographicOperations.ZeroMemory(stretched);
        return Number(Hash(parameters.Salt, inner));
    }

    internal static BigInteger Number(ReadOnlySpan<byte> value) => new(value, isUnsigned: true, isBigEndian: true);

    internal static byte[] Pad(BigInteger value, int width)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (bytes.Length >= width) return bytes;
        var padded = new byte[width];
        bytes.CopyTo(padded, width - bytes.Length);
        return padded;
    }

    internal static byte[] Hash(params byte[][] parts)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        foreach (var part in parts) sha.AppendData(part);
        return sha.GetHashAndReset();
    }
}
