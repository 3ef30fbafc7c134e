/*
 * Protects and unprotects SRTP packets with keys taken from a 46-byte blob: a 32-byte master key
 * and a 14-byte master salt. Each side derives a 32-byte AES encryption key, a 20-byte HMAC-SHA1
 * key and a 14-byte session salt through SrtpKeyDerivation. The sender numbers one outgoing stream
 * with a 16-bit sequence plus a rollover counter. The receiver keeps per-SSRC counters and a
 * 1024-packet replay window, caps live streams at 64, and holds the counters of evicted streams in
 * a bounded retired map so they resume rather than restart.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace WelbeNo.Core;

/// <summary>
/// PacketIndex is the 48-bit value (rollover counter &lt;&lt; 16) | sequence, and Payload is the
/// decrypted body with any RTP padding removed.
/// </summary>
public sealed record DecryptedRtpPacket(
    byte PayloadType,
    bool Marker,
    ushort Sequence,
    uint Timestamp,
    uint Ssrc,
    ulong PacketIndex,
    byte[] Payload);

public sealed class AppleSrtpSender : IDisposable
{
    private readonly byte[] _encryptionKey;
    private readonly byte[] _authenticationKey;
    private readonly byte[] _salt;
    private readonly uint _ssrc;
    /// <summary>
    /// Sequence, rollover counter and timestamp all start at zero and change only at the end of
    /// each Protect call.
    /// </summary>
    private ushort _sequence;
    private uint _roc;
    private uint _timestamp;
    private bool _disposed;

    public AppleSrtpSender(ReadOnlySpan<byte> keyBlob, uint ssrc)
    {
        // The blob must be exactly 32 bytes of master key followed by 14 bytes of master salt,
        // because Derive rejects any other salt length.
        if (keyBlob.Length != 46) throw new ArgumentException("Apple SRTP key blob must be 46 bytes.", nameof(keyBlob));
        _ssrc = ssrc;
        var masterKey = keyBlob[..32];
        var masterSalt = keyBlob[32..];
        // Labels 0x00, 0x01 and 0x02 select the encryption key, the authentication key and the
        // salt; the lengths suit AES-256, the HMAC-SHA1 key and the IV salt.
        _encryptionKey = SrtpKeyDerivation.Derive(masterKey, masterSalt, 0x00, 32);
        _authenticationKey = SrtpKeyDerivation.Derive(masterKey, masterSalt, 0x01, 20);
        _salt = SrtpKeyDerivation.Derive(masterKey, masterSalt, 0x02, 14);
    }

    /// <summary>
    /// Encrypts and tags one RTP payload as the next packet of this stream: a 12-byte header with
    /// the given payload type, marker and timestamp step, the AES-CTR payload, then an 80-bit
    /// HMAC-SHA1 tag over header, payload and rollover counter.
    /// </summary>
    public byte[] Protect(byte payloadType, bool marker, uint timestampStep, ReadOnlySpan<byte> payload)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var sequence = _sequence;
        // Example: a rollover counter of 2 and sequence 5 give index 0x20005, which is 131077.
        var index = ((ulong)_roc << 16) | sequence;
        // The 12-byte header plus the payload plus the 10-byte tag; checked makes an oversized
        // payload throw instead of wrapping.
        var packet = new byte[checked(12 + payload.Length + 10)];
        // 0x80 sets version 2 with no padding, no extension and no CSRCs, which is why the header
        // is a fixed 12 bytes.
        packet[0] = 0x80;
        // Masking to 7 bits keeps the payload type from overwriting the marker bit.
        packet[1] = (byte)((marker ? 0x80 : 0) | (payloadType & 0x7F));
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), _timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
        payload.CopyTo(packet.AsSpan(12));
        // Only the payload is encrypted, so the header stays readable to the receiver.
        SrtpKeyDerivation.TransformAesCtr(_encryptionKey, CreatePacketIv(_salt, _ssrc, index), packet.AsSpan(12, payload.Length));
        // The authenticated bytes are header and ciphertext followed by the big-endian rollover
        // counter, so the counter is covered by the tag without ever being sent.
        var authenticated = new byte[12 + payload.Length + 4];
        packet.AsSpan(0, 12 + payload.Length).CopyTo(authenticated);
        BinaryPrimitives.WriteUInt32BigEndian(authenticated.AsSpan(12 + payload.Length), _roc);
        var tag = HMACSHA1.HashData(_authenticationKey, authenticated);
        // Only the first 10 bytes of the 20-byte HMAC-SHA1 output are kept as the tag.
        tag.AsSpan(0, 10).CopyTo(packet.AsSpan(12 + payload.Length));
        // The rollover counter advances when the 16-bit sequence wraps.
        _sequence++;
        // Example: after sequence 65535 is sent, the sequence becomes 0 and the counter becomes 1,
        // so the next index is 65536.
        if (_sequence == 0) _roc++;
        _timestamp += timestampStep;
        return packet;
    }

    public void Dispose()
    {
        // A second Dispose does nothing; after the first one, the zeroed keys can no longer be
        // used and Protect throws.
        if (_disposed) return;
        _disposed = true;
        CryptographicOperations.ZeroMemory(_encryptionKey);
        CryptographicOperations.ZeroMemory(_authenticationKey);
        CryptographicOperations.ZeroMemory(_salt);
    }

    /// <summary>
    /// Builds the 16-byte counter block: the salt fills bytes 0-13, the SSRC is XORed into bytes
    /// 4-7 and the 48-bit index into bytes 8-13, and bytes 14-15 start at zero as the per-block
    /// counter.
    /// </summary>
    private static byte[] CreatePacketIv(ReadOnlySpan<byte> salt, uint ssrc, ulong index)
    {
        var iv = new byte[16];
        salt.CopyTo(iv);
        Span<byte> ssrcBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(ssrcBytes, ssrc);
        for (var i = 0; i < 4; i++) iv[4 + i] ^= ssrcBytes[i];
        // Shifts of 40 down to 0 place index bits 47-40 in byte 8 and bits 7-0 in byte 13.
        for (var i = 0; i < 6; i++) iv[8 + i] ^= (byte)(index >> (40 - i * 8));
        return iv;
    }
}

/// <summary>
/// One key decrypts every SSRC seen on the connection, and each stream keeps its own rollover and
/// replay state.
/// </summary>
public sealed class AppleSrtpReceiver : IDisposable
{
    public const int MaximumStreams = 64;
    public const int ReplayWindowPackets = 1024;
    public const int MaximumRetiredStreams = 1024;
    // Retirement order.
    private long _retireCounter;
    private readonly byte[] _encryptionKey;
    private readonly byte[] _authenticationKey;
    private readonly byte[] _salt;
    /// <summary>
    /// Maps an SSRC to its saved counters and the stamp of its latest retirement.
    /// </summary>
    private readonly Dictionary<uint, (RetiredStream State, long Order)> _retired = new();
    /// <summary>
    /// Lists retirement events from oldest to newest; it may hold stale entries for SSRCs that were
    /// retired again or resumed.
    /// </summary>
    private readonly Queue<(uint Ssrc, long Order)> _retiredOrder = new();
    /// <summary>
    /// A logical clock: each packet handled for a tracked stream takes the next value as LastUsed.
    /// </summary>
    private long _useCounter;
    private bool _disposed;
    private readonly Dictionary<uint, StreamState> _streams = new();

    public int TrackedStreams => _streams.Count;
    public int RetiredStreams => _retired.Count;
    public bool IsTracked(uint ssrc) => _streams.ContainsKey(ssrc);

    private void EvictLeastRecentlyUsed()
    {
        // Scans at most MaximumStreams entries for the smallest LastUsed value.
        var victim = _streams.MinBy(static pair => pair.Value.LastUsed);
        _streams.Remove(victim.Key);
        // Saving the highest index means a stream that comes back cannot have its old packets
        // accepted again.
        Retire(victim.Key, victim.Value.Retire());
    }

    private void Retire(uint ssrc, RetiredStream state)
    {
        var order = ++_retireCounter;
        // Overwrites any earlier snapshot for this SSRC and leaves that snapshot's queue entry
        // stale.
        _retired[ssrc] = (state, order);
        _retiredOrder.Enqueue((ssrc, order));
        // Evict the genuinely oldest, skipping stale queue entries for re-retired SSRCs.
        while (_retired.Count > MaximumRetiredStreams && _retiredOrder.TryDequeue(out var head))
            if (_retired.TryGetValue(head.Ssrc, out var current) && current.Order == head.Order)
                _retired.Remove(head.Ssrc);
        // Bound the queue itself: re-retiring the same SSRC grows it without
        // shrinking _retired, so compact stale entries once it drifts too far.
        if (_retiredOrder.Count > MaximumRetiredStreams * 2)
        {
            // Rebuilds the queue from _retired in ascending order, so it holds exactly one current
            // entry per retired SSRC.
            var ordered = _retired.Select(static pair => (pair.Key, pair.Value.Order))
                .OrderBy(static entry => entry.Order).ToArray();
            _retiredOrder.Clear();
            foreach (var item in ordered) _retiredOrder.Enqueue(item);
        }
    }

    public AppleSrtpReceiver(ReadOnlySpan<byte> keyBlob)
    {
        if (keyBlob.Length != 46) throw new ArgumentException("Apple SRTP key blob must be 46 bytes.", nameof(keyBlob));
        var masterKey = keyBlob[..32];
        var masterSalt = keyBlob[32..];
        _encryptionKey = SrtpKeyDerivation.Derive(masterKey, masterSalt, 0x00, 32);
        _authenticationKey = SrtpKeyDerivation.Derive(masterKey, masterSalt, 0x01, 20);
        _salt = SrtpKeyDerivation.Derive(masterKey, masterSalt, 0x02, 14);
    }

    /// <summary>
    /// Checks, replay-filters and decrypts one SRTP packet; null when it is too short, not RTP
    /// version 2, fails its tag or was already seen. Streams past <see cref="MaximumStreams"/> push
    /// out the least recently used one, whose counters are kept so it cannot start over.
    /// </summary>
    public DecryptedRtpPacket? TryUnprotect(ReadOnlySpan<byte> packet)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // 22 bytes is a bare 12-byte header plus the 10-byte tag; the version sits in the top two
        // bits of the first byte.
        if (packet.Length < 12 + 10 || packet[0] >> 6 != 2) return null;
        // The low four bits count 4-byte CSRC entries, so the header can grow to 72 bytes.
        var csrcCount = packet[0] & 0x0F;
        var headerLength = 12 + csrcCount * 4;
        if ((packet[0] & 0x10) != 0)
        {
            // Ensures the 16-bit extension length at headerLength+2 can be read before it is used.
            if (packet.Length < headerLength + 4 + 10) return null;
            // The extension length counts 32-bit words after its 4-byte header; for example,
            // length 2 adds 4 + 8 bytes.
            headerLength += 4 + BinaryPrimitives.ReadUInt16BigEndian(packet[(headerLength + 2)..]) * 4;
        }
        // The last 10 bytes are the tag, and the header must end at or before them.
        var bodyEnd = packet.Length - 10;
        if (headerLength > bodyEnd) return null;
        var sequence = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        var timestamp = BinaryPrimitives.ReadUInt32BigEndian(packet[4..]);
        var ssrc = BinaryPrimitives.ReadUInt32BigEndian(packet[8..]);

        var known = _streams.TryGetValue(ssrc, out var state);
        if (!known)
        {
            // An unknown SSRC resumes from its retired snapshot, which is removed from the map, or
            // else starts fresh; it joins _streams only through Keep.
            state = _retired.Remove(ssrc, out var retired) ? StreamState.Resume(retired.State) : new StreamState();
        }
        var roc = state!.EstimateRoc(sequence);
        var index = ((ulong)roc << 16) | sequence;
        // Replays are dropped before the HMAC is computed; a known stream still has its LastUsed
        // refreshed.
        if (state.IsReplay(index)) return Keep(known, ssrc, state, null);

        // Everything except the tag is authenticated, followed by the estimated rollover counter,
        // so a wrong estimate makes the tag fail.
        var authenticated = new byte[bodyEnd + 4];
        packet[..bodyEnd].CopyTo(authenticated);
        BinaryPrimitives.WriteUInt32BigEndian(authenticated.AsSpan(bodyEnd), roc);
        var tag = HMACSHA1.HashData(_authenticationKey, authenticated);
        if (!CryptographicOperations.FixedTimeEquals(tag.AsSpan(0, 10), packet[bodyEnd..]))
            return Keep(known, ssrc, state, null);

        var payload = packet[headerLength..bodyEnd].ToArray();
        // The same IV construction as the sender is used, and applying AES-CTR a second time
        // restores the plaintext.
        SrtpKeyDerivation.TransformAesCtr(_encryptionKey, CreatePacketIv(_salt, ssrc, index), payload);
        // Padding, when flagged, is counted by the payload's last byte.
        if ((packet[0] & 0x20) != 0 && payload.Length > 0)
        {
            var padding = payload[^1];
            // Example: a 20-byte payload ending in 4 keeps 16 bytes; a count of 0 or one larger
            // than the payload rejects the packet.
            if (padding == 0 || padding > payload.Length) return Keep(known, ssrc, state, null);
            payload = payload[..^padding];
        }
        // The window and counters move only after the tag and padding checks pass, so rejected
        // packets cannot shift them.
        state.Accept(index, sequence, roc);
        return Keep(known, ssrc, state, new DecryptedRtpPacket(
            (byte)(packet[1] & 0x7F), (packet[1] & 0x80) != 0, sequence, timestamp, ssrc, index, payload));
    }

    /// <summary>Tracks a stream that produced a packet; an unknown stream whose packet failed is not tracked.</summary>
    private DecryptedRtpPacket? Keep(bool known, uint ssrc, StreamState state, DecryptedRtpPacket? result)
    {
        // An unknown stream is added to _streams only when its packet decrypted successfully.
        if (!known && result is null) return null;
        if (!known)
        {
            // Evicting before inserting keeps _streams at no more than MaximumStreams.
            if (_streams.Count >= MaximumStreams) EvictLeastRecentlyUsed();
            _streams[ssrc] = state;
        }
        state.LastUsed = ++_useCounter;
        return result;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CryptographicOperations.ZeroMemory(_encryptionKey);
        CryptographicOperations.ZeroMemory(_authenticationKey);
        CryptographicOperations.ZeroMemory(_salt);
        _streams.Clear();
        _retired.Clear();
        _retiredOrder.Clear();
    }

    /// <summary>
    /// Produces the same counter block as AppleSrtpSender.CreatePacketIv.
    /// </summary>
    private static byte[] CreatePacketIv(ReadOnlySpan<byte> salt, uint ssrc, ulong index)
    {
        var iv = new byte[16];
        salt.CopyTo(iv);
        Span<byte> ssrcBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(ssrcBytes, ssrc);
        for (var i = 0; i < 4; i++) iv[4 + i] ^= ssrcBytes[i];
        for (var i = 0; i < 6; i++) iv[8 + i] ^= (byte)(index >> (40 - i * 8));
        return iv;
    }

    // Counter-preserving retirement snapshot.
    private readonly record struct RetiredStream(ulong HighestIndex, ushort HighestSequence, uint Roc);

    /// <summary>
    /// Holds one stream's highest accepted index, with its sequence and counter, and a bitmap of
    /// the last 1024 indices keyed by index mod 1024.
    /// </summary>
    private sealed class StreamState
    {
        // 16 words * 64 bits = the 1024-packet RFC 3711 replay window.
        private const int WindowWords = 16;
        private readonly ulong[] _window = new ulong[WindowWords];
        /// <summary>
        /// This stays false until the first accepted packet, and while it is false every index
        /// passes the replay check.
        /// </summary>
        private bool _initialized;
        private ulong _highestIndex;
        private ushort _highestSequence;
        private uint _roc;
        public long LastUsed { get; set; }

        public RetiredStream Retire() => new(_highestIndex, _highestSequence, _roc);

        // Resumes at the highest accepted counter with every window slot marked seen.
        public static StreamState Resume(RetiredStream retired)
        {
            // Marking every slot as seen makes any index at or below the saved highest count as a
            // replay; only newer ones pass.
            var state = new StreamState
            {
                _initialized = true,
                _highestIndex = retired.HighestIndex,
                _highestSequence = retired.HighestSequence,
                _roc = retired.Roc
            };
            Array.Fill(state._window, ulong.MaxValue);
            return state;
        }

        public uint EstimateRoc(ushort sequence)
        {
            // A new stream assumes rollover counter 0 for its first packet.
            if (!_initialized) return 0;
            // A sequence more than 32768 ahead of a low highest sequence belongs to the previous
            // rollover. Example: highest 10, counter 3, sequence 65530 gives counter 2; the result
            // never goes below 0.
            if (_highestSequence < 32768 && sequence - _highestSequence > 32768)
                return _roc == 0 ? 0 : _roc - 1;
            // A sequence far behind a high highest sequence has wrapped. Example: highest 65530,
            // counter 3, sequence 5; since 32762 > 5, the result is counter 4.
            if (_highestSequence >= 32768 && _highestSequence - 32768 > sequence)
                return _roc + 1;
            return _roc;
        }

        public bool IsReplay(ulong index)
        {
            if (!_initialized || index > _highestIndex) return false;
            // An index 1024 or more below the highest is treated as a replay; for example, highest
            // 5000 rejects 3976.
            return _highestIndex - index >= ReplayWindowPackets || Seen(index);
        }

        public void Accept(ulong index, ushort sequence, uint roc)
        {
            if (!_initialized)
            {
                _initialized = true;
                _highestIndex = index;
                Array.Clear(_window);
            }
            else if (index > _highestIndex)
            {
                // Slots between the old and new highest still hold bits from 1024 indices earlier,
                // so they are cleared. Example: highest 100 moving to 103 clears 101 to 103, then
                // 103 is marked.
                var shift = index - _highestIndex;
                if (shift >= ReplayWindowPackets) Array.Clear(_window);
                else
                {
                    for (var offset = 1UL; offset <= shift; offset++) Mark(_highestIndex + offset, false);
                }
                _highestIndex = index;
            }
            Mark(index, true);
            // Only a new highest packet updates the sequence and counter, so late packets do not
            // move the base used by EstimateRoc.
            if (index == _highestIndex)
            {
                _highestSequence = sequence;
                _roc = roc;
            }
        }

        private bool Seen(ulong index)
        {
            // Example: index 1100 gives position 76, which is bit 12 of word 1.
            var position = (int)(index % ReplayWindowPackets);
            return (_window[position / 64] & (1UL << (position % 64))) != 0;
        }

        private void Mark(ulong index, bool seen)
        {
            var position = (int)(index % ReplayWindowPackets);
            if (seen) _window[position / 64] |= 1UL << (position % 64);
            else _window[position / 64] &= ~(1UL << (position % 64));
        }
    }
}
