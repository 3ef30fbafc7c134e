// Stands in for the FFmpeg wrapper's pixel formats; values are libavutil's AVPixelFormat.
namespace FFmpeg.Images;

/// <summary>Pixel formats of decoded frames (other libavutil values pass through unnamed).</summary>
public enum PixelFormat
{
    None = -1,
    Yuv420p = 0,
    Yuv444p = 5,
    Yuvj420p = 12,
    Yuvj444p = 14,
    Nv12 = 23,
    Nv21 = 24,
}
