/*
 * Throttles keyframe requests around one outstanding-request flag. Request opens a request once
 * 250 ms have passed since the last send, then allows eight repeats one second apart and four
 * seconds apart after that. NoteSent records a send made elsewhere, and Satisfied ends the need
 * while keeping the last send time.
 */
namespace WelbeNo.Core;

/// <summary>Paces keyframe requests: a first one after a minimum gap, then repeats, slowing after the first few.</summary>
internal sealed class FirSchedule
{
    internal const int FastRepeats = 8;

    internal static readonly long MinimumGapTicks = TimeSpan.FromMilliseconds(250).Ticks;
    internal static readonly long RepeatTicks = TimeSpan.FromSeconds(1).Ticks;
    internal static readonly long SlowRepeatTicks = TimeSpan.FromSeconds(4).Ticks;

    private bool _outstanding;
    private int _repeats;
    /// <summary>
    /// Starts far in the past so the first Request clears the gap without now - _lastSent
    /// overflowing.
    /// </summary>
    private long _lastSent = long.MinValue / 2;

    internal long LastSentTicks => _lastSent;

    public bool Request(long now)
    {
        if (!_outstanding)
        {
            if (now - _lastSent < MinimumGapTicks) return false;
            _outstanding = true;
            _repeats = 0;
            _lastSent = now;
            return true;
        }

        var spacing = _repeats < FastRepeats ? RepeatTicks : SlowRepeatTicks;
        if (now - _lastSent < spacing) return false;
        _repeats++;
        _lastSent = now;
        return true;
    }

    public void NoteSent(long now)
    {
        _outstanding = true;
        _repeats = 0;
        _lastSent = now;
    }

    public void Satisfied()
    {
        _outstanding = false;
        _repeats = 0;
    }

    public long NextDueTicks(long now)
    {
        var spacing = !_outstanding ? MinimumGapTicks : _repeats < FastRepeats ? RepeatTicks : SlowRepeatTicks;
        return Math.Max(0, _lastSent + spacing - now);
    }
}
