/*
 * Turns decrypted RTP payloads carrying HEVC into NAL units, and separately parses a binary
 * display-layout payload into a content rectangle. Push reads the NAL type from the payload header
 * and sends single units, aggregations and fragments to separate parsers. Only fragments keep
 * state: they are held per SSRC and timestamp until the end fragment arrives. HevcAccessUnit
 * groups units and reports whether they hold a picture or a key frame.
 */
using System.Buffers.Binary;

namespace WelbeNo.Core;

public sealed record AppleDisplayLayout(
    int BackingWidth,
    int BackingHeight,
    int ContentX,
    int ContentY,
    int ContentWidth,
    int ContentHeight)
{
    const int HeaderBytes = 20;
    const int DisplayBytes = 56;
    public int Version { get; init; }
    public uint Flags { get; init; }

    /// <summary>
    /// Flag bits are reported only for version 5 or later; older payloads yield null rather than
    /// false.
    /// </summary>
    public bool? OnVirtualDisplay => Version >= 5 ? (Flags & 0x0000_0001) != 0 : null;
    public bool? AtLoginWindow => Version >= 5 ? (Flags & 0x0000_0010) != 0 : null;

    /// <summary>
    /// Reads big-endian fields from a 20-byte header, then walks up to displayCount 56-byte
    /// records, stopping at the first record that would run past the payload. It unions every
    /// non-empty display and clips right and bottom to a nonzero backing size. For example,
    /// displays spanning x 0 to 1920 and 1920 to 3840 with backing width 2560 give ContentX 0 and
    /// ContentWidth 2560.
    /// </summary>
    public static AppleDisplayLayout? TryParse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < HeaderBytes) return null;
        var backingWidth = BinaryPrimitives.ReadUInt16BigEndian(payload[6..]);
        var backingHeight = BinaryPrimitives.ReadUInt16BigEndian(payload[8..]);
        var displayCount = BinaryPrimitives.ReadUInt16BigEndian(payload[18..]);
        var left = int.MaxValue;
        var top = int.MaxValue;
        var right = 0;
        var bottom = 0;
        var nonEmpty = false;
        for (var index = 0; index < displayCount; index++)
        {
            var offset = HeaderBytes + (DisplayBytes * index);
            if (offset + DisplayBytes > payload.Length) break;
            var displayTop = BinaryPrimitives.ReadUInt16BigEndian(payload[(offset + 28)..]);
            var displayLeft = BinaryPrimitives.ReadUInt16BigEndian(payload[(offset + 30)..]);
            var displayBottom = BinaryPrimitives.ReadUInt16BigEndian(payload[(offset + 32)..]);
            var displayRight = BinaryPrimitives.ReadUInt16BigEndian(payload[(offset + 34)..]);
            // Zero-size or inverted rectangles are skipped so they cannot stretch the union.
            if (displayRight <= displayLeft || displayBottom <= displayTop) continue;
            nonEmpty = true;
            left = Math.Min(left, displayLeft);
            top = Math.Min(top, displayTop);
            right = Math.Max(right, displayRight);
            bottom = Math.Max(bottom, displayBottom);
        }
        if (!nonEmpty) return null;
        if (backingWidth > 0) right = Math.Min(right, backingWidth);
        if (backingHeight > 0) bottom = Math.Min(bottom, backingHeight);
        if (right <= left || bottom <= top) return null;
        return new AppleDisplayLayout(backingWidth, backingHeight, left, top, right - left, bottom - top)
        {
            Version = BinaryPrimitives.ReadUInt16BigEndian(payload),
            Flags = BinaryPrimitives.ReadUInt32BigEndian(payload[14..])
        };
    }
}

public sealed record HevcNalUnit(ushort Donl, uint Timestamp, uint Ssrc, byte[] Data);

public sealed class AppleHevcDepayloader
{
    public const int MaximumFragmentBytes = 8_388_608;
    public const int MaximumOpenFragments = 16;
    /// <summary>
    /// Partial fragmented units, one per SSRC and timestamp pair; _arrivalCounter orders them so
    /// the oldest can be evicted.
    /// </summary>
    readonly Dictionary<(uint Ssrc, uint Timestamp), FragmentAssembly> _fragments = new();
    long _arrivalCounter;

    public int OpenFragmentCount => _fragments.Count;
    public long OpenFragmentBytes => _fragments.Values.Sum(assembly => assembly.Data.Length);

    public void Reset() => _fragments.Clear();

    public IReadOnlyList<HevcNalUnit> Push(DecryptedRtpPacket packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        var payload = packet.Payload.AsSpan();
        if (payload.Length < 4) return [];
        // The NAL type is bits 1 to 6 of the first byte; 48 routes to aggregation, 49 to fragment
        // reassembly, anything else is one unit. Each path reads the two-byte DONL at offset 2,
        // hence the 4-byte minimum.
        var nalType = (payload[0] >> 1) & 0x3f;
        return nalType switch
        {
            48 => ParseAggregation(packet, payload),
            49 => ParseFragment(packet, payload),
            _ => [ParseSingle(packet, payload)]
        };
    }

    /// <summary>
    /// Drops the DONL at bytes 2 and 3 but keeps the two-byte NAL header, so a 10-byte payload
    /// yields 8 bytes of data.
    /// </summary>
    static HevcNalUnit ParseSingle(DecryptedRtpPacket packet, ReadOnlySpan<byte> payload)
    {
        var data = new byte[payload.Length - 2];
        payload[..2].CopyTo(data);
        payload[4..].CopyTo(data.AsSpan(2));
        return new HevcNalUnit(BinaryPrimitives.ReadUInt16BigEndian(payload[2..4]), packet.Timestamp, packet.Ssrc, data);
    }

    /// <summary>
    /// Each aggregated unit is a two-byte length then that many bytes, all tagged with the single
    /// DONL read at offset 2. A truncated length or one below 2 stops parsing and returns the units
    /// already read.
    /// </summary>
    static IReadOnlyList<HevcNalUnit> ParseAggregation(DecryptedRtpPacket packet, ReadOnlySpan<byte> payload)
    {
        var donl = BinaryPrimitives.ReadUInt16BigEndian(payload[2..4]);
        var offset = 4;
        var units = new List<HevcNalUnit>();
        while (offset < payload.Length)
        {
            if (payload.Length - offset < 2) return units;
            var length = BinaryPrimitives.ReadUInt16BigEndian(payload[offset..]);
            offset += 2;
            if (length < 2 || length > payload.Length - offset) return units;
            units.Add(new HevcNalUnit(donl, packet.Timestamp, packet.Ssrc, payload.Slice(offset, length).ToArray()));
            offset += length;
        }
        return units;
    }

    IReadOnlyList<HevcNalUnit> ParseFragment(DecryptedRtpPacket packet, ReadOnlySpan<byte> payload)
    {
        if (payload.Length < 6) return [];
        var fuHeader = payload[2];
        var start = (fuHeader & 0x80) != 0;
        var end = (fuHeader & 0x40) != 0;
        var donl = BinaryPrimitives.ReadUInt16BigEndian(payload[3..5]);

        if (start)
        {
            // Rebuilds the first header byte by keeping bits 0x81 of the payload header and
            // inserting the FU header's six type bits at bits 1 to 6; byte 1 is copied and data
            // starts at offset 5.
            var originalHeader0 = (byte)((payload[0] & 0x81) | ((fuHeader & 0x3f) << 1));
            var key = (packet.Ssrc, packet.Timestamp);
            var assembly = new FragmentAssembly(packet.Timestamp, donl, ++_arrivalCounter);
            assembly.Data.WriteByte(originalHeader0);
            assembly.Data.WriteByte(payload[1]);
            assembly.Data.Write(payload[5..]);
            // A new start for the same key replaces any unfinished assembly. The lowest arrival
            // numbers are then evicted down to 16; the new entry has the highest number, so it
            // survives.
            _fragments[key] = assembly;
            while (_fragments.Count > MaximumOpenFragments)
                _fragments.Remove(_fragments.MinBy(pair => pair.Value.Arrival).Key);
            // A fragment with both start and end bits completes at once.
            if (!end) return [];
        }
        else
        {
            var key = (packet.Ssrc, packet.Timestamp);
            // A continuation with no open assembly or a different DONL discards the key, so one
            // lost start drops the whole unit.
            if (!_fragments.TryGetValue(key, out var assembly) || assembly.Donl != donl)
            {
                _fragments.Remove(key);
                return [];
            }
            // Checks the length after appending the bytes past offset 5 against the cap.
            if (assembly.Data.Length + payload.Length - 5 > MaximumFragmentBytes)
            {
                _fragments.Remove(key);
                return [];
            }
            assembly.Data.Write(payload[5..]);
            if (!end) return [];
        }

        var completeKey = (packet.Ssrc, packet.Timestamp);
        var complete = _fragments[completeKey];
        _fragments.Remove(completeKey);
        return [new HevcNalUnit(complete.Donl, complete.Timestamp, packet.Ssrc, complete.Data.ToArray())];
    }

    sealed class FragmentAssembly(uint timestamp, ushort donl, long arrival)
    {
        public uint Timestamp { get; } = timestamp;
        public ushort Donl { get; } = donl;
        public long Arrival { get; } = arrival;
        public MemoryStream Data { get; } = new();
    }
}

public sealed record HevcAccessUnit(
    uint Timestamp,
    int TileIndex,
    IReadOnlyList<HevcNalUnit> Units,
    IReadOnlyList<uint> Ssrcs)
{
    /// <summary>
    /// IRAP types 16 to 21 mark a key frame; picture types also include the slice types 0 to 9.
    /// </summary>
    public bool ContainsIrap => Units.Any(unit =>
    {
        var type = HevcNalType(unit);
        return type is >= 16 and <= 21;
    });

    public bool ContainsPicture => Units.Any(unit =>
    {
        var type = HevcNalType(unit);
        return type is (>= 0 and <= 9) or (>= 16 and <= 21);
    });

    /// <summary>
    /// An empty unit yields -1, which is in neither range, so it is never a picture or key frame.
    /// </summary>
    static int HevcNalType(HevcNalUnit unit) =>
        unit.Data.Length == 0 ? -1 : (unit.Data[0] >> 1) & 0x3f;
}
