namespace WelbeNo.Core;

/// <summary>
/// Converts coalesced device deltas into bounded synthetic-wheel work.
/// </summary>
internal sealed class ScrollAccumulator
{
    private readonly object _gate = new();
    private double _x, _y;

    public (int x, int y) Take(double dx, double dy, bool precise)
    {
        // Non-finite deltas count as no movement, so they never poison the pending residue.
        if (!double.IsFinite(dx)) dx = 0;
        if (!double.IsFinite(dy)) dy = 0;

        lock (_gate)
        {
            // Wheel notches reset horizontal residue and emit at most 50 vertical clicks, keeping
            // up to 200 pending.
            if (!precise)
            {
                _x = 0;
                var clicks = Spend(ref _y, dy, MaximumPendingTicks, limit: 50);
                return (0, clicks);
            }

            return (Spend(ref _x, dx, MaximumPointsPerMessage,
                MaximumPointsPerMessage),
                Spend(ref _y, dy, MaximumPointsPerMessage,
                    MaximumPointsPerMessage));
        }
    }

    /// <summary>
    /// Spends whole ticks and keeps the truncated fraction.  A direction reversal discards the
    /// opposite pending residue instead of first unwinding the previous gesture.
    /// </summary>
    private static int Spend(ref double pending, double delta, double cap, int limit)
    {
        // The product is negative only when the signs differ, so a reversal starts from zero.
        if (pending * delta < 0)
            pending = 0;

        pending = Math.Clamp(pending + delta, -cap, cap);
        // With pending 7.6 this emits 7 and keeps 0.6; a pending of 180 with limit 50 emits 50 and
        // keeps 130.
        var emit = (int)Math.Clamp(Math.Truncate(pending), -limit, limit);
        pending -= emit;
        return emit;
    }

    public const int MaximumPointsPerMessage = 4000;
    public const double MaximumPendingTicks = 200;
}
