namespace TerminalManager.Controls;

/// <summary>
/// Mouse-wheel notches out of raw turn deltas. A new consumer starts with a new
/// instance, so a delta left short of a notch does not carry over.
/// </summary>
public sealed class RdpWheel
{
    public const int Notch = 120;

    // Signed delta carried between events, short of a whole notch.
    private int _rest;

    /// <summary>
    /// Adds one event's delta and returns the whole notches underneath it,
    /// each positive for a forward turn. A turn in the opposite direction
    /// drops what was carried; the same direction sums.
    /// </summary>
    public int Add(int delta)
    {
        if (delta == 0)
            return 0;
        // A change of direction drops the remainder. For example, a rest of 90 followed by -30
        // yields -30, not 60.
        if (_rest != 0 && Math.Sign(_rest) != Math.Sign(delta))
            _rest = 0;
        _rest += delta;
        // Integer division truncates toward zero, so both signs keep a remainder smaller than one
        // notch. For example, 250 gives 2 notches and a rest of 10.
        var notches = _rest / Notch;
        _rest -= notches * Notch;
        return notches;
    }

    /// <summary>
    /// The signed turn a wheel message's high word carries.
    /// </summary>
    public static int DeltaOf(long wParam) => unchecked((short)((wParam >> 16) & 0xFFFF));
}
