namespace WelbeNo.Core;

/// <summary>Tracks which tiles of an HEVC stream are damaged and paces the keyframe requests that repair them.</summary>
internal sealed class HevcKeyframeRecovery
{
    /// <summary>How many requests go out at <see cref="FastRepeatTicks"/> spacing before the schedule paces them.</summary>
    internal const int FastRepeats = 30;

    private readonly FirSchedule _schedule;

    /// <summary>
    /// Half of MinValue keeps the elapsed-time subtractions below from overflowing on first use.
    /// </summary>
    private long _lastSent = long.MinValue / 2;
    private long _keyframeAt = long.MinValue / 2;
    private int _damaged;
    private int _awaitingKeyframe;
    private int _fastSent;
    private int _awaitingBeforeKeyframe;
    private long _keyframeAtBefore;
    private int _fastSentBefore;

    /// <summary>Spacing between the fast repeats.</summary>
    internal static readonly long FastRepeatTicks = TimeSpan.FromMilliseconds(100).Ticks;

    /// <summary>How long after a keyframe a damaged tile is given before it waits for the next one.</summary>
    internal static readonly long GraceTicks = TimeSpan.FromMilliseconds(100).Ticks;

    public HevcKeyframeRecovery(FirSchedule? schedule = null)
    {
        _schedule = schedule ?? new FirSchedule();
    }

    public int DamagedTiles => _damaged;
    public int AwaitingKeyframe => _awaitingKeyframe;

    /// <summary>
    /// A tile is refused when the frame is corrupt, or when it is damaged and still waiting for a
    /// keyframe.
    /// </summary>
    public bool Admits(int tile, bool corrupt) => !corrupt && (_damaged & _awaitingKeyframe & Bit(tile)) == 0;
    public void KeyframeArrived(long now)
    {
        // The cleared state is saved so KeyframeRefused can undo exactly this arrival.
        _awaitingBeforeKeyframe = _awaitingKeyframe;
        _keyframeAtBefore = _keyframeAt;
        _fastSentBefore = _fastSent;
        _awaitingKeyframe = 0;
        _keyframeAt = now;
        _fastSent = 0;
    }

    /// <summary>The keyframe just taken was refused for a tile: restore the state it cleared.</summary>
    public void KeyframeRefused(int tile)
    {
        var bit = Bit(tile);
        _damaged |= bit;
        _awaitingKeyframe |= _awaitingBeforeKeyframe | bit;
        _keyframeAt = _keyframeAtBefore;
        _fastSent = _fastSentBefore;
    }

    public void Damaged(int tile, long now)
    {
        var bit = Bit(tile);
        _damaged |= bit;
        // Damage within 100 ms of a keyframe is given a chance to clear on its own before a new
        // keyframe is asked for.
        if (unchecked(now - _keyframeAt) >= GraceTicks) _awaitingKeyframe |= bit;
    }

    public void Clean(int tile)
    {
        var bit = Bit(tile);
        // A tile still awaiting a keyframe stays damaged even if one frame decodes cleanly.
        if ((_damaged & bit) == 0 || (_awaitingKeyframe & bit) != 0) return;
        _damaged &= ~bit;
        // Once nothing is damaged the next episode starts with a full run of fast repeats.
        if (_damaged == 0) _fastSent = 0;
    }

    public void FrameHandedOver()
    {
        if (_awaitingKeyframe == 0) _schedule.Satisfied();
    }

    /// <summary>Whether a keyframe request is due now, recording it as sent when it is.</summary>
    public bool TakeDue(long now)
    {
        if (_awaitingKeyframe == 0) return false;
        // Up to 30 requests at 100 ms spacing, then the schedule's slower pacing takes over.
        if (_fastSent < FastRepeats)
        {
            if (unchecked(now - _lastSent) < FastRepeatTicks) return false;
            _fastSent++;
            _lastSent = now;
            _schedule.NoteSent(now);
            return true;
        }

        return Sent(_schedule.Request(now), now);
    }

    public bool Request(long now) => Sent(_schedule.Request(now), now);

    /// <summary>How long until a tile still awaiting its keyframe is next owed a request, or null when none is.</summary>
    public long? NextRepeatTicks(long now)
    {
        if (_awaitingKeyframe == 0) return null;
        return _fastSent < FastRepeats ? Math.Max(0, _lastSent + FastRepeatTicks - now) : _schedule.NextDueTicks(now);
    }

    /// <summary>Forget the damage: the decoder behind this state was torn down.</summary>
    public void Reset()
    {
        _damaged = 0;
        _awaitingKeyframe = 0;
        _fastSent = 0;
    }

    /// <summary>
    /// Tiles 0 to 30 map to a bit; any other index maps to 0 and is ignored; 30 shares the limit
    /// FastRepeats.
    /// </summary>
    private static int Bit(int tile) => tile is < 0 or > FastRepeats ? 0 : 1 << tile;

    private bool Sent(bool send, long now)
    {
        if (send) _lastSent = now;
        return send;
    }
}
