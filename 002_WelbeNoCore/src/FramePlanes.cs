/*
 * Copies a decoded frame's luma and chroma planes into reusable managed arrays and describes their
 * layout, strides and corruption state. The same size test also screens buffer allocation inside
 * the decoder.
 */
using FFmpeg.Images;
using FFmpeg.Utils;

namespace WelbeNo.Core;

/// <summary>Copies a decoded frame's planes out of FFmpeg's buffers.</summary>
public static class FramePlanes
{
    public const int MaximumFrameDimension = 8192;

    /// <summary><c>AV_FRAME_FLAG_CORRUPT</c>.</summary>
    private const int CorruptFrameFlag = 1;

    /// <summary>
    /// Allocates fresh buffers on each call; the other overload reuses the caller's.
    /// </summary>
    public static DecodedVideoPlanes Extract(AVFrame frame) => Extract(frame, new PlaneBuffers());

    public static bool IsReasonableFrame(int width, int height)
        => width > 0 && height > 0 && width <= MaximumFrameDimension && height <= MaximumFrameDimension;

    public static DecodedVideoPlanes Extract(AVFrame frame, PlaneBuffers buffers)
    {
        var width = frame.Width;
        var height = frame.Height;
        if (!IsReasonableFrame(width, height))
            throw new RfbProtocolException($"The Mac's video frame is {width}×{height}, which no desktop can be.");

        var format = frame.PixelFormat;
        // A frame counts as corrupt when FFmpeg set any decode-error flag or marked the frame
        // corrupt.
        var corrupt = frame.DecodeErrorFlags != default || ((int)frame.Flags & CorruptFrameFlag) != 0;
        var luma = CopyPlane(frame, 0, height, ref buffers.Y);
        var lumaStride = frame.LineSize[0];

        // 4:4:4 chroma planes are full height. NV12 and NV21 interleave both chroma channels in
        // plane 1, so V is null with stride 0. Any other format is read as three-plane 4:2:0 with
        // half-height chroma.
        if (format is PixelFormat.Yuv444p or PixelFormat.Yuvj444p)
        {
            var u = CopyPlane(frame, 1, height, ref buffers.U);
            var v = CopyPlane(frame, 2, height, ref buffers.V);
            return new DecodedVideoPlanes(width, height, VideoPixelLayout.Planar444, luma, lumaStride, u, frame.LineSize[1], v, frame.LineSize[2], width, height)
            {
                Corrupt = corrupt,
                DecodeErrorFlags = (int)frame.DecodeErrorFlags,
            };
        }

        if (format is PixelFormat.Nv12 or PixelFormat.Nv21)
        {
            var chroma = CopyPlane(frame, 1, height / 2, ref buffers.U);
            return new DecodedVideoPlanes(width, height, VideoPixelLayout.Biplanar420, luma, lumaStride, chroma, frame.LineSize[1], null, 0, width / 2, height / 2)
            {
                Corrupt = corrupt,
                DecodeErrorFlags = (int)frame.DecodeErrorFlags,
            };
        }

        var cb = CopyPlane(frame, 1, height / 2, ref buffers.U);
        var cr = CopyPlane(frame, 2, height / 2, ref buffers.V);
        return new DecodedVideoPlanes(width, height, VideoPixelLayout.Planar420, luma, lumaStride, cb, frame.LineSize[1], cr, frame.LineSize[2], width / 2, height / 2)
        {
            Corrupt = corrupt,
            DecodeErrorFlags = (int)frame.DecodeErrorFlags,
        };
    }

    private static byte[] CopyPlane(AVFrame frame, int plane, int rows, ref byte[] buffer)
    {
        Span<byte> data = frame.GetData(plane);
        if (data.IsEmpty) return Array.Empty<byte>();

        // Stride times rows, computed checked so an overflow throws; a non-positive result, or one
        // longer than the plane's span, falls back to the whole span.
        var length = checked(frame.LineSize[plane] * rows);
        if (length <= 0 || length > data.Length) length = data.Length;
        // The array grows only when too small and is written back through ref. The returned array
        // may be longer than the plane, and the next Extract with these buffers overwrites it.
        if (buffer.Length < length) buffer = new byte[length];
        data.Slice(0, length).CopyTo(buffer);
        return buffer;
    }
}
