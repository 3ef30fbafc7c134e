namespace TerminalManager.Controls;

/// <summary>
/// One moment of the picture in a remote pane: whether it changed, and
/// whether a snapshot of it should be taken.
/// </summary>
readonly record struct RdpPictureStep(bool Changed, bool TakeSnapshot);

/// <summary>
/// Decides when a remote pane's live picture is shown. A leg that stops
/// delivering hides it in favour of a snapshot; once deliveries resume, the
/// live picture returns when its pixels differ from the reference, or after
/// <see cref="RevealAfterMs"/> at the latest.
/// </summary>
sealed class RdpPictureGate
{
    /// <summary>Quiet after which a leg counts as stalled.</summary>
    public const long StallMs = 300;

    /// <summary>The pixel the engine fills a pane with.</summary>
    public const uint EngineFillPixel = 0xFFFFFFFF;

    /// <summary>
    /// Longest wait after a stall for the pixels to differ again. After that
    /// the current pixels show whether or not they differ.
    /// </summary>
    public const long RevealAfterMs = 5_000;

    /// <summary>When the current wait began, while one is in progress.</summary>
    private long? _waitingSince;

    /// <summary>Whether the live picture is in the pane right now.</summary>
    public bool PictureShown { get; private set; }

    /// <summary>What the pixels are compared with.</summary>
    public RdpPictureReference Reference { get; private set; }

    /// <summary>A new leg has begun; the pixels are compared with the engine's fill.</summary>
    public void Begin()
    {
        PictureShown = false;
        Reference = RdpPictureReference.EngineFill;
        _waitingSince = null;
    }

    /// <summary>
    /// One delivery decision. <paramref name="blockedMs"/> is how long the
    /// leg has gone without delivering; from <see cref="StallMs"/> on it
    /// counts as stalled.
    /// </summary>
    public RdpPictureStep Tick(long nowMs, long blockedMs, bool newPixels, Func<bool> unchangedFromReference)
    {
        // A stall always restarts the reveal wait, so the five-second limit counts from the last
        // stalled tick and not the first.
        if (blockedMs >= StallMs)
        {
            // The wait for new pixels counts from the last stalled moment.
            _waitingSince = nowMs;
            // A picture already hidden stays hidden, with no new snapshot taken.
            if (!PictureShown) return new(false, false);
            PictureShown = false;
            // After a stall the pixels are compared with the snapshot taken now, not with the
            // engine fill.
            Reference = RdpPictureReference.Snapshot;
            return new(Changed: true, TakeSnapshot: true);
        }

        // Once the picture is shown, further ticks change nothing until the next stall or Begin.
        if (PictureShown) return new(false, false);

        // The first tick without a stall starts the wait. For example, a wait started at 1000
        // reveals at 6000 at the latest.
        if (_waitingSince is not { } since) { since = nowMs; _waitingSince = since; }
        // Shows the moment the pixels differ from the reference, or once the
        // wait has run its longest.
        if ((newPixels && !unchangedFromReference()) || nowMs - since >= RevealAfterMs)
        {
            PictureShown = true;
            _waitingSince = null;
            return new(true, false);
        }
        return new(false, false);
    }

    /// <summary>The leg was lost; handled as a stall.</summary>
    public RdpPictureStep Reconnecting(long nowMs)
        => Tick(nowMs, StallMs, newPixels: false, unchangedFromReference: () => true);
}
