namespace TerminalManager.Controls;

/// <summary>
/// Tells each delivered frame apart as the first of a new leg, a frame at
/// the same size, or a resize.
/// </summary>
internal sealed class RdpLegWatch
{
    private bool _seen;
    private bool _hop;
    private int _w;
    private int _h;

    /// <summary>How many legs have delivered a frame.</summary>
    public int Legs { get; private set; }

    /// <summary>A connect has begun; the next frame starts a new leg if one was seen before.</summary>
    public void Connecting()
    {
        // A connect before any frame is not a hop; the first frame counts as a new leg either way.
        if (_seen)
            _hop = true;
    }

    /// <summary>Classifies one frame of the given size.</summary>
    public RdpLegTick Frame(int w, int h)
    {
        // Size is recorded on every frame, so the first frame of a new leg sets the baseline for
        // later resize checks.
        var resized = w != _w || h != _h;
        _w = w;
        _h = h;
        if (!_seen || _hop)
        {
            _seen = true;
            _hop = false;
            Legs++;
            return RdpLegTick.Leg;
        }
        return resized ? RdpLegTick.Resized : RdpLegTick.Same;
    }
}
