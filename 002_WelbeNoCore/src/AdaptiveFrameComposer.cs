/*
 * Stacks decoded BGRA tiles top to bottom into one canvas cropped to a requested size. The short
 * overload uses the first tile's width and the summed tile heights. The full overload checks each
 * tile against the first, then copies rows in list order, each trimmed to outputWidth * 4 bytes,
 * until outputHeight rows are filled.
 */
namespace WelbeNo.Core;

/// <summary>Pixel canvas produced from multiple decoded tiles.</summary>
public sealed record ComposedVideoFrame(int Width, int Height, int Stride, byte[] Bgra);

public static class AdaptiveFrameComposer
{
    public static ComposedVideoFrame ComposeVertical(IReadOnlyList<DecodedVideoFrame> tiles)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        if (tiles.Count == 0) throw new ArgumentException("At least one decoded tile is required.", nameof(tiles));
        return ComposeVertical(tiles, tiles[0].Width, tiles.Sum(tile => tile.Height));
    }

    public static ComposedVideoFrame ComposeVertical(
        IReadOnlyList<DecodedVideoFrame> tiles,
        int outputWidth,
        int outputHeight)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        if (tiles.Count == 0) throw new ArgumentException("At least one decoded tile is required.", nameof(tiles));
        if (outputWidth <= 0) throw new ArgumentOutOfRangeException(nameof(outputWidth));
        if (outputHeight <= 0) throw new ArgumentOutOfRangeException(nameof(outputHeight));

        int tileWidth = tiles[0].Width;
        if (tileWidth <= 0) throw new ArgumentException("Decoded tile width is invalid.", nameof(tiles));

        int decodedHeight = 0;
        foreach (DecodedVideoFrame tile in tiles)
        {
            // Every tile must match the first tile's width, hold at least four bytes per pixel in
            // each row, and have a buffer covering stride times height; checked arithmetic turns
            // an overflowing size into an exception.
            if (tile.Width != tileWidth || tile.Height <= 0 || tile.Stride < checked(tileWidth * 4)
                || tile.Bgra.Length < checked(tile.Stride * tile.Height))
            {
                throw new ArgumentException("Decoded tile geometry is inconsistent.", nameof(tiles));
            }
            decodedHeight = checked(decodedHeight + tile.Height);
        }
        // Cropping can only shrink: for four 1920-wide tiles of 270 rows each, 1920 x 1000 is
        // accepted, copying the first three tiles whole and 190 rows of the fourth.
        if (outputWidth > tileWidth || outputHeight > decodedHeight)
            throw new ArgumentException("Requested canvas exceeds the decoded tile geometry.", nameof(tiles));

        int stride = checked(outputWidth * 4);
        byte[] canvas = new byte[checked(stride * outputHeight)];
        int destinationRow = 0;
        foreach (DecodedVideoFrame tile in tiles)
        {
            for (int sourceRow = 0; sourceRow < tile.Height && destinationRow < outputHeight; sourceRow++)
            {
                // Each source row gives only its first outputWidth * 4 bytes, dropping row padding
                // and cropped columns.
                ReadOnlySpan<byte> source = tile.Bgra.AsSpan(sourceRow * tile.Stride, stride);
                source.CopyTo(canvas.AsSpan(destinationRow++ * stride, stride));
            }
            // Once the canvas is full the remaining tiles are not read.
            if (destinationRow == outputHeight) break;
        }
        return new ComposedVideoFrame(outputWidth, outputHeight, stride, canvas);
    }
}
