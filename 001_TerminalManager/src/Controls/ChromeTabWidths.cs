namespace TerminalManager.Controls;

/// <summary>How <see cref="ChromeTabPanel"/> shares the strip's room out among its tabs.</summary>
internal static class ChromeTabWidths
{
    /// <summary>
    /// The width of each of <paramref name="count"/> tabs in <paramref name="room"/>: the room
    /// shared out in whole pixels, kept between <paramref name="min"/> and <paramref name="max"/>.
    /// Unbounded room gives every tab the maximum.
    /// </summary>
    public static double Each(double room, int count, double min, double max)
    {
        if (count <= 0) return 0;
        if (double.IsNaN(room) || double.IsInfinity(room)) return max;
        return Math.Clamp(Math.Floor(Math.Max(0, room) / count), min, max);
    }
}
