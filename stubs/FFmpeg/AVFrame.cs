// Stands in for the FFmpeg wrapper's frame: owns one libavutil AVFrame and reads it only through
// fields whose place is the same in every libavutil the stand-in loads.
using FFmpeg.AutoGen;
using FFmpeg.Images;

namespace FFmpeg.Utils;

/// <summary>One decoded picture.</summary>
public sealed unsafe class AVFrame : IDisposable
{
    // libavutil 57 (FFmpeg 5.1) puts these two fields elsewhere than the 7.1 layout the bindings
    // were generated for; the prefix up to format is the same in both.
    private const int Avutil57FlagsOffset = 316;
    private const int Avutil57DecodeErrorFlagsOffset = 376;

    public AVFrame()
    {
        Pointer = ffmpeg.av_frame_alloc();
        if (Pointer == null) throw new OutOfMemoryException("av_frame_alloc failed.");
    }

    internal AutoGen.AVFrame* Pointer { get; private set; }

    public int Width => Pointer->width;

    public int Height => Pointer->height;

    public PixelFormat PixelFormat => (PixelFormat)Pointer->format;

    /// <summary>The frame's AV_FRAME_FLAG_* bits.</summary>
    public int Flags => AvutilMajor == 57 ? *(int*)((byte*)Pointer + Avutil57FlagsOffset) : Pointer->flags;

    /// <summary>The FF_DECODE_ERROR_* bits the decoder set.</summary>
    public int DecodeErrorFlags => AvutilMajor == 57
        ? *(int*)((byte*)Pointer + Avutil57DecodeErrorFlagsOffset)
        : Pointer->decode_error_flags;

    /// <summary>Bytes per row of each plane.</summary>
    public IReadOnlyList<int> LineSize
    {
        get
        {
            var sizes = new int[8];
            for (uint plane = 0; plane < 8; plane++) sizes[plane] = Pointer->linesize[plane];
            return sizes;
        }
    }

    /// <summary>
    /// Plane <paramref name="plane"/>: its rows times its stride; empty when the frame has no such plane.
    /// </summary>
    public Span<byte> GetData(int plane)
    {
        if (plane is < 0 or > 7) return Span<byte>.Empty;
        var data = Pointer->data[(uint)plane];
        if (data == null) return Span<byte>.Empty;
        // Chroma planes hold height >> log2_chroma_h rows (rounded up).
        var rows = Pointer->height;
        var descriptor = ffmpeg.av_pix_fmt_desc_get((AVPixelFormat)Pointer->format);
        if (plane is 1 or 2 && descriptor != null)
            rows = -((-rows) >> descriptor->log2_chroma_h);
        return new Span<byte>(data, checked(Math.Abs(Pointer->linesize[(uint)plane]) * rows));
    }

    /// <summary>Drops the picture so the frame can be filled again.</summary>
    public void Unref() => ffmpeg.av_frame_unref(Pointer);

    public void Dispose()
    {
        if (Pointer == null) return;
        var frame = Pointer;
        ffmpeg.av_frame_free(&frame);
        Pointer = null;
    }

    private static int AvutilMajor => ffmpeg.LibraryVersionMap.TryGetValue("avutil", out var major) ? major : 59;
}
