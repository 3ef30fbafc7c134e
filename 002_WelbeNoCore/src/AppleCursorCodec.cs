using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace WelbeNo.Core;

/// <summary>A pointer image with its hotspot, four bytes per pixel.</summary>
public sealed record AppleCursorShape(int Width, int Height, int HotspotX, int HotspotY, byte[] Bgra)
{
    public string HotspotKey => $"{HotspotX},{HotspotY}";
}

/// <summary>
/// Keeps decoded pointer images by identifier, which later pointer-change records refer to rather than
/// resending the image. The cache is bounded in entries and bytes; <see cref="Get"/> returns null for an
/// identifier that was never stored.
/// </summary>
public sealed class AppleCursorCache
{
    private const int MaxEntries = 64;
    public const long MaximumCachedBytes = 32L * 1024 * 1024; // shapes are small; this bounds a hostile stream

    private readonly Dictionary<uint, AppleCursorShape> _shapes = new();
    private readonly Queue<uint> _order = new();
    private long _bytes;

    public long CachedBytes => _bytes;

    public AppleCursorShape? Get(uint cacheId) =>
        _shapes.GetValueOrDefault(cacheId);

    public void Put(uint cacheId, AppleCursorShape shape)
    {
        ArgumentNullException.ThrowIfNull(shape);
        if (_shapes.TryGetValue(cacheId, out var previous))
        {
            // Replacing an identifier keeps its original place in the eviction queue and only
            // adjusts the byte total.
            _bytes -= previous.Bgra.Length;
        }
        else
        {
            _order.Enqueue(cacheId);
        }
        _shapes[cacheId] = shape;
        _bytes += shape.Bgra.Length;

        // Eviction is oldest first. The count > 1 guard always leaves the newest shape, even one
        // larger than the byte limit by itself.
        while ((_order.Count > MaxEntries || _bytes > MaximumCachedBytes) && _order.Count > 1)
        {
            var victim = _order.Dequeue();
            if (victim == cacheId)
            {
                // Putting it back at the tail lets the loop move on to the next older entry.
                _order.Enqueue(victim); // never evict what was just announced
            }
            else if (_shapes.Remove(victim, out var removed))
            {
                _bytes -= removed.Bgra.Length;
            }
        }
    }
}

/// <summary>
/// The cursor pixel representation: a big-endian 32-bit cache identifier, a big-endian 32-bit compressed length,
/// and zlib data inflating to four bytes per pixel followed by one mask byte per pixel.
/// </summary>
public static partial class AppleCursorCodec
{
    public const int Encoding = 1104;
    public const int MaxCursorDimension = 1024;

    /// <summary>Bounds the inflated size: 4 bytes per pixel, a mask byte per pixel, and zlib's framing slack.</summary>
    public static long MaximumCompressedBytes(int width, int height) =>
        (long)Math.Max(0, width) * Math.Max(0, height) * 5 + 1024;

    /// <summary>
    /// Decodes a Cursor rectangle. The (x, y) position of such a rectangle is the cursor's hotspot, not a location
    /// to draw.
    /// </summary>
    public static AppleCursorShape? Decode(FramebufferRectangle rectangle, AppleCursorCache cache)
    {
        ArgumentNullException.ThrowIfNull(rectangle);
        ArgumentNullException.ThrowIfNull(cache);
        if (rectangle.Encoding != Encoding || rectangle.Data.Length < 8)
        {
            return null;
        }

        var cacheId = BigEndian.ReadUInt32(rectangle.Data);
        var compressedLength = BigEndian.ReadUInt32(rectangle.Data.AsSpan(4));
        if (compressedLength == 0)
        {
            return cache.Get(cacheId); // a pointer change, not a new image
        }
        // The uint comparison also rejects a length too large to convert to int for the slice
        // below.
        if (compressedLength > (uint)(rectangle.Data.Length - 8))
        {
            return null;
        }

        var width = rectangle.Width;
        var height = rectangle.Height;
        // Keeping each dimension at 1024 or less holds width*height*5 near 5 MiB, so the checked
        // products do not overflow.
        if (width is <= 0 or > MaxCursorDimension || height is <= 0 or > MaxCursorDimension)
        {
            return null;
        }
        var pixels = checked(width * height * 4);
        var expected = checked(pixels + width * height);

        // Inflated output must match the expected size exactly; any shorter or longer result drops
        // the shape.
        var inflated = Inflate(rectangle.Data.AsSpan(8, (int)compressedLength), expected);
        if (inflated is null || inflated.Length != expected)
        {
            return null;
        }

        // The colour bytes are copied as they arrive; the fourth byte of each pixel is taken from the mask
        // that follows them.
        var bgra = new byte[pixels];
        inflated.AsSpan(0, pixels).CopyTo(bgra);
        // The loop runs once per pixel. Each mask byte becomes the alpha of its pixel.
        for (var y = 0; y < width * height; y++)
        {
            bgra[y * 4 + 3] = inflated[pixels + y];
        }

        var shape = new AppleCursorShape(width, height, rectangle.X, rectangle.Y, bgra);
        // The shape is cached only after a full decode, so later pointer-change records with this
        // identifier return it.
        cache.Put(cacheId, shape);
        return shape;
    }
}
