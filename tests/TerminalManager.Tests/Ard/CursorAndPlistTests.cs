using System.Buffers.Binary;
using System.IO.Compression;
using Claunia.PropertyList;
using WelbeNo.Core;

namespace TerminalManager.Tests.Ard;

public class CursorAndPlistTests
{
    /// <summary>
    /// Builds a cursor payload: a big-endian id, the big-endian length of the zlib stream, then the
    /// stream. The `extra` zero bytes are compressed along with the image, so the inflated size no
    /// longer matches the cursor.
    /// </summary>
    private static FramebufferRectangle Cursor(uint id, byte[] image, int extra = 0)
    {
        using var packed = new MemoryStream();
        // The stream is left open and disposed before `packed.Length` is read, so the compressed
        // data is complete and still readable.
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write([.. image, .. new byte[extra]]);
        var data = new byte[8 + packed.Length];
        BinaryPrimitives.WriteUInt32BigEndian(data, id);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(4), (uint)packed.Length);
        packed.ToArray().CopyTo(data, 8);
        // The rectangle's x and y (3, 4) become the hot spot. Its 2x1 size means the image must
        // inflate to exactly 2*4 colour bytes plus 2 mask bytes, which is 10.
        return new FramebufferRectangle(3, 4, 2, 1, AppleCursorCodec.Encoding, data);
    }

    [Fact]
    public void ACursorInflatesToItsExactSizeAndIsRememberedByItsId()
    {
        var cache = new AppleCursorCache();
        // Two BGRA pixels, then one mask byte each.
        byte[] image = [1, 2, 3, 0, 5, 6, 7, 0, 0xFF, 0x00];
        var shape = AppleCursorCodec.Decode(Cursor(9, image), cache);
        Assert.NotNull(shape);
        // The mask byte becomes the alpha: 0xFF over the first pixel, 0 over the second. The
        // colour bytes are kept as they are.
        Assert.Equal(new byte[] { 1, 2, 3, 0xFF, 5, 6, 7, 0 }, shape.Bgra);
        Assert.Equal((3, 4), (shape.HotspotX, shape.HotspotY));
        // A header naming a known id with a zero length is answered from the cache with the same
        // shape object.
        Assert.Same(shape, AppleCursorCodec.Decode(new FramebufferRectangle(0, 0, 2, 1, AppleCursorCodec.Encoding, [0, 0, 0, 9, 0, 0, 0, 0]), cache));

        // One byte short or one byte long does not match the header's size.
        Assert.Null(AppleCursorCodec.Decode(Cursor(10, image[..^1]), cache));
        Assert.Null(AppleCursorCodec.Decode(Cursor(11, image, extra: 1), cache));
        // A decode that fails caches nothing under its id.
        Assert.Null(cache.Get(11));
    }

    [Fact]
    public void APlistIsBoundedOnlyWhileItsOffsetsAndCountsStayInside()
    {
        var dictionary = new NSDictionary { ["width"] = new NSNumber(1920), ["names"] = new NSArray(new NSString("a"), new NSString("b")) };
        var plist = BinaryPropertyListWriter.WriteToArray(dictionary);
        Assert.True(BinaryPlistBounds.IsBounded(plist));

        // The first offset-table entry pointed past the table.
        var trailer = plist.AsSpan(plist.Length - 32);
        // A binary plist's trailer is its last 32 bytes, and its final 8 hold the big-endian
        // offset of the offset table.
        var table = (int)BinaryPrimitives.ReadUInt64BigEndian(trailer[24..]);
        var broken = (byte[])plist.Clone();
        // Only the entry's first byte is overwritten.
        broken[table] = 0xFF;
        Assert.False(BinaryPlistBounds.IsBounded(broken));

        // The array claims far more elements than there are bytes.
        var array = Array.FindIndex(plist, b => b == 0xA2);
        var grown = (byte[])plist.Clone();
        grown[array] = 0xAE;
        Assert.False(BinaryPlistBounds.IsBounded(grown));
    }
}
