/*
 * Converts wheel notches into ticks, reversing their sign and speeding them up when events arrive
 * close together. Fractions carry over in _pending, capped at ±200, and each call emits at most 50
 * ticks. For example, one notch 20 ms after the last gives -120 and emits -50, leaving -70.
 */
namespace WelbeNo.Core;

/// <summary>
/// Smooths high-resolution wheel input into stable RFB pointer wheel ticks.
/// </summary>
public sealed class WheelScrollPolicy
{
    public const double TicksPerNotch = 12;
    public const int MaximumTicksPerEvent = 50;
    private const double MaximumPending = 200;

    private long _lastEventMs = long.MinValue;
    private double _pending;

    public int Feed(double notches, long nowMs)
    {
        // Returning before the timestamp update keeps zero events from resetting the acceleration
        // timing.
        if (notches == 0) return 0;

        var deltaMs = _lastEventMs == long.MinValue ? long.MaxValue : Math.Max(0, nowMs - _lastEventMs);
        _lastEventMs = nowMs;

        var acceleration = deltaMs switch
        {
            < 25 => 10d,
            < 50 => 6d,
            < 100 => 3.5,
            < 200 => 2d,
            < 350 => 1.4,
            _ => 1d,
        };
        _pending += -notches * TicksPerNotch * acceleration;
        _pending = Math.Clamp(_pending, -MaximumPending, MaximumPending);

        var emit = (int)Math.Truncate(_pending);
        if (emit == 0) return 0;

        var bounded = Math.Clamp(emit, -MaximumTicksPerEvent, MaximumTicksPerEvent);
        _pending -= bounded;
        return bounded;
    }
}
