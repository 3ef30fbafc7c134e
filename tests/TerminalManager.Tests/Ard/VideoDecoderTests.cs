using WelbeNo.Core;

namespace TerminalManager.Tests.Ard;

/// <summary>Real decoding through the FFmpeg stand-in with Debian's libavcodec (tests/services/ffmpeg.sh).</summary>
public class VideoDecoderTests
{
    internal static byte[] Clip(string variable)
    {
        var libraries = Environment.GetEnvironmentVariable("TM_TEST_FFMPEG_LIBS")
                        ?? throw new InvalidOperationException("TM_TEST_FFMPEG_LIBS is not set: ffmpeg.sh did not run.");
        // The program looks for its FFmpeg next to itself; Debian's libraries are linked there.
        var folder = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
        Directory.CreateDirectory(folder);
        foreach (var library in Directory.EnumerateFiles(libraries, "lib*.so.*"))
        {
            var name = Path.GetFileName(library);
            if (!(name.StartsWith("libav") || name.StartsWith("libsw"))) continue;
            var link = Path.Combine(folder, name);
            if (!File.Exists(link)) File.CreateSymbolicLink(link, library);
        }
        return File.ReadAllBytes(Environment.GetEnvironmentVariable(variable)!);
    }

    [Fact]
    public void HevcFourFourFourDecodesToFullChromaPlanesOfTheCroppedSize()
    {
        var clip = Clip("TM_TEST_HEVC_CLIP");
        Assert.StartsWith("FFMPEG_VIDEO_READY hevc=hevc h264=h264 hardware=software", FfmpegRuntime.ProbeVideoCodecs());
        // The SPS codes 320x240 and cuts it to 318x238 with its conformance window.
        Assert.Equal((318, 238), HevcSpsGeometry.Read(Nal(clip, nal => (nal[0] >> 1 & 0x3F) == 33)));
        using var decoder = new FfmpegVideoDecoder(AppleVideoCodec.Hevc444);
        var planes = decoder.Decode(clip);
        Assert.NotNull(planes);
        Assert.Equal((318, 238, VideoPixelLayout.Planar444), (planes.Width, planes.Height, planes.Layout));
        Assert.Equal((318, 238), (planes.ChromaWidth, planes.ChromaHeight));
        Assert.False(planes.Corrupt);
        Assert.True(planes.Y.Length >= planes.YStride * 238);
    }

    [Fact]
    public void AvcDecodesToHalvedChromaAndDamageIsHeard()
    {
        var clip = Clip("TM_TEST_H264_CLIP");
        using var decoder = new FfmpegVideoDecoder(AppleVideoCodec.Avc420);
        var planes = decoder.Decode(clip);
        Assert.NotNull(planes);
        Assert.Equal((320, 240, VideoPixelLayout.Planar420), (planes.Width, planes.Height, planes.Layout));
        Assert.Equal((160, 120), (planes.ChromaWidth, planes.ChromaHeight));

        // Slices whose parameter set is gone are dropped, and FFmpeg says so in its log.
        using var fresh = new FfmpegVideoDecoder(AppleVideoCodec.Avc420);
        var sliceOnly = clip.AsSpan(IndexOfSlice(clip)).ToArray();
        fresh.Decode(sliceOnly);
        Assert.Equal(FfmpegLogSignal.SliceDiscarded, fresh.LastSignal);
    }

    /// <summary>The first NAL unit (header included, start code not) that <paramref name="match"/> accepts.</summary>
    internal static byte[] Nal(byte[] stream, Func<byte[], bool> match) => Nals(stream).First(match);

    /// <summary>The NAL units of an Annex B stream, headers included, start codes not.</summary>
    internal static IEnumerable<byte[]> Nals(byte[] stream)
    {
        var starts = new List<int>();
        for (var i = 0; i + 3 < stream.Length; i++)
            if (stream[i] == 0 && stream[i + 1] == 0 && stream[i + 2] == 1) starts.Add(i + 3);
        for (var n = 0; n < starts.Count; n++)
        {
            var end = n + 1 < starts.Count ? starts[n + 1] - 3 : stream.Length;
            while (end > starts[n] && stream[end - 1] == 0) end--;
            yield return stream[starts[n]..end];
        }
    }

    /// <summary>Where the first coded slice's start code begins.</summary>
    private static int IndexOfSlice(byte[] stream)
    {
        for (var i = 0; i + 4 < stream.Length; i++)
            if (stream[i] == 0 && stream[i + 1] == 0 && stream[i + 2] == 1 && (stream[i + 3] & 0x1F) is 1 or 5)
                return i;
        throw new InvalidDataException("No slice in the clip.");
    }
}
