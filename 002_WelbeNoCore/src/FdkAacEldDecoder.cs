namespace WelbeNo.Core;

using System.Reflection;
using System.Runtime.InteropServices;

// FDK AAC-ELD audio decode, bound directly through P/Invoke. The decoder is
// configured with a fixed 6-byte AudioSpecificConfig (0xF8E651 32E000) and
// fed raw access units. The library is loaded by the platform's own name
// (libfdk-aac-2), looked up in the application directory, its ffmpeg
// subdirectory and an optional override path.
public sealed class FdkAacEldDecoder : IDisposable
{
    // One decoded frame, at the decoder's own rate and channel count.
    public const int OutputSampleRate = 48_000;
    public const int OutputChannels = 2;
    public const string LibraryPathVariable = "OBLAVIA_FDK_AAC";

    private const string Library = "libfdk-aac-2";
    private const int TransportTypeMp4Raw = 0;
    /// <summary>
    /// Sized for the largest frame the decoder may write: 2048 samples per channel, two channels,
    /// doubled for SBR, giving 8192 shorts.
    /// </summary>
    private const int MaximumOutputSamples = 8 * 1024; // 2048 per channel * 2 * up to 2 SBR ratio

    private static readonly byte[] AudioSpecificConfig = Convert.FromHexString("f8e65132e000");
    private static readonly object ResolverGate = new();
    /// <summary>
    /// Volatile plus the lock keeps registration to once per process; SetDllImportResolver throws
    /// if called twice for the same assembly.
    /// </summary>
    private static volatile bool _resolverRegistered;

    private readonly IntPtr _handle;
    private readonly short[] _output = new short[MaximumOutputSamples];
    private bool _disposed;

    public unsafe FdkAacEldDecoder()
    {
        // Registration must precede the first P/Invoke below, or the default search would be used
        // for aacDecoder_Open.
        lock (ResolverGate)
        {
            if (!_resolverRegistered)
            {
                NativeLibrary.SetDllImportResolver(typeof(FdkAacEldDecoder).Assembly, ResolveLibrary);
                _resolverRegistered = true;
            }
        }

        _handle = aacDecoder_Open(TransportTypeMp4Raw, 1);
        if (_handle == IntPtr.Zero)
        {
            throw new InvalidOperationException("aacDecoder_Open returned NULL.");
        }

        fixed (byte* config = AudioSpecificConfig)
        {
            var pointers = stackalloc byte*[] { config };
            var lengths = stackalloc uint[] { (uint)AudioSpecificConfig.Length };
            var status = aacDecoder_ConfigRaw(_handle, pointers, lengths);
            if (status != 0)
            {
                // The handle is not yet stored behind a finished object, so Dispose will never
                // run; close it here before throwing.
                aacDecoder_Close(_handle);
                throw new InvalidOperationException($"aacDecoder_ConfigRaw failed: 0x{status:X4}.");
            }
        }
    }

    // One raw AU in; one frame of 48 kHz stereo out. A frame FDK refuses
    // outright returns null and leaves the decoder usable -- the caller
    // conceals it.
    public unsafe float[]? Decode(ReadOnlySpan<byte> accessUnit)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (accessUnit.IsEmpty)
        {
            return null;
        }

        // Pins the caller's span and the reused output buffer for the duration of both native
        // calls; the returned float array is fresh, so _output can be overwritten next call.
        fixed (byte* input = &accessUnit.GetPinnableReference())
        fixed (short* output = _output)
        {
            var buffers = stackalloc byte*[] { input };
            var sizes = stackalloc uint[] { (uint)accessUnit.Length };
            // Fill reports through this how many bytes it did not consume; the value is not read
            // back afterwards.
            uint valid = (uint)accessUnit.Length;
            if (aacDecoder_Fill(_handle, buffers, sizes, &valid) != 0)
            {
                return null;
            }

            if (aacDecoder_DecodeFrame(_handle, output, MaximumOutputSamples, 0) != 0)
            {
                return null;
            }
        }

        var info = aacDecoder_GetStreamInfo(_handle);
        if (info == IntPtr.Zero)
        {
            return null;
        }

        int rate = Marshal.ReadInt32(info, 0);                 // sampleRate
        int frameSize = Marshal.ReadInt32(info, 4);            // samples per channel
        int channels = Marshal.ReadInt32(info, 8);             // numChannels
        // Guards against stream info that would index past _output in the copy loop below.
        if (frameSize <= 0 || channels <= 0 || frameSize * channels > _output.Length)
        {
            return null;
        }

        // A lower-rate stream is brought up to 48 kHz by repeating each sample
        // a whole number of times — it is an upsample, not a resample.
        int factor = rate > 0 && rate < 48_000 ? 48_000 / rate : 1;
        // Unreachable as written, since a rate below 48 kHz yields at least 1; kept as a floor on
        // the repeat count.
        if (factor < 1)
        {
            factor = 1;
        }

        // Always stereo: a 24 kHz mono frame of 480 samples gives factor 2 and 480 * 2 * 2 = 1920
        // floats.
        var pcm = new float[frameSize * factor * OutputChannels];
        int cursor = 0;
        for (int frame = 0; frame < frameSize; frame++)
        {
            float left = _output[frame * channels] / 32768f;
            // Mono input is duplicated to both channels; channels beyond two are dropped.
            float right = channels > 1 ? _output[frame * channels + 1] / 32768f : left;
            for (int copy = 0; copy < factor; copy++)
            {
                pcm[cursor++] = left;
                pcm[cursor++] = right;
            }
        }

        return pcm;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked disposed before closing so a second Dispose never closes the native handle twice.
        _disposed = true;
        if (_handle != IntPtr.Zero)
        {
            aacDecoder_Close(_handle);
        }
    }

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr aacDecoder_Open(int transportType, uint layers);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe extern uint aacDecoder_ConfigRaw(IntPtr handle, byte** configs, uint* lengths);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe extern uint aacDecoder_Fill(IntPtr handle, byte** buffers, uint* sizes, uint* bytesValid);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe extern uint aacDecoder_DecodeFrame(IntPtr handle, short* output, int outputSize, uint flags);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr aacDecoder_GetStreamInfo(IntPtr handle);

    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void aacDecoder_Close(IntPtr handle);

    internal static IEnumerable<string> CandidatePaths()
    {
        // The .NET runtime's native-library search otherwise stops at its own
        // bin directory. Bundled copies come first, then the path named by
        // the override variable.
        var directories = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "ffmpeg"),
            AppContext.BaseDirectory,
        };
        // One name per platform's shared-library convention; a name that is absent on disk is
        // skipped by File.Exists.
        var names = new[] { "libfdk-aac-2.dll", "libfdk-aac.so.2", "libfdk-aac.2.dylib" };
        foreach (var directory in directories)
        {
            foreach (var name in names)
            {
                yield return Path.Combine(directory, name);
            }
        }

        // The override is tried last, so a bundled copy in either directory takes precedence over
        // it.
        var overridden = Environment.GetEnvironmentVariable(LibraryPathVariable);
        if (!string.IsNullOrWhiteSpace(overridden))
        {
            yield return overridden.Trim();
        }
    }

    private static IntPtr ResolveLibrary(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Returning zero for any other library lets the runtime fall back to its default lookup
        // for it.
        if (name != Library)
        {
            return IntPtr.Zero;
        }

        foreach (var candidate in CandidatePaths())
        {
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
            {
                return handle;
            }
        }

        return IntPtr.Zero;
    }
}
