using System.Security.Cryptography;

namespace WelbeNo.Core;

/// <summary>The RSA public key presented by the Screen Sharing server.</summary>
/// <param name="SubjectPublicKeyInfo">Full X.509 SubjectPublicKeyInfo DER bytes.</param>
/// <param name="Sha256Fingerprint">Lowercase hexadecimal SHA-256 of SubjectPublicKeyInfo.DER.</param>
/// <param name="KeySizeBits">Public RSA modulus size in bits.</param>
public sealed record RsaServerKey(
    byte[] SubjectPublicKeyInfo,
    string Sha256Fingerprint,
    int KeySizeBits);
