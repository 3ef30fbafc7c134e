using FFmpeg.Codecs;
using FFmpeg.Utils;

namespace WelbeNo.Core;

/// <summary>
/// One FFmpeg decoder for one H.264 or HEVC tile stream: takes Annex B access units and hands back
/// the decoded planes, copied out of FFmpeg's buffers, marked corrupt when FFmpeg concealed a lost
/// reference or flagged the frame.
/// </summary>
internal sealed class FfmpegVideoDecoder : IDisposable
{
    private readonly CodecContext _context;
    private readonly AVFrame _frame;
    private readonly PlaneBuffers _buffers = new();
    private bool _disposed;

    public FfmpegVideoDecoder(AppleVideoCodec codec)
    {
        // Opening loads FFmpeg, which the frame needs.
        _context = FfmpegRuntime.OpenDecoder(codec == AppleVideoCodec.Avc420 ? CodecID.H264 : CodecID.Hevc);
        _frame = new AVFrame();
    }

    /// <summary>What FFmpeg said it lost during the last <see cref="Decode"/>.</summary>
    public FfmpegLogSignal LastSignal { get; private set; }

    /// <summary>
    /// Decodes one access unit; returns the newest picture it completed, or null when it completed
    /// none (a unit FFmpeg refuses included). The planes live in buffers reused by the next call.
    /// </summary>
    public DecodedVideoPlanes? Decode(ReadOnlySpan<byte> annexB)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var signal = FfmpegLogSignal.None;
        using var scope = FfmpegLogSignals.Listen((heard, _) =>
        {
            if (signal == FfmpegLogSignal.None) signal = heard;
        });
        DecodedVideoPlanes? planes = null;
        try
        {
            if (!_context.SendPacket(annexB))
            {
                // The decoder holds output it has to hand over before it takes more input.
                planes = Drain() ?? planes;
                _context.SendPacket(annexB);
            }
        }
        catch (InvalidOperationException)
        {
            // FFmpeg refused this access unit; the decoder itself stays usable for the next one,
            // and what it logged says why.
        }
        planes = Drain() ?? planes;
        LastSignal = signal;
        if (planes is not null && signal == FfmpegLogSignal.ReferenceMissing && !planes.Corrupt)
            planes = planes with { Corrupt = true };
        return planes;
    }

    private DecodedVideoPlanes? Drain()
    {
        DecodedVideoPlanes? planes = null;
        while (_context.ReceiveFrame(_frame))
            planes = FramePlanes.Extract(_frame, _buffers);
        return planes;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _frame.Dispose();
        _context.Dispose();
    }
}
