using System.Runtime.InteropServices;

namespace TerminalManager.Controls;

/// <summary>
/// Comparisons on 32-bit frames held as rows of bytes.
/// </summary>
internal static class RdpFramePixels
{
    /// <summary>
    /// Whether every pixel of the frame equals <paramref name="pixel"/>.
    /// A frame too short for its stated size counts as not uniform.
    /// </summary>
    public static bool IsUniform(ReadOnlySpan<byte> frame, int width, int height, int stride, uint pixel)
    {
        // The last row needs only width*4 bytes, not a whole stride. For example, stride 400,
        // height 3 and width 90 need 800 + 360 = 1160 bytes.
        if (width <= 0 || height <= 0 || stride < width * 4 ||
            frame.Length < (long)stride * (height - 1) + width * 4)
            return false;

        for (var row = 0; row < height; row++)
        {
            // The cast reads each group of four bytes as one uint in machine byte order, so the
            // pixel value must be given in that same order.
            var pixels = MemoryMarshal.Cast<byte, uint>(frame.Slice(row * stride, width * 4));
            if (pixels.ContainsAnyExcept(pixel))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Whether two frames agree on the area both of them cover, measured from
    /// the top left corner. No common area, or a frame too short for it,
    /// counts as not equal.
    /// </summary>
    public static bool OverlapEquals(ReadOnlySpan<byte> a, int aw, int ah, int aStride,
        ReadOnlySpan<byte> b, int bw, int bh, int bStride)
    {
        // Frames of different sizes are compared only over their top-left overlap. For example,
        // 800x600 against 1024x500 compares 800x500.
        var width = Math.Min(aw, bw);
        var height = Math.Min(ah, bh);
        if (width <= 0 || height <= 0)
            return false;

        var rowBytes = width * 4;
        // The long cast keeps stride times height from overflowing int before the check.
        if (a.Length < (long)aStride * (height - 1) + rowBytes ||
            b.Length < (long)bStride * (height - 1) + rowBytes)
            return false;

        for (var row = 0; row < height; row++)
        {
            if (!a.Slice(row * aStride, rowBytes).SequenceEqual(b.Slice(row * bStride, rowBytes)))
                return false;
        }
        return true;
    }
}
