/*
 * Loads the bundled FFmpeg native libraries once per process and opens decoders and scalers on
 * them. Initialize runs first in every entry point: under one lock it finds the library folder,
 * loads it and subscribes the log-signal listener. OpenDecoder opens on the preferred hardware
 * device and retries in software. It then reaches the native codec context through reflection and
 * installs a buffer allocator that refuses frames past the size ceiling. The probe methods open
 * the same codecs only to report what the build offers as a status line.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FFmpeg;
using FFmpeg.AutoGen;
using FFmpeg.AutoGen.Native;
using FFmpeg.Codecs;
using FFmpeg.HW;
using FFmpeg.Images;

namespace WelbeNo.Core;

public static class FfmpegRuntime
{
    private static readonly object Gate = new();
    /// <summary>
    /// Looked up once; when the property is absent this stays null and OpenDecoder returns contexts
    /// without the size hook.
    /// </summary>
    private static readonly PropertyInfo? CodecPointerProperty = typeof(CodecContext).GetProperty(
        "Pointer",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// Same lookup for the scaler; null here makes ConfigureBt709FullRange do nothing.
    /// </summary>
    private static readonly PropertyInfo? SwsPointerProperty = typeof(SwsContext).GetProperty(
        "Pointer",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static bool _initialized;

    internal const long MaximumFramePixels = 67_108_864; // 8192 × 8192

    /// <summary><c>AVERROR(EINVAL)</c>, named so a refused frame reads as one.</summary>
    private const int AverrorInvalid = -22;

    /// <summary><c>SWS_CS_ITU709</c>.</summary>
    private const int ColorspaceItu709 = 1;

    internal static void Initialize()
    {
        lock (Gate)
        {
            // Checked inside the lock so concurrent first callers load the libraries only once; a
            // load that throws leaves the flag false, so the next call tries again.
            if (_initialized) return;

            var ffmpegPath = ResolveNativePath();

            // Set before FFmpegLoader.Initialize binds the native functions; other platforms keep
            // the binding's default resolver.
            if (OperatingSystem.IsMacOS()) DynamicallyLoadedBindings.FunctionResolver = new MacFunctionResolver();

            FFmpegLoader.Initialize(ffmpegPath, true);
            FfmpegLogSignals.EnsureSubscribed();
            _initialized = true;
        }
    }

    private static string ResolveNativePath()
    {
        // Tried in order: an ffmpeg folder beside the app, the Windows x64 runtimes folder, then
        // the app folder itself. A folder counts when it holds an avcodec-* file (Windows naming)
        // or a libavcodec* file (Unix naming).
        foreach (var candidate in new[] { Path.Combine(AppContext.BaseDirectory, "ffmpeg"), Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native", "ffmpeg"), AppContext.BaseDirectory })
        {
            if (Directory.Exists(candidate) && (Directory.EnumerateFiles(candidate, "avcodec-*", SearchOption.TopDirectoryOnly).Any() || Directory.EnumerateFiles(candidate, "libavcodec*", SearchOption.TopDirectoryOnly).Any())) return candidate;
        }

        throw new DllNotFoundException($"The bundled FFmpeg libraries were not found under '{AppContext.BaseDirectory}'.");
    }

    public static string ProbeHevc()
    {
        Initialize();

        var codec = Codec.FindDecoder(CodecID.Hevc)
                    ?? throw new NotSupportedException("The bundled FFmpeg build has no HEVC decoder.");

        return $"FFMPEG_HEVC_READY codec={codec.Name} longName={codec.LongName}";
    }

    public static string ProbeVideoCodecs()
    {
        Initialize();

        var hevc = Codec.FindDecoder(CodecID.Hevc)
                   ?? throw new NotSupportedException("The bundled FFmpeg build has no HEVC decoder.");
        var h264 = Codec.FindDecoder(CodecID.H264)
                   ?? throw new NotSupportedException("The bundled FFmpeg build has no H.264 decoder.");
        var preferred = FfmpegHardwareDecode.PreferredDevice();
        string hardware;
        if (preferred is { } device)
        {
            try
            {
                // Opening an H.264 context on the device is the test itself; success reports the
                // pixel format it chose, and any failure is reported as software with the
                // exception's type and message.
                using var context = CodecContext.Open(h264, new Dictionary<string, string>(), device);
                hardware = $"{device} ({context.PixelFormat})";
            }
            catch (Exception ex)
            {
                hardware = $"software ({ex.GetType().Name}: {ex.Message})";
            }
        }
        else
        {
            hardware = "software (no accelerator on this platform)";
        }

        return $"FFMPEG_VIDEO_READY hevc={hevc.Name} h264={h264.Name} hardware={hardware}";
    }

    /// <summary>
    /// Opens a decoder for <paramref name="id"/> on the preferred device (software when that fails),
    /// one thread, and frame buffers refused past the size ceiling.
    /// </summary>
    internal static unsafe CodecContext OpenDecoder(CodecID id)
    {
        Initialize();
        var codec = Codec.FindDecoder(id)
                    ?? throw new NotSupportedException($"The bundled FFmpeg build has no {id} decoder.");
        var options = new Dictionary<string, string> { ["threads"] = "1" };
        CodecContext context;
        try
        {
            context = CodecContext.Open(codec, options, FfmpegHardwareDecode.PreferredDevice());
        }
        catch (Exception) when (FfmpegHardwareDecode.PreferredDevice() is not null)
        {
            context = CodecContext.Open(codec, options, null);
        }

        // When the pointer is reachable, the native get_buffer2 callback is replaced, so every
        // buffer the decoder asks for passes through GetBufferWithinCeiling first; without the
        // property the context is returned unhooked.
        if (CodecPointerProperty?.GetValue(context) is { } value)
        {
            var native = (_AVCodecContext*)Pointer.Unbox(value);
            delegate* unmanaged[Cdecl]<_AVCodecContext*, _AVFrame*, int, int> hook = &GetBufferWithinCeiling;
            native->get_buffer2 = new AVCodecContext_get_buffer2_func { Pointer = (nint)hook };
        }
        return context;
    }

    /// <summary>
    /// Called by FFmpeg through a raw function pointer, hence static with a cdecl signature. A
    /// frame outside IsReasonableFrame, such as 8193×1 or 0×720, gets EINVAL before any memory is
    /// allocated; every other frame goes to FFmpeg's default allocator.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int GetBufferWithinCeiling(_AVCodecContext* context, _AVFrame* frame, int flags)
    {
        if (!FramePlanes.IsReasonableFrame((*frame).width, (*frame).height)) return AverrorInvalid;
        return ffmpeg.avcodec_default_get_buffer2(context, frame, flags);
    }

    /// <summary>Converts with BT.709 coefficients and across the whole range on both ends.</summary>
    internal static unsafe void ConfigureBt709FullRange(SwsContext converter)
    {
        // The BT.709 coefficient table; a null table leaves the converter's current settings
        // untouched.
        var table = ffmpeg.sws_getCoefficients(ColorspaceItu709);
        if (table == null) return;

        // int_array4 is a fixed four-int struct, so a ref to its first slot is taken and the four
        // table entries are written through offsets from it.
        int_array4 coefficients = default;
        ref int slots = ref Unsafe.As<int_array4, int>(ref coefficients);
        for (int slot = 0; slot < 4; slot++) Unsafe.Add(ref slots, slot) = table[slot];

        // The binding exposes no public native pointer for the converter, so it is read through reflection.
        var value = SwsPointerProperty?.GetValue(converter);
        if (value is null) return;
        var context = (nint)Pointer.Unbox(value);
        // The same table serves input and output, both range flags are 1 (full range), brightness
        // is 0, and contrast and saturation are 1 << 16, which is 1.0 in FFmpeg's 16.16 fixed
        // point.
        ffmpeg.sws_setColorspaceDetails((_SwsContext*)context.ToPointer(),
            ref coefficients, 1, ref coefficients, 1, 0, 1 << 16, 1 << 16);
    }
}
