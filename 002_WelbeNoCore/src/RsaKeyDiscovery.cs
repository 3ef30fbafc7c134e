/*
 * Builds the key-discovery request and parses the Mac's reply into an RsaServerKey holding the DER
 * key, its SHA-256 fingerprint and its bit size. Parsing cross-checks the length fields, version
 * and terminator before importing the key. Any failure, including a CryptographicException,
 * surfaces as RfbProtocolException.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace WelbeNo.Core;

/// <summary>
/// Requests and validates the RSA public key of a Mac.
/// </summary>
public static class RsaKeyDiscovery
{
    public const int MaximumDerLength = 4096;

    /// <summary>Returns the complete key-discovery request.</summary>
    public static byte[] CreateRequest()
    {
        // Layout: a four-byte big-endian length of 10 (the bytes after it), 0x0100 at offset 4,
        // the magic at offset 6, and offsets 10 to 13 left zero.
        var request = new byte[14];
        BigEndian.WriteUInt32(request, 10);
        BigEndian.WriteUInt16(request.AsSpan(4), 0x0100);
        Magic.CopyTo(request, 6);
        return request;
    }

    /// <summary>Parses and validates a server RSA public-key response.</summary>
    public static RsaServerKey ParseResponse(ReadOnlySpan<byte> response)
    {
        if (response.Length < 11)
            throw new RfbProtocolException("The RSA public-key response is truncated.");

        var envelopeLength = BigEndian.ReadUInt32(response);
        if (envelopeLength != response.Length - 4)
            throw new RfbProtocolException("The RSA public-key response length is invalid.");

        // Unlike the length fields, the version is read little-endian.
        var version = BinaryPrimitives.ReadUInt32LittleEndian(response[4..]);
        if (version != 0x100)
            throw new RfbProtocolException("The RSA public-key response version is unsupported.");

        var derLength = BigEndian.ReadUInt16(response[8..]);
        if (derLength is 0 or > MaximumDerLength)
            throw new RfbProtocolException("The RSA public key has an invalid length.");

        // The reply is a 4-byte length, 4-byte version, 2-byte DER length, the DER key and one
        // zero byte; a 294-byte key gives a 305-byte reply declaring 301.
        if (envelopeLength != derLength + 7UL || response.Length != derLength + 11)
            throw new RfbProtocolException("The RSA public-key DER length does not match its envelope.");
        if (response[^1] != 0)
            throw new RfbProtocolException("The RSA public-key response terminator is invalid.");

        var key = response.Slice(10, derLength).ToArray();
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(key, out var consumed);
            if (consumed != key.Length)
                throw new RfbProtocolException("The RSA public key contains trailing DER data.");
            if (rsa.KeySize < 2048)
                throw new RfbProtocolException("The Mac offered an RSA key smaller than 2048 bits.");

            var digest = SHA256.HashData(key);
            // Renders the 32-byte digest as 32 colon-separated hex pairs, such as "AB:CD:…".
            var fingerprint = string.Join(":", Convert
                .ToHexString(digest)
                .Chunk(2)
                .Select(pair => new string(pair)));
            return new RsaServerKey(key, fingerprint, rsa.KeySize);
        }
        catch (CryptographicException error)
        {
            throw new RfbProtocolException("The Mac returned an invalid RSA public key: " + error.Message);
        }
    }

    private static readonly byte[] Magic = "RSA1"u8.ToArray();
}
