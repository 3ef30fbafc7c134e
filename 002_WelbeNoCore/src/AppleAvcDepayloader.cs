/*
 * Turns decrypted RTP payloads into whole H.264 NAL units, using the low five bits of the first
 * byte to choose the case. Single units are copied, and STAP-A packets are split by their 16-bit
 * size prefixes. FU-A and FU-B fragments are kept across Push calls in a map keyed by SSRC and
 * timestamp until an end fragment completes them, and Reset discards any that are still partial.
 */
using System.Buffers.Binary;

namespace WelbeNo.Core;

/// <summary>Complete H.264 NAL payload (without any AVCC/Annex B length prefix).</summary>
public sealed record AvcNalUnit(uint Timestamp, uint Ssrc, byte[] Data);

/// <summary>Single-NAL, STAP-A, FU-A and FU-B depacketization.</summary>
public sealed class AppleAvcDepayloader
{
    private sealed class FragmentAssembly
    {
        public FragmentAssembly(uint timestamp, long arrival)
        {
            Timestamp = timestamp;
            Arrival = arrival;
            Data = new MemoryStream();
        }

        public uint Timestamp { get; }
        public long Arrival { get; }
        public MemoryStream Data { get; }
    }

    private const int NalStapA = 24;
    private const int NalFuA = 28;
    private const int NalFuB = 29;

    public const int MaximumFragmentBytes = 8 * 1024 * 1024;
    public const int MaximumOpenFragments = 16;

    /// <summary>
    /// Each assembly gets an increasing arrival number, which picks the oldest one to evict.
    /// </summary>
    private readonly Dictionary<(uint Ssrc, uint Timestamp), FragmentAssembly> _fragments = new();
    private long _arrivalCounter;

    public int OpenFragmentCount => _fragments.Count;
    public long OpenFragmentBytes => _fragments.Values.Sum(assembly => assembly.Data.Length);

    public void Reset() => _fragments.Clear();

    public IReadOnlyList<AvcNalUnit> Push(DecryptedRtpPacket packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        var payload = packet.Payload;
        if (payload.Length == 0)
        {
            return [];
        }

        // 0x92 would otherwise mask to type 18 and be emitted as a single unit.
        if (payload[0] == 0x92)
        {
            return [];
        }

        var type = payload[0] & 0x1F;
        if (type is NalFuA or NalFuB)
        {
            return ParseFragment(packet, payload, type);
        }

        if (type == NalStapA)
        {
            return ParseAggregation(packet, payload);
        }

        if (type is >= 1 and <= 23)
        {
            return [ParseSingle(packet, payload)];
        }

        return [];
    }

    private static AvcNalUnit ParseSingle(DecryptedRtpPacket packet, byte[] payload)
    {
        return new AvcNalUnit(packet.Timestamp, packet.Ssrc, (byte[])payload.Clone());
    }

    private IReadOnlyList<AvcNalUnit> ParseFragment(
        DecryptedRtpPacket packet,
        byte[] payload,
        int type)
    {
        // FU-B has two more header bytes than FU-A, which are skipped and not copied.
        var headerLength = type == NalFuB ? 4 : 2;
        if (payload.Length < headerLength)
        {
            return [];
        }

        var flags = payload[1];
        var start = (flags & 0x80) != 0;
        var end = (flags & 0x40) != 0;
        var originalType = flags & 0x1F;

        if (start)
        {
            // The F and NRI bits come from the FU indicator and the type from the FU header;
            // indicator 0x7C and header 0x85 give 0x65.
            var nalHeader = (byte)((payload[0] & 0xE0) | originalType);
            var assembly = new FragmentAssembly(
                packet.Timestamp,
                ++_arrivalCounter);
            assembly.Data.WriteByte(nalHeader);
            assembly.Data.Write(payload.AsSpan(headerLength));
            _fragments[(packet.Ssrc, packet.Timestamp)] = assembly;

            // The new assembly has the highest arrival number, so eviction never removes it.
            while (_fragments.Count > MaximumOpenFragments)
            {
                var oldest = _fragments.MinBy(pair => pair.Value.Arrival).Key;
                _fragments.Remove(oldest);
            }

            if (!end)
            {
                return [];
            }
        }
        else if (!_fragments.TryGetValue((packet.Ssrc, packet.Timestamp), out var assembly))
        {
            // A continuation whose start was never seen, or was evicted, yields nothing.
            _fragments.Remove((packet.Ssrc, packet.Timestamp));
            return [];
        }
        else
        {
            // An assembly over the limit is dropped, so its later fragments also yield nothing.
            if (assembly.Data.Length + payload.Length - headerLength > MaximumFragmentBytes)
            {
                _fragments.Remove((packet.Ssrc, packet.Timestamp));
                return [];
            }

            assembly.Data.Write(payload.AsSpan(headerLength));
            if (!end)
            {
                return [];
            }
        }

        // A packet with both start and end bits set reaches here directly from the start branch.
        var completed = _fragments[(packet.Ssrc, packet.Timestamp)];
        _fragments.Remove((packet.Ssrc, packet.Timestamp));
        return [new AvcNalUnit(completed.Timestamp, packet.Ssrc, completed.Data.ToArray())];
    }

    private static IReadOnlyList<AvcNalUnit> ParseAggregation(
        DecryptedRtpPacket packet,
        byte[] payload)
    {
        var units = new List<AvcNalUnit>();
        // Offset 1 skips the one-byte STAP-A header.
        var offset = 1;
        while (offset + 2 <= payload.Length)
        {
            var size = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(offset, 2));
            offset += 2;
            // A zero size or a truncated unit ends parsing, and the units already read are still
            // returned.
            if (size == 0 || offset + size > payload.Length)
            {
                break;
            }

            units.Add(new AvcNalUnit(packet.Timestamp, packet.Ssrc, payload.AsSpan(offset, size).ToArray()));
            offset += size;
        }

        return units;
    }
}
