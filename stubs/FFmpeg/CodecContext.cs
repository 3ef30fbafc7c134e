// Stands in for the FFmpeg wrapper's decoder context: opens one libavcodec decoder and runs
// send/receive on it, reading context fields only through AVOptions where their place moved.
using FFmpeg.AutoGen;
using FFmpeg.HW;
using FFmpeg.Images;

namespace FFmpeg.Codecs;

/// <summary>One open decoder.</summary>
public sealed unsafe class CodecContext : IDisposable
{
    private const int AverrorEagain = -11;
    private AVBufferRef* _device;
    private AutoGen.AVFrame* _transfer;

    private CodecContext(AVCodecContext* pointer) => Pointer = pointer;

    internal AVCodecContext* Pointer { get; private set; }

    /// <summary>The pixel format the decoder produces (its hardware format when on a device).</summary>
    public PixelFormat PixelFormat
    {
        get
        {
            AVPixelFormat format;
            return ffmpeg.av_opt_get_pixel_fmt(Pointer, "pixel_format", 0, &format) < 0
                ? PixelFormat.None
                : (PixelFormat)format;
        }
    }

    /// <summary>
    /// Opens <paramref name="codec"/> with the given AVOptions (e.g. "threads"), on
    /// <paramref name="device"/> when one is named.
    /// </summary>
    public static CodecContext Open(Codec codec, Dictionary<string, string> options, HardwareDevice? device)
    {
        var pointer = ffmpeg.avcodec_alloc_context3(codec.Pointer);
        if (pointer == null) throw new OutOfMemoryException("avcodec_alloc_context3 failed.");
        var context = new CodecContext(pointer);
        AVDictionary* dictionary = null;
        try
        {
            if (device is { } kind)
            {
                // hw_device_ctx sits elsewhere in older libavcodec than in the layout the bindings
                // describe, so a device is attached only to the libraries the bindings match.
                if (FFmpegLoader.AvcodecMajor != FFmpegLoader.BoundAvcodecMajor)
                    throw new NotSupportedException($"Hardware decoding needs libavcodec {FFmpegLoader.BoundAvcodecMajor}.");
                AVBufferRef* created = null;
                Check(ffmpeg.av_hwdevice_ctx_create(&created, (AVHWDeviceType)kind, null, null, 0), "av_hwdevice_ctx_create");
                context._device = created;
                pointer->hw_device_ctx = ffmpeg.av_buffer_ref(created);
            }
            foreach (var (key, value) in options) ffmpeg.av_dict_set(&dictionary, key, value, 0);
            Check(ffmpeg.avcodec_open2(pointer, codec.Pointer, &dictionary), "avcodec_open2");
            return context;
        }
        catch
        {
            context.Dispose();
            throw;
        }
        finally
        {
            ffmpeg.av_dict_free(&dictionary);
        }
    }

    /// <summary>Hands one compressed access unit to the decoder; false when it must first be drained.</summary>
    public bool SendPacket(ReadOnlySpan<byte> data)
    {
        var packet = ffmpeg.av_packet_alloc();
        try
        {
            if (!data.IsEmpty)
            {
                Check(ffmpeg.av_new_packet(packet, data.Length), "av_new_packet");
                data.CopyTo(new Span<byte>(packet->data, data.Length));
            }
            var result = ffmpeg.avcodec_send_packet(Pointer, data.IsEmpty ? null : packet);
            if (result == AverrorEagain) return false;
            Check(result, "avcodec_send_packet");
            return true;
        }
        finally
        {
            ffmpeg.av_packet_free(&packet);
        }
    }

    /// <summary>
    /// Takes the next decoded picture into <paramref name="frame"/>, copied to system memory when it
    /// came from a device; false when the decoder needs more input.
    /// </summary>
    public bool ReceiveFrame(Utils.AVFrame frame)
    {
        frame.Unref();
        var result = ffmpeg.avcodec_receive_frame(Pointer, frame.Pointer);
        if (result == AverrorEagain || result == ffmpeg.AVERROR_EOF) return false;
        Check(result, "avcodec_receive_frame");
        var descriptor = ffmpeg.av_pix_fmt_desc_get((AVPixelFormat)frame.Pointer->format);
        if (descriptor != null && (descriptor->flags & ffmpeg.AV_PIX_FMT_FLAG_HWACCEL) != 0)
        {
            if (_transfer == null) _transfer = ffmpeg.av_frame_alloc();
            ffmpeg.av_frame_unref(_transfer);
            Check(ffmpeg.av_hwframe_transfer_data(_transfer, frame.Pointer, 0), "av_hwframe_transfer_data");
            ffmpeg.av_frame_unref(frame.Pointer);
            ffmpeg.av_frame_move_ref(frame.Pointer, _transfer);
        }
        return true;
    }

    public void Dispose()
    {
        if (Pointer != null)
        {
            var pointer = Pointer;
            ffmpeg.avcodec_free_context(&pointer);
            Pointer = null;
        }
        if (_device != null)
        {
            var device = _device;
            ffmpeg.av_buffer_unref(&device);
            _device = null;
        }
        if (_transfer != null)
        {
            var transfer = _transfer;
            ffmpeg.av_frame_free(&transfer);
            _transfer = null;
        }
    }

    private static void Check(int result, string call)
    {
        if (result >= 0) return;
        var text = stackalloc byte[256];
        ffmpeg.av_strerror(result, text, 256);
        throw new InvalidOperationException(
            $"{call} failed: {System.Runtime.InteropServices.Marshal.PtrToStringUTF8((nint)text)} ({result}).");
    }
}
