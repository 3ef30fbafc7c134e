using System.Buffers.Binary;

namespace WelbeNo.Core;

/// <summary>
/// The receiver-side statistics behind one feedback report, written big-endian
/// after the RTCP header: the frame clock and delay use 1/2^10 and 1/2^13 scales
/// while the hold time and bandwidth are unit values.
/// </summary>
internal static class AppleRateControlReport
{
    /// <summary>
    /// This is the report's full size, including the RTCP header.
    /// </summary>
    public const int Length = 32;

    public static byte[] Build(uint senderSsrc, uint echoRtpTimestamp, double holdMilliseconds,
        double clockSeconds, double delaySeconds, int received, int bandwidthKbps,
        int burstyLoss = 0)
    {
        var output = new byte[Length];
        output[0] = 0x80;
        output[1] = 204;
        // The RTCP length is in 32-bit words minus one: 32 / 4 - 1 = 7.
        BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(2), Length / 4 - 1);
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(4), senderSsrc);
        "RCTL"u8.CopyTo(output.AsSpan(8));
        var body = output.AsSpan(12);
        body[0] = 0x85;
        body[1] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(body[2..], 4);
        // Only a 16-bit projection of the outgoing RTP clock.
        BinaryPrimitives.WriteUInt16BigEndian(body[4..], (ushort)(echoRtpTimestamp >> 8));
        BinaryPrimitives.WriteUInt16BigEndian(body[10..], Saturate(holdMilliseconds));
        // This field truncates and wraps rather than saturating, so clock values of 64 seconds or
        // more wrap.
        BinaryPrimitives.WriteUInt16BigEndian(body[12..], (ushort)(long)(clockSeconds * 1024));
        BinaryPrimitives.WriteUInt16BigEndian(body[14..], Saturate(delaySeconds * 8192));
        // Loss goes in the top 4 bits and the received count in the low 12 bits; a count above
        // 4095 wraps.
        BinaryPrimitives.WriteUInt16BigEndian(body[16..], (ushort)(((burstyLoss & 0x0f) << 12) | (received & 0x0fff)));
        BinaryPrimitives.WriteUInt16BigEndian(body[18..], Saturate(bandwidthKbps));
        return output;
    }

    /// <summary>
    /// Negative values and NaN give 0, and values above 65535 give 65535, so a negative hold time
    /// is reported as 0.
    /// </summary>
    private static ushort Saturate(double value) =>
        (ushort)Math.Clamp(Math.Truncate(value), 0, ushort.MaxValue);
}

/// <summary>
/// Queue delay estimator for Apple's 24 kHz RTP clock. The clock is unrelated to
/// the wall clock and its origin can jump, so only deltas between this process's
/// arrival clock and the Mac's frame clock matter. The reported delay is the
/// spread between a fast and a slow average of those deltas.
/// </summary>
internal sealed class AppleRateControl
{
    public const int VideoClockHz = 24_000;
    public const int BandwidthEstimateKbps = 60_000;
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(50);

    private const double RestartSeconds = 30;
    private readonly object _gate = new();
    private uint? _ssrc;
    private int _received;
    private uint? _lastTimestamp;
    private double _lastArrival;
    private (double Arrival, uint Rtp)? _base;
    private uint? _lastPictureTimestamp;
    private double? _short;
    private double _long;
    private double _delay;

    public double DelaySeconds { get { lock (_gate) return _delay; } }
    public int Received { get { lock (_gate) return _received; } }

    public void OnPacket(uint ssrc, int tileIndex, uint rtpTimestamp, double arrivalSeconds)
    {
        lock (_gate)
        {
            // A sender change is only detected on tile 0; tiles from a new sender before its first
            // tile 0 are counted under the old state.
            if (tileIndex == 0 && ssrc != _ssrc)
                Reset(ssrc);
            _received++;
            _lastTimestamp = rtpTimestamp;
            _lastArrival = arrivalSeconds;
            if (tileIndex != 0)
                return; // Tiles of one access unit share one timeline; one sample per frame is enough.
            // A backward jump within one second is not treated as a reset; the next check simply
            // drops that frame.
            if (_lastPictureTimestamp is { } restart && unchecked((int)(rtpTimestamp - restart)) < -VideoClockHz)
            {
                // The timeline jumped back by more than a second: rebase.
                _base = null;
                _lastPictureTimestamp = null;
                _short = null;
                _long = 0;
                _delay = 0;
            }
            // Skip frames whose timestamp is not newer than the last one, using
            // signed 32-bit timestamp wraparound.
            if (_lastPictureTimestamp is { } previous && unchecked((int)(rtpTimestamp - previous)) <= 0)
                return;
            _lastPictureTimestamp = rtpTimestamp;
            // The first accepted frame pins the arrival and RTP origin, and every later sample is
            // measured against it.
            var (firstArrival, firstRtp) = _base ??= (arrivalSeconds, rtpTimestamp);
            var units = unchecked(rtpTimestamp - firstRtp) / (double)VideoClockHz;
            // Delay is the arrival time elapsed minus the media time elapsed since the origin;
            // only changes in it are meaningful.
            var sampleDelay = arrivalSeconds - firstArrival - units;
            // Independent exponential averages—one sensitive, one slow. The
            // congestion signal is their spread.
            if (_short is not { } previousShort ||
                Math.Abs(sampleDelay - previousShort) > RestartSeconds ||
                Math.Abs(sampleDelay - _long) > RestartSeconds)
            {
                _short = sampleDelay;
                _long = sampleDelay;
            }
            else
            {
                _short = (0.9 * previousShort) + (0.1 * sampleDelay);
                _long = (0.9999 * _long) + (0.0001 * sampleDelay);
            }
            var spread = _short.Value - _long;
            // The slow average is never allowed above the fast one, so the reported delay is never
            // negative.
            if (spread < 0)
            {
                _long = _short.Value;
                spread = 0;
            }
            _delay = spread;
        }
    }

    public byte[]? BuildReport(uint senderSsrc, double nowSeconds)
    {
        lock (_gate)
        {
            // Returns null until at least one packet has arrived since the last reset.
            if (_lastTimestamp is not { } rtpTimestamp)
                return null;
            return AppleRateControlReport.Build(
                senderSsrc, rtpTimestamp, (nowSeconds - _lastArrival) * 1000,
                nowSeconds, _delay, _received, BandwidthEstimateKbps);
        }
    }

    private void Reset(uint ssrc)
    {
        _ssrc = ssrc;
        _received = 0;
        _lastTimestamp = null;
        _lastArrival = 0;
        _base = null;
        _lastPictureTimestamp = null;
        _short = null;
        _long = 0;
        _delay = 0;
    }
}
