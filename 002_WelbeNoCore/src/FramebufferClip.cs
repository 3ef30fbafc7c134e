namespace WelbeNo.Core;

/// <summary>Frames a received rectangle against the desktop it lands in, before a decoder reads its bytes.</summary>
public static class FramebufferClip
{
    /// <summary>A decoded rectangle confined to what still fits, or <see langword="null"/> when none of it does.</summary>
    /// <remarks>Only Raw and CopyRect rectangles are clipped; every other encoding is returned as it is.</remarks>
    public static FramebufferRectangle? ToDesktop(FramebufferRectangle rectangle, int width, int height)
    {
        // Other encodings are returned unclipped and unchecked.
        if (rectangle.Encoding is not (0 or 1)) return rectangle;

        // Negative when the rectangle starts past the edge, which returns null below.
        var kept = Math.Min(rectangle.Width, width - rectangle.X);
        var keptHeight = Math.Min(rectangle.Height, height - rectangle.Y);
        // Both destination and source must fit, so the kept size is the smaller of the two.
        if (rectangle.Encoding == 1) // CopyRect: the source must lie on the desktop too
        {
            kept = Math.Min(kept, width - rectangle.SourceX);
            keptHeight = Math.Min(keptHeight, height - rectangle.SourceY);
        }

        // The untouched rectangle is returned as is, keeping its original data array.
        if (kept == rectangle.Width && keptHeight == rectangle.Height) return rectangle;
        if (kept <= 0 || keptHeight <= 0) return null;

        if (rectangle.Encoding == 1) return rectangle with { Width = (ushort)kept, Height = (ushort)keptHeight };

        // Raw carries 32bpp BGRA, so the bytes that fit are a region of each row's prefix, not a byte prefix.
        var fullLength = (long)rectangle.Width * rectangle.Height * 4;
        if (rectangle.Data.Length != fullLength) throw new RfbProtocolException("Raw rectangle pixel count does not match its geometry.");

        var keptRowLength = kept * 4;
        // e.g. 100×10 at x 1900 on a 1920-wide desktop keeps 20 pixels, 80 bytes per row.
        var pixels = new byte[keptRowLength * keptHeight];
        for (var row = 0; row < keptHeight; row++)
            Buffer.BlockCopy(rectangle.Data, row * rectangle.Width * 4, pixels, row * keptRowLength, keptRowLength);
        return rectangle with { Width = (ushort)kept, Height = (ushort)keptHeight, Data = pixels };
    }
}
