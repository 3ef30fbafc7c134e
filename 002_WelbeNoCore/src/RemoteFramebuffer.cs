/*
 * Keeps a BGRA desktop image current from Raw and CopyRect rectangles, and bounds what one
 * FramebufferUpdate may claim before its pixels are believed. FramebufferSurface writes each
 * rectangle into one pixel array with a row stride of Width × 4 bytes and rejects any rectangle
 * that reaches past the desktop. FramebufferUpdateBudget is fed each rectangle's geometry and each
 * body's wire length as an update is read, and throws once the totals pass limits derived from the
 * frame size.
 */
namespace WelbeNo.Core;

public sealed class FramebufferSurface
{
    /// <summary>
    /// The array passed in becomes Pixels by reference, so Apply writes into the caller's buffer;
    /// its length must equal width × height × 4 exactly.
    /// </summary>
    public FramebufferSurface(ushort width, ushort height, byte[] initialPixels)
    {
        var expectedLength = checked(width * height * 4);
        if (width == 0 || height == 0 || initialPixels.Length != expectedLength) throw new ArgumentException("Initial BGRA framebuffer size does not match its geometry.", nameof(initialPixels));
        Width = width; Height = height; Pixels = initialPixels;
    }
    public ushort Width { get; } public ushort Height { get; } public byte[] Pixels { get; }

    public void Apply(FramebufferUpdate update)
    {
        ArgumentNullException.ThrowIfNull(update);
        // Encodings other than Raw (0) and CopyRect (1) are passed over without error.
        foreach (var rectangle in update.Rectangles)
        {
            switch (rectangle.Encoding)
            {
                case 0:
                    ValidateBounds(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
                    var rawRowLength = checked(rectangle.Width * 4);
                    if (rectangle.Data.Length != checked(rectangle.Width * rectangle.Height * 4)) throw new RfbProtocolException("Raw rectangle pixel count does not match its geometry.");
                    for (var row = 0; row < rectangle.Height; row++)
                        Buffer.BlockCopy(rectangle.Data, row * rawRowLength, Pixels, ((rectangle.Y + row) * Width + rectangle.X) * 4, rawRowLength);
                    break;
                case 1:
                    ValidateBounds(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
                    ValidateBounds(rectangle.SourceX, rectangle.SourceY, rectangle.Width, rectangle.Height);
                    // When the destination lies below the source, rows go bottom-up so an
                    // overlapping source row is read before it is overwritten; top-down order
                    // gives the same guarantee in the other direction.
                    var copyingDown = rectangle.Y > rectangle.SourceY;
                    for (var row = 0; row < rectangle.Height; row++)
                    {
                        var sourceRow = copyingDown ? rectangle.Height - 1 - row : row;
                        Buffer.BlockCopy(Pixels, ((rectangle.SourceY + sourceRow) * Width + rectangle.SourceX) * 4, Pixels, ((rectangle.Y + sourceRow) * Width + rectangle.X) * 4, rectangle.Width * 4);
                    }
                    break;
            }
        }
    }

    private void ValidateBounds(ushort x, ushort y, ushort width, ushort height)
    {
        // The ushort operands are summed as int, so x + width cannot wrap.
        if (x + width > Width || y + height > Height) throw new RfbProtocolException($"Framebuffer rectangle lies outside the desktop bounds ({width}×{height} at {x},{y}; desktop {Width}×{Height}).");
    }
}

/// <summary>What one FramebufferUpdate is allowed to cost before a pixel of it is believed.</summary>
public sealed class FramebufferUpdateBudget
{
    public const int MaximumDimension = 8192;

    public const long SlackBytes = 4 * 1024 * 1024; // 4 MiB

    public const long PayloadLimitBytes = 64 * 1024 * 1024;

    public const int MaximumTextureDimension = 16384;

    private readonly int _frameWidth;
    private readonly int _frameHeight;
    private readonly bool _pullRoute;
    private readonly long _rawLimit;
    private long _rawBytes;
    private long _payloadBytes;

    /// <param name="pullRoute"><see langword="true"/> when the canvas follows the guest's own desktop size, so a rectangle reaching beyond it is refused.</param>
    public FramebufferUpdateBudget(int frameWidth, int frameHeight, bool pullRoute)
    {
        _frameWidth = frameWidth; _frameHeight = frameHeight; _pullRoute = pullRoute;

        // Two frames of raw pixels, plus slack.
        var framePixels = Math.Min((long)Math.Max(1, frameWidth) * Math.Max(1, frameHeight), FfmpegRuntime.MaximumFramePixels);
        _rawLimit = 2 * framePixels * 4 + SlackBytes;
    }

    public static void RequireDesktopSize(int width, int height)
    {
        if (width <= 0 || height <= 0 || width > MaximumTextureDimension || height > MaximumTextureDimension
            || (long)width * height > 134_217_728)
            throw new RfbProtocolException($"The Mac announced an unreasonable desktop size {width}×{height}.");
    }

    /// <summary>Raw pixel bytes this one update covers.</summary>
    public long RawBytes => _rawBytes;

    /// <summary>The compressed bytes the wire claims.</summary>
    public long PayloadBytes => _payloadBytes;

    /// <summary>Account for wire bytes each framed body carries, before their pixels are believed.</summary>
    public void AccountPayload(long bytes)
    {
        if (bytes < 0) throw new RfbProtocolException("Framebuffer payload length is invalid.");
        // The total accumulates for the life of this instance and is never reset.
        _payloadBytes += bytes;
        if (_payloadBytes > PayloadLimitBytes) throw new RfbProtocolException("Framebuffer update carries more payload than one update may.");
    }

    public void Account(int encoding, int x, int y, int width, int height)
    {
        // Checked before anything is allocated: a geometry this absurd is fatal, never ignorable.
        if (width > MaximumDimension || height > MaximumDimension) throw new RfbProtocolException("Framebuffer rectangle geometry is unreasonable.");
        switch (encoding)
        {
            case 0:  // Raw
            case 1:  // CopyRect
            case 6:  // Zlib
                break;
            // Other encodings are neither bounds-checked nor counted.
            default:
                return;
        }

        // Sums are widened to long so x + width cannot overflow int; only the pull route refuses a
        // rectangle beyond the frame.
        if (_pullRoute && (x + (long)width > _frameWidth || y + (long)height > _frameHeight))
            throw new RfbProtocolException($"Framebuffer rectangle lies outside the desktop bounds ({width}×{height} at {x},{y}, encoding {encoding}; desktop {_frameWidth}×{_frameHeight}).");

        if (encoding == 1) return; // CopyRect moves pixels the surface already holds

        // Raw and Zlib rectangles add their decoded size at 4 bytes a pixel, whatever number of
        // wire bytes they took.
        _rawBytes += (long)width * height * 4;
        if (_rawBytes > _rawLimit) throw new RfbProtocolException("Framebuffer update carries more pixels than the desktop can hold.");
    }
}
