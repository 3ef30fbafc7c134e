namespace WelbeNo.Core;

/// <summary>
/// Decides when a video backlog has waited long enough to be flushed.
/// </summary>
internal sealed class VideoBacklogGuard
{
    private readonly long _maxWaitMs;
    private readonly long _cooldownMs;
    private long _lastFlushMs;

    /// <param name="maxWaitMs">Decoder/display wait above which the backlog is treated as pathological.</param>
    /// <param name="cooldownMs">Minimum spacing between flushes.</param>
    public VideoBacklogGuard(long maxWaitMs, long cooldownMs)
    {
        _maxWaitMs = maxWaitMs;
        _cooldownMs = cooldownMs;
        // MinValue marks that no flush has happened, so the first over-limit wait flushes
        // regardless of cooldown.
        _lastFlushMs = long.MinValue;
    }

    /// <summary>
    /// True for an AVC420 packet whose first payload byte marks a key frame; HEVC packets
    /// never survive a flush.
    /// </summary>
    public static bool SurvivesFlush(DecryptedRtpPacket packet, AppleVideoCodec codec)
    {
        if (codec == AppleVideoCodec.Avc420)
        {
            var form = packet.Payload;
            return form is { Length: >= 1 } && form[0] == 0x92;
        }

        return false;
    }

    public bool ShouldFlush(long waitedMs, long nowMs)
    {
        if (waitedMs <= _maxWaitMs) return false;
        // The subtraction runs only after a real flush, so it cannot overflow from the MinValue
        // sentinel.
        if (_lastFlushMs != long.MinValue &&
            nowMs - _lastFlushMs < _cooldownMs) return false;

        // Only a flush that is granted starts the cooldown.
        _lastFlushMs = nowMs;
        return true;
    }
}
