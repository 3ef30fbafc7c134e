/*
 * Both directions derive the same three keys from a 46-byte blob through SrtpKeyDerivation and
 * share one packet layout: the RTCP bytes, a 4-byte big-endian index word whose high bit marks
 * encryption, then the first 10 bytes of an HMAC-SHA1 over everything before the tag. The sender
 * encrypts after the first eight octets and stamps the index; the receiver checks the tag, then
 * the replay window, then decrypts with the IV from AppleSrtcpSender.CreatePacketIv. Each instance
 * serialises its index state behind its own lock.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace WelbeNo.Core;

/// <summary>
/// Sender-side SRTCP over a 46-byte Apple key blob: labels 3/4/5 derive
/// the CTR key, auth key and salt, RTCP compounds are encrypted above the
/// first eight clear octets, and every datagram carries a monotonically
/// increasing 31-bit index (high bit set = encrypted) plus a 10-byte HMAC.
/// </summary>
public sealed class AppleSrtcpSender : IDisposable
{
    private readonly byte[] _encryptionKey;
    private readonly byte[] _authenticationKey;
    private readonly byte[] _salt;
    private readonly uint _senderSsrc;
    /// <summary>
    /// Next index to hand out; starts at 0 and advances once per Protect, so indices 0 through
    /// 0x7FFFFFFF are issued in order.
    /// </summary>
    private uint _index;
    private bool _disposed;
    private readonly object _gate = new();

    public AppleSrtcpSender(ReadOnlySpan<byte> keyBlob, uint senderSsrc)
    {
        if (keyBlob.Length != 46)
        {
            throw new ArgumentException("Apple SRTP key blob must be 46 bytes.", nameof(keyBlob));
        }
        _senderSsrc = senderSsrc;
        // The first 32 bytes are the master key and the remaining 14 go in as the second argument;
        // the three labels yield 32-, 20- and 14-byte outputs.
        var keyMaterial = keyBlob[..32];
        var assignedDerivationRate = keyBlob[32..];
        _encryptionKey = SrtpKeyDerivation.Derive(keyMaterial, assignedDerivationRate, 3, 32);
        _authenticationKey = SrtpKeyDerivation.Derive(keyMaterial, assignedDerivationRate, 4, 20);
        _salt = SrtpKeyDerivation.Derive(keyMaterial, assignedDerivationRate, 5, 14);
    }

    public byte[] Protect(ReadOnlySpan<byte> rtcp)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (rtcp.Length < 8 || rtcp[0] >> 6 != 2)
            {
                throw new ArgumentException("RTCP packet is invalid.", nameof(rtcp));
            }
            // Because the SSRC must match here, the receiver can rebuild the IV from the SSRC it
            // reads in the clear header.
            if (BinaryPrimitives.ReadUInt32BigEndian(rtcp.Slice(4, 4)) != _senderSsrc)
            {
                throw new ArgumentException(
                    "RTCP sender SSRC does not match the negotiated offer.",
                    nameof(rtcp));
            }
            // After index 0x7FFFFFFF is issued, _index becomes 0x80000000 and every later call
            // throws, so the flag bit is never reused as part of an index.
            if (_index > 0x7FFFFFFF)
            {
                throw new InvalidOperationException("SRTCP index exhausted.");
            }
            var index = _index++;
            // Layout is the RTCP length, plus 4 for the index word, plus 10 for the truncated tag;
            // checked turns an overflowing size into an exception.
            var raw = new byte[checked(rtcp.Length + 4 + 10)];
            rtcp.CopyTo(raw);
            // A bare 8-byte packet has no body to encrypt, yet it still gets the index word with
            // the high bit set, plus a tag.
            if (rtcp.Length > 8)
            {
                var iv = CreatePacketIv(_salt, _senderSsrc, index);
                SrtpKeyDerivation.TransformAesCtr(_encryptionKey, iv, raw.AsSpan(8, rtcp.Length - 8));
            }
            BinaryPrimitives.WriteUInt32BigEndian(
                raw.AsSpan(rtcp.Length),
                index | 0x8000_0000U);
            using var hmac = new HMACSHA1(_authenticationKey);
            // The tag covers the clear header, the ciphertext and the index word, the same span
            // the receiver hashes before it trusts the index.
            var tag = hmac.ComputeHash(raw, 0, rtcp.Length + 4);
            tag.AsSpan(0, 10).CopyTo(raw.AsSpan(rtcp.Length + 4));
            CryptographicOperations.ZeroMemory(tag);
            return raw;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Best-effort erasure of SRTP keying material.
        CryptographicOperations.ZeroMemory(_encryptionKey);
        CryptographicOperations.ZeroMemory(_authenticationKey);
        CryptographicOperations.ZeroMemory(_salt);
    }

    /// <summary>
    /// The 14-byte salt fills IV bytes 0 to 13, the SSRC is XORed into bytes 4 to 7, and the index
    /// into bytes 10 to 13; bytes 14 and 15 stay zero for the CTR counter. For example, index
    /// 0x01020304 XORs 01, 02, 03 and 04 into bytes 10 to 13.
    /// </summary>
    internal static byte[] CreatePacketIv(ReadOnlySpan<byte> salt, uint ssrc, uint index)
    {
        var iv = new byte[16];
        salt.CopyTo(iv);
        Span<byte> ssrcBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(ssrcBytes, ssrc);
        for (var i = 0; i < 4; i++)
        {
            iv[4 + i] ^= ssrcBytes[i];
        }
        iv[10] ^= (byte)(index >> 24);
        iv[11] ^= (byte)(index >> 16);
        iv[12] ^= (byte)(index >> 8);
        iv[13] ^= (byte)index;
        return iv;
    }
}

/// <summary>
/// Receiver side of Apple SRTCP: the same labels-3/4/5 CTR key, salt and
/// HMAC-SHA1 key split as the sender direction, with a 64-packet replay
/// window on the 31-bit index.
/// </summary>
public sealed class AppleSrtcpReceiver : IDisposable
{
    private readonly byte[] _encryptionKey;
    private readonly byte[] _authenticationKey;
    private readonly byte[] _salt;
    /// <summary>
    /// Bit k of _replayWindow records whether index _highestIndex minus k has been accepted.
    /// </summary>
    private uint _highestIndex;
    private ulong _replayWindow;
    private bool _indexInitialized;
    private bool _disposed;
    private readonly object _gate = new();

    public AppleSrtcpReceiver(ReadOnlySpan<byte> keyBlob)
    {
        if (keyBlob.Length != 46)
        {
            throw new ArgumentException("Apple SRTP key blob must be 46 bytes.", nameof(keyBlob));
        }
        var keyMaterial = keyBlob[..32];
        var assignedDerivationRate = keyBlob[32..];
        _encryptionKey = SrtpKeyDerivation.Derive(keyMaterial, assignedDerivationRate, 3, 32);
        _authenticationKey = SrtpKeyDerivation.Derive(keyMaterial, assignedDerivationRate, 4, 20);
        _salt = SrtpKeyDerivation.Derive(keyMaterial, assignedDerivationRate, 5, 14);
    }

    /// <summary>
    /// With highest 100 and window 1, index 103 shifts the window by 3 to 0b1001 and becomes
    /// highest; 101 then sets bit 2 and is accepted, a second 101 is refused, and 39 (offset 64) is
    /// refused.
    /// </summary>
    private bool AcceptIndex(uint index)
    {
        if (!_indexInitialized)
        {
            _indexInitialized = true;
            _highestIndex = index;
            _replayWindow = 1;
            return true;
        }
        if (index > _highestIndex)
        {
            var shift = (int)(index - _highestIndex);
            _replayWindow = shift >= 64 ? 1 : (_replayWindow << shift) | 1;
            _highestIndex = index;
            return true;
        }
        var offset = _highestIndex - index;
        if (offset >= 64)
        {
            return false;
        }
        var bit = 1UL << (int)offset;
        if ((_replayWindow & bit) != 0)
        {
            return false;
        }
        _replayWindow |= bit;
        return true;
    }

    /// <summary>
    /// Checks the tag, the replay window and the encryption flag of one SRTCP packet and returns the
    /// plain RTCP; null when it fails any of them.
    /// </summary>
    public byte[]? Unprotect(ReadOnlySpan<byte> packet)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The minimum of 22 bytes is an 8-byte header plus the 4-byte index word and the
            // 10-byte tag; 14 of those bytes trail the RTCP.
            if (packet.Length < 8 + 4 + 10 || packet[0] >> 6 != 2) return null;
            var rtcpLength = packet.Length - 14;
            var tag = HMACSHA1.HashData(_authenticationKey, packet[..(rtcpLength + 4)]);
            if (!CryptographicOperations.FixedTimeEquals(tag.AsSpan(0, 10), packet[(rtcpLength + 4)..]))
                return null;
            var word = BinaryPrimitives.ReadUInt32BigEndian(packet[rtcpLength..]);
            var index = word & 0x7FFF_FFFFu;
            // The window is updated only after the tag has matched, so a forged packet cannot
            // advance or poison it.
            if (!AcceptIndex(index)) return null;
            var rtcp = packet[..rtcpLength].ToArray();
            // Packets with the flag clear, or with only the 8-byte header, are returned as
            // received.
            if ((word & 0x8000_0000u) != 0 && rtcpLength > 8)
            {
                var ssrc = BinaryPrimitives.ReadUInt32BigEndian(rtcp.AsSpan(4));
                var iv = AppleSrtcpSender.CreatePacketIv(_salt, ssrc, index);
                SrtpKeyDerivation.TransformAesCtr(_encryptionKey, iv, rtcp.AsSpan(8));
            }
            return rtcp;
        }
    }

    /// <summary>
    /// A second call returns early; after the first, Unprotect throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Best-effort erasure of SRTP keying material.
        CryptographicOperations.ZeroMemory(_encryptionKey);
        CryptographicOperations.ZeroMemory(_authenticationKey);
        CryptographicOperations.ZeroMemory(_salt);
    }
}
