using System.Buffers.Binary;

namespace WelbeNo.Core;

/// <summary>
/// Checks that a binary property list's offset table and objects stay inside the bytes given, so a
/// hostile length cannot make the parser read past them or allocate without bound.
/// </summary>
internal static class BinaryPlistBounds
{
    private const int HeaderLength = 8;
    private const int TrailerLength = 32;

    public static bool IsBounded(ReadOnlySpan<byte> plist)
    {
        if (plist.Length < HeaderLength + TrailerLength) return false;
        var trailer = plist[^TrailerLength..];
        int offsetSize = trailer[6];
        int refSize = trailer[7];
        if (offsetSize is < 1 or > 8 || refSize is < 1 or > 8) return false;
        var objectCount = BinaryPrimitives.ReadUInt64BigEndian(trailer[8..]);
        var topObject = BinaryPrimitives.ReadUInt64BigEndian(trailer[16..]);
        var tableOffset = BinaryPrimitives.ReadUInt64BigEndian(trailer[24..]);
        var tableLimit = (ulong)(plist.Length - TrailerLength);
        if (objectCount == 0 || objectCount > 1_000_000 || topObject >= objectCount) return false;
        if (tableOffset < HeaderLength || tableOffset > tableLimit) return false;
        if (objectCount * (ulong)offsetSize > tableLimit - tableOffset) return false;

        for (ulong index = 0; index < objectCount; index++)
        {
            var entry = plist.Slice((int)(tableOffset + index * (ulong)offsetSize), offsetSize);
            ulong offset = 0;
            foreach (var b in entry) offset = (offset << 8) | b;
            // Every object lies between the header and the offset table.
            if (offset < HeaderLength || offset >= tableOffset) return false;
            if (!ObjectFits(plist[..(int)tableOffset], (int)offset, refSize)) return false;
        }
        return true;
    }

    /// <summary>Whether the object at <paramref name="offset"/> ends before <paramref name="objects"/> does.</summary>
    private static bool ObjectFits(ReadOnlySpan<byte> objects, int offset, int refSize)
    {
        var marker = objects[offset];
        var kind = marker >> 4;
        var info = marker & 0x0F;
        long position = offset + 1;
        long length;
        switch (kind)
        {
            case 0x0: return true; // null, booleans, fill
            case 0x1: length = 1L << info; break; // integer
            case 0x2: length = 1L << info; break; // real
            case 0x3: length = 8; break; // date
            case 0x4: // data
            case 0x5: // ASCII string
            case 0x6: // UTF-16 string
            case 0x8: // UID
            case 0xA: // array
            case 0xC: // set
            case 0xD: // dictionary
                long count = info;
                if (kind == 0x8) count = info + 1;
                else if (info == 0x0F)
                {
                    // The count follows as an integer object.
                    if (position >= objects.Length) return false;
                    var countMarker = objects[(int)position];
                    if (countMarker >> 4 != 0x1 || (countMarker & 0x0F) > 3) return false;
                    var countBytes = 1 << (countMarker & 0x0F);
                    if (position + 1 + countBytes > objects.Length) return false;
                    count = 0;
                    foreach (var b in objects.Slice((int)position + 1, countBytes)) count = (count << 8) | b;
                    if (count < 0) return false;
                    position += 1 + countBytes;
                }
                length = kind switch
                {
                    0x6 => count * 2,
                    0xA or 0xC => count * refSize,
                    0xD => count * 2 * refSize,
                    _ => count,
                };
                break;
            default: return false;
        }
        return length >= 0 && position + length <= objects.Length;
    }
}
