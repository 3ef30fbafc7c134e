/*
 * Turns a 36-byte rekey payload into a cipher, then frames, pads, authenticates and encrypts
 * outgoing records and checks and decrypts incoming ones. FromRekey checks the generation word and
 * unwraps two ECB blocks into an AES-128 key and a starting IV; the constructor copies that IV
 * into separate send and receive IVs. Encrypt and Decrypt each read and then replace their
 * direction's IV and sequence, so records must pass through in exactly the order the peer sends
 * and expects them, and the instance has no locking. Dispose zeroes the key material.
 */
using System.Security.Cryptography;

namespace WelbeNo.Core;

/// <summary>
/// Apple's private RFB channel cipher after the ordinary VNC handshake.
/// A 16-byte wrap key unwraps the session key and IV. Send and receive each
/// have their own CBC IV and sequence counter; each record carries its length,
/// random padding to whole 16-byte AES-CBC blocks, and a final 20-byte SHA-1
/// of the big-endian sequence plus plaintext.
/// Input events are different: each is one 16-byte block encrypted in AES-ECB
/// behind a two-byte marker, without advancing the record sequence counter.
/// </summary>
public sealed class AppleRecordCipher : IDisposable
{
    /// <summary>
    /// A four-byte generation word followed by two 16-byte wrapped blocks: the key at 4..19 and the
    /// IV at 20..35.
    /// </summary>
    public const int RekeyPayloadLength = 36;
    /// <summary>
    /// 0xffe0 = 65504 is a multiple of 16, so the largest ciphertext is a whole number of AES
    /// blocks and still fits the 16-bit length prefix.
    /// </summary>
    public const int MaximumCiphertextLength = 0xffe0;
    /// <summary>
    /// Subtracting the 2-byte length and the 20-byte digest leaves 65482. A body of that size needs
    /// no padding (2 + 65482 + 20 = 65504), and Encrypt rejects anything larger.
    /// </summary>
    public const int MaximumBodyLength = MaximumCiphertextLength - 22;

    private readonly byte[] _key;
    private readonly byte[] _sendIv;
    private readonly byte[] _receiveIv;
    private uint _sendSequence;
    private uint _receiveSequence;
    private bool _disposed;

    /// <summary>
    /// The key array is kept as is, while the IV is copied twice so the two directions chain
    /// independently from the same start.
    /// </summary>
    private AppleRecordCipher(byte[] key, byte[] iv)
    {
        _key = key;
        _sendIv = [.. iv];
        _receiveIv = [.. iv];
    }

    public static AppleRecordCipher FromRekey(ReadOnlySpan<byte> wrapKey, ReadOnlySpan<byte> payload)
    {
        if (wrapKey.Length != 16) throw new ArgumentException("Wrap key must be 16 bytes.", nameof(wrapKey));
        if (payload.Length != RekeyPayloadLength)
            throw new RfbProtocolException("Rekey payload must be 36 bytes.");
        // The generation word is only checked for zero and is not kept.
        if (BigEndian.ReadUInt32(payload) == 0)
            throw new RfbProtocolException("Rekey generation must not be zero.");

        // Decrypt the key and IV blocks under the wrap key.
        var key = DecryptEcbBlock(wrapKey, payload[4..20]);
        var iv = DecryptEcbBlock(wrapKey, payload[20..36]);
        return new AppleRecordCipher(key, iv);
    }

    public byte[] Encrypt(ReadOnlySpan<byte> body)
    {
        ThrowIfDisposed();
        // This only keeps the 16-bit length field valid; the wire limit is checked once the padded
        // size is known.
        if (body.Length > ushort.MaxValue)
            throw new ArgumentException("Record body is too large.", nameof(body));

        // Padding brings the length prefix, body and 20-byte digest up to a multiple of 16. A
        // 10-byte body gives 32 bytes and no padding; an 11-byte body gives 33, plus 15 random
        // bytes for 48 in all.
        var padding = (-(2 + body.Length + 20)) & 15;
        var plaintext = new byte[2 + body.Length + padding + 20];
        BigEndian.WriteUInt16(plaintext, checked((ushort)body.Length));
        body.CopyTo(plaintext.AsSpan(2));
        if (padding != 0)
            RandomNumberGenerator.Fill(plaintext.AsSpan(2 + body.Length, padding));
        if (plaintext.Length > MaximumCiphertextLength)
            throw new ArgumentException("Encrypted record exceeds the wire limit.", nameof(body));

        // The digest covers the length field, body and padding under this record's send sequence
        // number.
        var integrity = ComputeIntegrity(_sendSequence, plaintext.AsSpan(0, plaintext.Length - 20));
        integrity.CopyTo(plaintext, plaintext.Length - 20);
        var ciphertext = TransformCbc(plaintext, _sendIv, encrypt: true);
        // The next record chains to the last ciphertext block.
        ciphertext.AsSpan(^16).CopyTo(_sendIv);
        var output = new byte[ciphertext.Length + 2];
        // The wire record is the ciphertext behind its own 2-byte length, and Decrypt expects that
        // prefix as part of its input.
        BigEndian.WriteUInt16(output, checked((ushort)ciphertext.Length));
        ciphertext.CopyTo(output, 2);
        // The sequence advances only once the record is fully built, and the plaintext copies are
        // wiped before returning.
        Advance(ref _sendSequence);
        CryptographicOperations.ZeroMemory(plaintext);
        CryptographicOperations.ZeroMemory(integrity);
        return output;
    }

    public byte[] Decrypt(ReadOnlySpan<byte> record)
    {
        ThrowIfDisposed();
        // The input must hold the 2-byte length prefix and at least one block.
        if (record.Length < 2 + 16)
            throw new RfbProtocolException("Encrypted record is truncated.");
        var ciphertextLength = BigEndian.ReadUInt16(record);
        // A whole number of blocks is required because CBC here runs with no padding mode; any
        // other length would make the transform fail.
        if (ciphertextLength == 0 || ciphertextLength % 16 is not 0 || ciphertextLength > MaximumCiphertextLength)
            throw new RfbProtocolException("Encrypted record length is invalid.");
        if (record.Length != ciphertextLength + 2)
            throw new RfbProtocolException("Encrypted record framing length does not match.");

        // The last ciphertext block becomes the next IV.
        var nextIv = record[^16..].ToArray();
        var plaintext = TransformCbc(record[2..], _receiveIv, encrypt: false);
        // A single block cannot hold the prefix and the digest, so the shortest valid record has
        // 32 bytes of ciphertext.
        if (plaintext.Length < 2 + 20)
            throw new RfbProtocolException("Encrypted record plaintext is too short.");
        var bodyLength = BigEndian.ReadUInt16(plaintext);
        // Padding is whatever remains: 48 bytes of plaintext with a body length of 11 leave 15. A
        // body length that is too large makes this negative, and more than 15 is longer than
        // Encrypt ever adds.
        var padding = plaintext.Length - 2 - bodyLength - 20;
        if (padding is < 0 or > 15)
            throw new RfbProtocolException("Encrypted record body length is invalid.");
        var expected = ComputeIntegrity(_receiveSequence, plaintext.AsSpan(0, plaintext.Length - 20));
        // On a mismatch both the receive IV and the sequence stay as they were, so the state is
        // unchanged.
        if (!CryptographicOperations.FixedTimeEquals(expected, plaintext.AsSpan(^20)))
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(expected);
            throw new RfbProtocolException("Encrypted record integrity check failed.");
        }
        // The IV advances only after the record verifies.
        nextIv.CopyTo(_receiveIv, 0);
        var body = plaintext.AsSpan(2, bodyLength).ToArray();
        // The sequence moves on only for a verified record, in step with the IV.
        Advance(ref _receiveSequence);
        CryptographicOperations.ZeroMemory(plaintext);
        CryptographicOperations.ZeroMemory(expected);
        return body;
    }

    /// <summary>
    /// Encrypts one Apple input event: the marker bytes 0x10 0x00 followed by
    /// the 16-byte AES-ECB ciphertext.
    /// </summary>
    public byte[] EncryptInputEvent(ReadOnlySpan<byte> plaintextBlock)
    {
        ThrowIfDisposed();
        if (plaintextBlock.Length != 16)
            throw new ArgumentException("Apple input plaintext must be one 16-byte AES block.", nameof(plaintextBlock));
        var output = new byte[18];
        output[0] = 16;
        output[1] = 0;
        // The session key is used directly in ECB, touching neither the send IV nor the send
        // sequence, so input events can go out between records without disturbing their chaining.
        EncryptEcbBlock(_key, plaintextBlock).CopyTo(output, 2);
        return output;
    }

    public void Dispose()
    {
        // A second Dispose does nothing. After the first, ThrowIfDisposed makes Encrypt, Decrypt
        // and EncryptInputEvent throw ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        CryptographicOperations.ZeroMemory(_key);
        CryptographicOperations.ZeroMemory(_sendIv);
        CryptographicOperations.ZeroMemory(_receiveIv);
    }

    private byte[] TransformCbc(ReadOnlySpan<byte> input, ReadOnlySpan<byte> iv, bool encrypt)
    {
        // A fresh Aes object is used per call, and the IV is passed in, so this method changes no
        // instance state itself.
        using var aes = Aes.Create();
        aes.Key = _key;
        aes.IV = iv.ToArray();
        aes.Mode = CipherMode.CBC;
        // Without a padding mode the input must already be whole blocks, which Encrypt ensures by
        // padding and Decrypt by its length check.
        aes.Padding = PaddingMode.None;
        using ICryptoTransform transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
        return transform.TransformFinalBlock(input.ToArray(), 0, input.Length);
    }

    private static byte[] DecryptEcbBlock(ReadOnlySpan<byte> key, ReadOnlySpan<byte> block)
    {
        // With PaddingMode.None the block must be exactly 16 bytes; FromRekey slices 16-byte
        // blocks, and EncryptInputEvent checks the length first.
        using var aes = Aes.Create();
        aes.Key = key.ToArray();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var transform = aes.CreateDecryptor();
        return transform.TransformFinalBlock(block.ToArray(), 0, block.Length);
    }

    private static byte[] EncryptEcbBlock(ReadOnlySpan<byte> key, ReadOnlySpan<byte> block)
    {
        using var aes = Aes.Create();
        aes.Key = key.ToArray();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using var transform = aes.CreateEncryptor();
        return transform.TransformFinalBlock(block.ToArray(), 0, block.Length);
    }

    /// <summary>
    /// SHA-1 over the four-byte big-endian record sequence followed by the plaintext.
    /// </summary>
    private static byte[] ComputeIntegrity(uint sequence, ReadOnlySpan<byte> plaintext)
    {
        Span<byte> encodedSequence = stackalloc byte[4];
        BigEndian.WriteUInt32(encodedSequence, sequence);
        // SHA-1 yields 20 bytes, the trailer size that Encrypt reserves and Decrypt compares.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        hash.AppendData(encodedSequence);
        hash.AppendData(plaintext);
        return hash.GetHashAndReset();
    }

    private static void Advance(ref uint sequence)
    {
        // Throws instead of wrapping, so one instance never reuses a sequence value.
        if (sequence == uint.MaxValue)
            throw new RfbProtocolException("Encrypted record sequence exhausted.");
        sequence++;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
