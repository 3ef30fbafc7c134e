using System.Buffers.Binary;
using System.Security.Cryptography;

namespace WelbeNo.Core;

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
    private ushort _sequence;
    private uint _roc;
    private uint _timestamp;
    private bool _disposed;

    public AppleSrtpSender(ReadOnlySpan<byte> keyBlob, uint ssrc)
    {
        // The 46-byte blob is a 32-byte AES master key followed by a 14-byte master salt; any
        // other length is rejected before any key is derived.
        if (keyBlob.Length != 46) throw new ArgumentException("Apple SRTP key blob must be 46 bytes.", nameof(keyBlob));
        _ssrc = ssrc;
        var masterKey = keyBlob[..32];
        var masterSalt = keyBlob[32..];
        // Labels 0, 1 and 2 derive the session encryption key, authentication key and salt from
        // the same master pair, so the three outputs differ only by label.
        _encryptionKey = SrtpKeyDerivation.Derive(masterKey, masterSalt, 0x00, 32);
        _authenticationKey = SrtpKeyDerivation.Derive(masterKey, masterSalt, 0x01, 20);
        _salt = SrtpKeyDerivation.Derive(masterKey, masterSalt, 0x02, 14);
    }


    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CryptographicOperations.ZeroMemory(_encryptionKey);
        CryptographicOperations.ZeroMemory(_authenticationKey);
        CryptographicOperations.ZeroMemory(_salt);
    }

    private static byte[] CreatePacketIv(ReadOnlySpan<byte> salt, uint ssrc, ulong index)
    {
        var iv = new byte[16];
        salt.CopyTo(iv);
        Span<byte> ssrcBytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(ssrcBytes, ssrc);
        // The SSRC is XORed big-endian into bytes 4..7 of the salt-prefixed IV, so two streams
        // sharing keys get distinct keystreams.
        for (var i = 0; i < 4; i++) iv[4 + i] ^= ssrcBytes[i];
        // XORs the 48-bit packet index into bytes 8..13, most significant byte first; bits above
        // 48 are dropped.
        for (var i = 0; i < 6; i++) iv[8 + i] ^= (byte)(index >> (40 - i * 8));
        return iv;
    }
}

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
    private readonly Dictionary<uint, (RetiredStream State, long Order)> _retired = new();
    private readonly Queue<(uint Ssrc, long Order)> _retiredOrder = new();
    private long _useCounter;
    private bool _disposed;
    private readonly Dictionary<uint, StreamState> _streams = new();

    public int TrackedStreams => _streams.Count;
    public int RetiredStreams => _retired.Count;
    public bool IsTracked(uint ssrc) => _streams.ContainsKey(ssrc);

    private void EvictLeastRecentlyUsed()
    {
        // Evicts the stream with the smallest LastUsed; a tie picks whichever MinBy meets first.
        var victim = _streams.MinBy(static pair => pair.Value.LastUsed);
        _streams.Remove(victim.Key);
        // The evicted stream keeps its counters in _retired so a returning SSRC cannot restart at
        // index zero.
        Retire(victim.Key, victim.Value.Retire());
    }

    private void Retire(uint ssrc, RetiredStream state)
    {
        var order = ++_retireCounter;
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
            // Rebuilds the queue from _retired sorted by order, leaving exactly one live entry per
            // retired SSRC.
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

    private sealed class StreamState
    {
        // 16 words * 64 bits = the 1024-packet RFC 3711 replay window.
        private const int WindowWords = 16;
        private readonly ulong[] _window = new ulong[WindowWords];
        private bool _initialized;
        private ulong _highestIndex;
        private ushort _highestSequence;
        private uint _roc;
        public long LastUsed { get; set; }

        public RetiredStream Retire() => new(_highestIndex, _highestSequence, _roc);

        // Resumes at the highest accepted counter with every window slot marked seen.
        public static StreamState Resume(RetiredStream retired)
        {
            var state = new StreamState
            {
                _initialized = true,
                _highestIndex = retired.HighestIndex,
                _highestSequence = retired.HighestSequence,
                _roc = retired.Roc
            };
            // Marking every slot as seen rejects anything at or below the resumed highest index,
            // because older packets from before retirement can no longer be told apart.
            Array.Fill(state._window, ulong.MaxValue);
            return state;
        }

        public uint EstimateRoc(ushort sequence)
        {
            if (!_initialized) return 0;
            // Sequence is far above the highest seen while the highest is in the lower half, so
            // the packet belongs to the previous rollover; ROC zero stays zero rather than
            // wrapping.
            if (_highestSequence < 32768 && sequence - _highestSequence > 32768)
                return _roc == 0 ? 0 : _roc - 1;
            // Highest is in the upper half and the sequence is far below it, so the counter has
            // wrapped and the packet belongs to the next rollover.
            if (_highestSequence >= 32768 && _highestSequence - 32768 > sequence)
                return _roc + 1;
            return _roc;
        }

        public bool IsReplay(ulong index)
        {
            if (!_initialized || index > _highestIndex) return false;
            // Indexes 1024 or more behind the highest fall outside the window and count as replays
            // even though their slot was never checked.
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
                // Slots between the old and new highest are cleared because, with a modulo-1024
                // window, they still hold bits from indexes 1024 earlier.
                var shift = index - _highestIndex;
                // A jump of 1024 or more leaves no slot in the window, so the whole bitmap is
                // cleared instead of looping.
                if (shift >= ReplayWindowPackets) Array.Clear(_window);
                else
                {
                    for (var offset = 1UL; offset <= shift; offset++) Mark(_highestIndex + offset, false);
                }
                _highestIndex = index;
            }
            Mark(index, true);
            // Only the highest packet updates the stored sequence and ROC; a late in-window packet
            // is marked but leaves the rollover estimate alone.
            if (index == _highestIndex)
            {
                _highestSequence = sequence;
                _roc = roc;
            }
        }

        private bool Seen(ulong index)
        {
            // Index modulo 1024 picks the bit: for example, index 1100 maps to position 76, word
            // 1, bit 12.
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
