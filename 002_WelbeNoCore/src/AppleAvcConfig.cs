using System.Buffers.Binary;

namespace WelbeNo.Core;

/// <summary>
/// Recover the (SPS, PPS) parameter sets out of an Apple AVC configuration
/// payload that holds an <c>avcC</c> box (<c>[big-endian length][NAL]</c> entries).
/// </summary>
public static class AppleAvcConfig
{
    public const byte Marker = 0x92; // 146

    /// <summary>(sps, pps), or null when none can be recovered from the payload.</summary>
    public static (byte[] Sps, byte[] Pps)? Parse(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // When an "avc1" sample entry is present, the box is looked for past it.
        var avc1 = IndexOf(payload, "avc1"u8, 0);
        var box = IndexOf(payload, "avcC"u8, avc1 >= 0 ? avc1 : 0);
        if (box < 0)
        {
            return null;
        }
        var i = box + 4;
        if (i + 6 > payload.Length)
        {
            return null;
        }
        // The avcC record starts with five header bytes (version, profile, compatibility, level,
        // length size); the sixth carries the SPS count in its low 5 bits, so 0xE1 means one SPS.
        var numSps = payload[i + 5] & 0x1F;
        i += 6;

        byte[]? sps = null;
        for (var k = 0; k < numSps; k++)
        {
            if (i + 2 > payload.Length)
            {
                return null;
            }
            var len = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i, 2));
            i += 2;
            // A declared length that runs past the payload rejects the whole payload rather than
            // returning a truncated set.
            if (i + len > payload.Length)
            {
                return null;
            }
            // Only the first SPS is kept, but later entries are still walked so that the PPS count
            // is read at the right offset.
            sps ??= payload.AsSpan(i, len).ToArray();
            i += len;
        }
        if (i + 1 > payload.Length)
        {
            return null;
        }
        var numPps = payload[i];
        i++;

        byte[]? pps = null;
        for (var k = 0; k < numPps; k++)
        {
            if (i + 2 > payload.Length)
            {
                return null;
            }
            var len = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(i, 2));
            i += 2;
            if (i + len > payload.Length)
            {
                return null;
            }
            // As with the SPS, only the first PPS is kept.
            pps ??= payload.AsSpan(i, len).ToArray();
            i += len;
        }
        // A count of zero leaves that set null, so the payload yields nothing.
        return sps is null || pps is null ? null : (sps, pps);
    }

    private static int IndexOf(byte[] data, ReadOnlySpan<byte> pattern, int start)
    {
        if (start < 0)
        {
            start = 0;
        }
        if (start >= data.Length)
        {
            return -1;
        }
        var index = data.AsSpan(start).IndexOf(pattern);
        // The match is relative to the slice, so start is added back to give an index into data.
        return index < 0 ? -1 : index + start;
    }
}
