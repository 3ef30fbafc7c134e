using System;

namespace TerminalManager.Services;

/// <summary>
/// When an ARD window's new size is worth sending to the Mac.
///
/// A size that already matches what was requested is skipped; otherwise
/// sizes are sent at most once per <see cref="MinimumIntervalMs"/>, and a
/// size that arrives sooner is deferred rather than dropped.
/// </summary>
public static class ArdResizePolicy
{
    /// <summary>
    /// The shortest time between two resize requests sent to the Mac.
    /// </summary>
    public const long MinimumIntervalMs = 1500;

    public static ArdResizeDecision Decide(
        int width, int height, int requestedWidth, int requestedHeight,
        long nowTicks, long lastResizeTicks,
        double scale = 1, double requestedScale = 1)
    {
        // The size AND the backing scale must both match. One window can move
        // between displays of different scale with no size change at all.
        if (width == requestedWidth && height == requestedHeight && scale.Equals(requestedScale))
            return ArdResizeDecision.Skip;
        // A zero lastResizeTicks means nothing was sent yet, so the first real change always goes
        // out. The gap is compared in the same units as MinimumIntervalMs, so ticks here must be
        // milliseconds: sent at 10000, a change at 11000 is deferred and one at 11500 is sent.
        if (lastResizeTicks != 0 && nowTicks - lastResizeTicks < MinimumIntervalMs)
            return ArdResizeDecision.Defer;
        return ArdResizeDecision.Send;
    }
}
