using System.IO;
using System.Windows.Input;

namespace TerminalManager.Controls;

/// <summary>
/// Turns the remote pointer's BGRA shape into a local cursor, scaled with the picture so the pointer
/// keeps its size against the remote desktop.
/// </summary>
internal static class RdpCursorImage
{
    /// <summary>Largest side a cursor file entry can describe.</summary>
    private const int MaxSide = 256;

    /// <summary>The cursor, or null when the shape is empty or its pixels do not match its size.</summary>
    public static Cursor? Create(byte[] bgra, int w, int h, int hotX, int hotY, double factor)
    {
        var file = CursorFile(bgra, w, h, hotX, hotY, factor);
        return file is null ? null : new Cursor(new MemoryStream(file));
    }

    /// <summary>
    /// A one-image .cur file: the shape scaled by <paramref name="factor"/> (nearest pixel), as a
    /// 32-bit DIB with its alpha and an empty AND mask, the hot spot scaled with it.
    /// </summary>
    internal static byte[]? CursorFile(byte[] bgra, int w, int h, int hotX, int hotY, double factor)
    {
        if (bgra is null || w <= 0 || h <= 0 || bgra.Length < w * h * 4) return null;
        if (double.IsNaN(factor) || factor <= 0) factor = 1;
        int sw = Math.Clamp((int)Math.Round(w * factor), 1, MaxSide);
        int sh = Math.Clamp((int)Math.Round(h * factor), 1, MaxSide);
        int hx = Math.Clamp((int)Math.Round(hotX * (double)sw / w), 0, sw - 1);
        int hy = Math.Clamp((int)Math.Round(hotY * (double)sh / h), 0, sh - 1);

        int maskStride = (sw + 31) / 32 * 4;
        int imageBytes = 40 + sw * sh * 4 + maskStride * sh;
        using var ms = new MemoryStream(6 + 16 + imageBytes);
        using var bw = new BinaryWriter(ms);
        // ICONDIR: reserved, type 2 (cursor), one entry.
        bw.Write((ushort)0); bw.Write((ushort)2); bw.Write((ushort)1);
        // ICONDIRENTRY: a side of 256 is written as 0; for a cursor the planes/bit-count pair holds
        // the hot spot.
        bw.Write((byte)(sw == MaxSide ? 0 : sw)); bw.Write((byte)(sh == MaxSide ? 0 : sh));
        bw.Write((byte)0); bw.Write((byte)0);
        bw.Write((ushort)hx); bw.Write((ushort)hy);
        bw.Write((uint)imageBytes); bw.Write((uint)22);
        // BITMAPINFOHEADER: the height counts the colour rows and the mask rows together.
        bw.Write(40); bw.Write(sw); bw.Write(sh * 2); bw.Write((ushort)1); bw.Write((ushort)32);
        bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
        // Colour rows bottom up.
        for (int y = sh - 1; y >= 0; y--)
        {
            int srcY = Math.Min(h - 1, y * h / sh);
            for (int x = 0; x < sw; x++)
            {
                int srcX = Math.Min(w - 1, x * w / sw);
                bw.Write(bgra, (srcY * w + srcX) * 4, 4);
            }
        }
        // The AND mask stays empty: the alpha channel decides what shows.
        bw.Write(new byte[maskStride * sh]);
        bw.Flush();
        return ms.ToArray();
    }
}
