/*
 * Encodes and decodes the length-prefixed, big-endian frames of an RSA-wrapped SRP authentication
 * exchange. The two outgoing packets, the RSA-encrypted username and then the client proof, are
 * built into a body that CreateRsaEnvelope wraps in a 14-byte header. The two incoming frames, the
 * SRP challenge and then the server proof, are checked by ParseOuterFrame, and AtomReader then
 * decodes their fields in order. Buffers holding the username, options or payload are zeroed in
 * finally blocks after they are copied out.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace WelbeNo.Core;

public sealed record AppleSrpChallenge(
    AppleSrpParameters Parameters,
    string Options,
    byte Step)
{
    /// <summary>
    /// Keeps the option bytes as received. Options is their UTF-8 decoding, in which invalid
    /// sequences become replacement characters, so passing these bytes to the span overload of
    /// CreateProofPacket sends them unchanged where re-encoding Options may not.
    /// </summary>
    public byte[] RawOptions { get; init; }
}

public sealed record AppleServerProof(
    byte[] Proof,
    byte[] ServerRandom,
    byte Step);

public static class AppleAuthCodec
{
    public const int MaximumAuthFrame = 16 * 1024;
    private const int PacketPaddingLength = 384;
    /// <summary>
    /// The finished proof packet is padded up to this size, counting the 14-byte envelope header
    /// and the 4-byte inner header.
    /// </summary>
    public const int ProofFrameLength = 1080;

    /// <summary>
    /// The plaintext is a 32-bit count of the bytes after it, the username byte count, the UTF-8
    /// username and three trailing zero bytes; a 5-byte name gives 16 bytes beginning with the
    /// value 12.
    /// </summary>
    public static byte[] CreateIdentityPacket(string username, ReadOnlySpan<byte> serverKeyDer)
    {
        var usernameBytes = Encoding.UTF8.GetBytes(username);
        try
        {
            // The limit is on encoded bytes, so multi-byte characters lower the number of
            // characters allowed.
            if (usernameBytes.Length > 230 || usernameBytes.Length == 0)
            {
                throw new ArgumentException(
                    "Username is too long for the Mac RSA identity envelope.",
                    nameof(username));
            }

            var plaintext = new byte[checked(11 + usernameBytes.Length)];
            BigEndian.WriteUInt32(
                plaintext,
                checked((uint)(7 + usernameBytes.Length)));
            BigEndian.WriteUInt32(plaintext.AsSpan(4), checked((uint)usernameBytes.Length));
            usernameBytes.CopyTo(plaintext, 8);
            byte[] encryptedBytes;
            try
            {
                using var rsa = RSA.Create();
                rsa.ImportSubjectPublicKeyInfo(serverKeyDer, out var consumed);
                // Bytes after the SubjectPublicKeyInfo structure are rejected, not ignored.
                if (consumed != serverKeyDer.Length)
                {
                    throw new CryptographicException("Trailing RSA DER data.");
                }

                // PKCS#1 ciphertext is as long as the key modulus, so the 256-byte check below
                // admits only 2048-bit keys.
                encryptedBytes = rsa.Encrypt(plaintext, RSAEncryptionPadding.Pkcs1);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plaintext);
            }

            if (encryptedBytes.Length != 256)
            {
                throw new RfbProtocolException("Apple RSA-SRP currently requires an RSA-2048 server key.");
            }

            // 384 zero bytes follow the ciphertext, giving a 640-byte body and a 654-byte packet;
            // the inner length passed below counts only the 256 ciphertext bytes.
            var body = new byte[encryptedBytes.Length + PacketPaddingLength];
            encryptedBytes.CopyTo(body, 0);
            CryptographicOperations.ZeroMemory(encryptedBytes);
            return CreateRsaEnvelope(2, 256, body);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(usernameBytes);
        }
    }

    public static AppleSrpChallenge ParseChallenge(ReadOnlySpan<byte> frame)
    {
        // Body layout: a zero control byte, then modulus and generator with two-byte lengths, then
        // salt with a one-byte length, then the server value with a two-byte length, then a 64-bit
        // iteration count, then options with a two-byte length, and nothing after.
        var (step, body) = ParseOuterFrame(frame);
        var reader = new AtomReader(body);
        if (reader.ReadByte() != 0)
        {
            throw new RfbProtocolException("Unsupported SRP challenge control value.");
        }

        var modulus = reader.ReadMedium();
        var generator = reader.ReadMedium();
        var salt = reader.ReadOctets();
        var serverPublicValue = reader.ReadMedium();
        var iterations = reader.ReadUInt64();
        var options = reader.ReadMedium();
        reader.RequireEnd();
        // The server value is left-padded with zeros to the modulus width; a 255-byte value under
        // a 256-byte modulus gains one leading zero. A longer value is rejected, not truncated.
        if (serverPublicValue.Length > modulus.Length)
        {
            throw new RfbProtocolException("SRP server public value exceeds the modulus length.");
        }

        if (serverPublicValue.Length < modulus.Length)
        {
            var padded = new byte[modulus.Length];
            serverPublicValue.CopyTo(padded, modulus.Length - serverPublicValue.Length);
            CryptographicOperations.ZeroMemory(serverPublicValue);
            serverPublicValue = padded;
        }

        return new AppleSrpChallenge(
            new AppleSrpParameters(modulus, generator, salt, serverPublicValue, iterations),
            Encoding.UTF8.GetString(options),
            step)
        {
            RawOptions = options
        };
    }

    public static byte[] CreateProofPacket(
        AppleSrpResult result,
        string options,
        ReadOnlySpan<byte> clientRandom)
    {
        ArgumentNullException.ThrowIfNull(options);
        var optionBytes = Encoding.UTF8.GetBytes(options);
        try
        {
            return CreateProofPacket(result, optionBytes, clientRandom);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(optionBytes);
        }
    }

    public static byte[] CreateProofPacket(
        AppleSrpResult result,
        ReadOnlySpan<byte> options,
        ReadOnlySpan<byte> clientRandom)
    {
        ArgumentNullException.ThrowIfNull(result);
        if (clientRandom.Length != 16)
        {
            throw new ArgumentException("Client random must be 16 bytes.", nameof(clientRandom));
        }

        var optionBytes = options.ToArray();
        byte[]? payload = null;
        byte[]? envelope = null;
        try
        {
            // Each term pairs a length prefix with its field: a two-byte prefix for the public
            // value, one byte for the proof, two bytes for the options and one byte for the
            // 16-byte random.
            var payloadLength = checked(
                2 + result.ClientPublicValue.Length +
                1 + result.ClientProof.Length +
                2 + optionBytes.Length +
                1 + clientRandom.Length);
            if (payloadLength > ushort.MaxValue)
            {
                throw new RfbProtocolException("SRP proof payload is too large.");
            }

            payload = new byte[payloadLength];
            var offset = 0;
            WriteMedium(payload, ref offset, result.ClientPublicValue);
            WriteOctets(payload, ref offset, result.ClientProof);
            WriteString(payload, ref offset, optionBytes);
            WriteOctets(payload, ref offset, clientRandom);

            // For a 384-byte public value, a 64-byte proof and 10 option bytes, the payload is 480
            // bytes and the padding is 1080 - 498 = 582, so the packet is 14 + 4 + 480 + 582 =
            // 1080. A payload over 1062 bytes gets no padding.
            var padding = Math.Max(
                0,
                ProofFrameLength - (18 + payload.Length));
            envelope = new byte[4 + payload.Length + padding];
            // The inner header is two zero bytes and then the payload length. The envelope's inner
            // length counts these four bytes and the payload, not the padding.
            BigEndian.WriteUInt16(envelope, 0);
            BigEndian.WriteUInt16(envelope.AsSpan(2), checked((ushort)payload.Length));
            payload.CopyTo(envelope, 4);
            return CreateRsaEnvelope(
                2,
                checked((ushort)(payloadLength + 4)),
                envelope);
        }
        finally
        {
            // CreateRsaEnvelope copies into a new buffer, so wiping these arrays leaves the
            // returned packet intact.
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(envelope);
            CryptographicOperations.ZeroMemory(optionBytes);
        }
    }

    /// <summary>
    /// The proof must be 64 bytes and the server random 16. The options string must be empty and
    /// the error code zero, or the call throws.
    /// </summary>
    public static AppleServerProof ParseServerProof(ReadOnlySpan<byte> frame)
    {
        var (step, body) = ParseOuterFrame(frame);
        var reader = new AtomReader(body);
        var proof = reader.ReadOctets();
        var serverRandom = reader.ReadOctets();
        var responseOptions = reader.ReadString();
        var error = reader.ReadUInt32();
        reader.RequireEnd();
        if (proof.Length != 64 ||
            serverRandom.Length != 16 ||
            responseOptions.Length != 0 ||
            error != 0)
        {
            throw new RfbProtocolException("The SRP server-proof payload is invalid.");
        }

        return new AppleServerProof(proof, serverRandom, step);
    }

    /// <summary>
    /// The header is a 32-bit count of the bytes after it (10 + body length), then a 16-bit 256,
    /// then the RSA1 tag, then the auth type and the inner length.
    /// </summary>
    private static byte[] CreateRsaEnvelope(ushort authType, ushort innerLength, byte[] body)
    {
        var buffer = new byte[checked(14 + body.Length)];
        BigEndian.WriteUInt32(buffer, checked((uint)(10 + body.Length)));
        BigEndian.WriteUInt16(buffer.AsSpan(4), 256);
        "RSA1"u8.CopyTo(buffer.AsSpan(6));
        BigEndian.WriteUInt16(buffer.AsSpan(10), authType);
        BigEndian.WriteUInt16(buffer.AsSpan(12), innerLength);
        body.CopyTo(buffer, 14);
        return buffer;
    }

    private static (byte Step, byte[] Body) ParseOuterFrame(ReadOnlySpan<byte> frame)
    {
        if (frame.Length < 4 + 10)
        {
            throw new RfbProtocolException("Authentication frame is truncated.");
        }

        var total = BigEndian.ReadUInt32(frame);
        // The leading field must count exactly the bytes after it, so a frame holding part of a
        // message, or more than one, is rejected.
        if (total != frame.Length - 4 || total > MaximumAuthFrame)
        {
            throw new RfbProtocolException("Authentication frame length is invalid.");
        }

        // The 32-bit value at offset 5 overlaps the marker at offset 9 and is only range-checked.
        // The marker is used only in the error text, and the value at offset 10 must equal the
        // body length.
        var marker = frame[9];
        var payloadLength = BigEndian.ReadUInt32(frame[10..]);
        var declaredLength = BigEndian.ReadUInt32(frame[5..]);
        if (declaredLength > MaximumAuthFrame ||
            declaredLength == 0 ||
            payloadLength != frame.Length - 14)
        {
            throw new RfbProtocolException(
                $"Authentication payload length is invalid (frame={frame.Length}, total={total}, x={declaredLength}, marker={marker:X2}, payload={payloadLength}, actualPayload={frame.Length - 14}).");
        }

        return (frame[4], frame[14..].ToArray());
    }

    /// <summary>
    /// A value over 65535 bytes makes the checked cast throw OverflowException; the destination
    /// must already be sized for the value.
    /// </summary>
    private static void WriteMedium(
        Span<byte> destination,
        ref int offset,
        ReadOnlySpan<byte> value)
    {
        BigEndian.WriteUInt16(destination[offset..], checked((ushort)value.Length));
        offset += 2;
        value.CopyTo(destination[offset..]);
        offset += value.Length;
    }

    private static void WriteOctets(
        Span<byte> destination,
        ref int offset,
        ReadOnlySpan<byte> value)
    {
        if (value.Length > byte.MaxValue)
        {
            throw new RfbProtocolException("Octet atom is too large.");
        }

        destination[offset++] = checked((byte)value.Length);
        value.CopyTo(destination[offset..]);
        offset += value.Length;
    }

    private static void WriteString(
        Span<byte> destination,
        ref int offset,
        ReadOnlySpan<byte> value) => WriteMedium(destination, ref offset, value);

    /// <summary>
    /// Reads fields in order by advancing a cursor, and each array it returns is a fresh copy.
    /// </summary>
    private ref struct AtomReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _offset;

        public AtomReader(ReadOnlySpan<byte> data) => _data = data;

        public byte ReadByte()
        {
            Require(1);
            return _data[_offset++];
        }

        public byte[] ReadMedium()
        {
            Require(2);
            var length = BigEndian.ReadUInt16(_data[_offset..]);
            _offset += 2;
            return Read(length);
        }

        public byte[] ReadOctets()
        {
            Require(1);
            return Read(_data[_offset++]);
        }

        public string ReadString() => Encoding.UTF8.GetString(ReadMedium());

        public ulong ReadUInt64()
        {
            Require(8);
            var value = BinaryPrimitives.ReadUInt64BigEndian(_data[_offset..]);
            _offset += 8;
            return value;
        }

        public uint ReadUInt32()
        {
            Require(4);
            var value = BigEndian.ReadUInt32(_data[_offset..]);
            _offset += 4;
            return value;
        }

        public void RequireEnd()
        {
            if (_offset != _data.Length)
            {
                throw new RfbProtocolException("Authentication payload has trailing data.");
            }
        }

        private byte[] Read(int length)
        {
            Require(length);
            var value = _data.Slice(_offset, length).ToArray();
            _offset += length;
            return value;
        }

        private void Require(int length)
        {
            // The check compares against the remaining length rather than computing offset +
            // length, so a large length cannot overflow.
            if (length < 0 || _offset > _data.Length - length)
            {
                throw new RfbProtocolException("Authentication atom is truncated.");
            }
        }
    }
}
