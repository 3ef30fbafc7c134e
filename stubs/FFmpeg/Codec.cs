// Stands in for the FFmpeg wrapper's codec lookup; hands on to FFmpeg.AutoGen.
using FFmpeg.AutoGen;

namespace FFmpeg.Codecs;

/// <summary>Codec identifiers, with libavcodec's own values.</summary>
public enum CodecID
{
    H264 = 27,
    Hevc = 173,
}

/// <summary>One decoder the loaded libavcodec provides.</summary>
public sealed unsafe class Codec
{
    private Codec(AVCodec* pointer) => Pointer = pointer;

    internal AVCodec* Pointer { get; }

    public string Name => Utf8(Pointer->name);

    public string LongName => Utf8(Pointer->long_name);

    /// <summary>The decoder for <paramref name="id"/>, or null when the libraries have none.</summary>
    public static Codec? FindDecoder(CodecID id)
    {
        var codec = ffmpeg.avcodec_find_decoder((AVCodecID)id);
        return codec == null ? null : new Codec(codec);
    }

    private static string Utf8(byte* text) =>
        text == null ? string.Empty : System.Runtime.InteropServices.Marshal.PtrToStringUTF8((nint)text) ?? string.Empty;
}
