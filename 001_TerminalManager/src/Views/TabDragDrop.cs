using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// The geometry of a tab drag, in plain numbers: how far off the strip the cursor is, where
/// along the strip a tab would land, and where the windows and the drag thumbnail go.
/// Spans are the tabs' (start, end) along the strip, in strip coordinates and strip order.
/// </summary>
public static class TabDragDrop
{
    /// <summary>Off the strip by up to this much still counts as on it.</summary>
    public const double Slack = 18;

    /// <summary>Pulled this far off the strip, a tab tears off.</summary>
    public const double TearOffDistance = 40;

    /// <summary>Where the cursor sits in a torn-off window's caption, from its top edge.</summary>
    private const double CaptionGrabY = 16;

    /// <summary>Where the caption text starts in a session window, from its left edge.</summary>
    private const double CaptionTextX = 12;

    /// <summary>The thumbnail's offset from the cursor.</summary>
    private const double GhostOffsetX = 14, GhostOffsetY = 18;

    /// <summary>
    /// How far the point (x, y) is off the strip of the given size, across the strip: up or down
    /// from a horizontal strip, left or right of a vertical one; 0 on it.
    /// </summary>
    public static double PulledOut(double x, double y, double width, double height, bool horizontal)
    {
        double across = horizontal ? y : x;
        double depth = horizontal ? height : width;
        return across < 0 ? -across : across > depth ? across - depth : 0;
    }

    /// <summary>
    /// Whether a strip tab pulled <paramref name="pull"/> off the strip is torn off: when it may
    /// be, and it is pulled far enough or the cursor has left the window.
    /// </summary>
    public static bool TearsOff(double pull, bool overWindow, bool canDetach) =>
        canDetach && (pull >= TearOffDistance || !overWindow);

    /// <summary>
    /// The range of strip indexes a tab may land at. <paramref name="groups"/> gives each tab's
    /// pin state in strip order (null for a tab that is no session, such as home, which stays
    /// first): pinned tabs keep to the run after those, unpinned tabs to the run after the pinned.
    /// </summary>
    public static (int lo, int hi) Bounds(IReadOnlyList<bool?> groups, bool pinned)
    {
        int fixedRun = 0;
        while (fixedRun < groups.Count && groups[fixedRun] is null)
            fixedRun++;
        int pinnedRun = fixedRun;
        while (pinnedRun < groups.Count && groups[pinnedRun] is not false)
            pinnedRun++;
        return pinned ? (fixedRun, pinnedRun) : (pinnedRun, groups.Count);
    }

    /// <summary>
    /// The index a tab dropped at <paramref name="along"/> takes: after every tab whose middle
    /// lies before it, kept within [lo, hi].
    /// </summary>
    public static int InsertionIndex(IReadOnlyList<(double start, double end)> spans, double along, int lo, int hi)
    {
        int index = 0;
        while (index < spans.Count && (spans[index].start + spans[index].end) / 2 < along)
            index++;
        return Math.Clamp(index, lo, Math.Max(lo, hi));
    }

    /// <summary>Where along the strip the marker for index <paramref name="index"/> stands.</summary>
    public static double BoundaryAt(IReadOnlyList<(double start, double end)> spans, int index)
    {
        if (spans.Count == 0)
            return 0;
        if (index <= 0)
            return spans[0].start;
        if (index >= spans.Count)
            return spans[^1].end;
        return (spans[index - 1].end + spans[index].start) / 2;
    }

    /// <summary>
    /// The index a window dragged with the cursor at (x, y) of a strip of the given size would
    /// snap in at, or null when the cursor is not on the strip (within <see cref="Slack"/> when
    /// <paramref name="withSlack"/>).
    /// </summary>
    public static int? AttachIndex(bool withSlack, double width, double height, double x, double y,
        bool horizontal, IReadOnlyList<(double start, double end)> spans, int lo, int hi)
    {
        double along = horizontal ? x : y;
        double length = horizontal ? width : height;
        if (along < 0 || along > length)
            return null;
        if (PulledOut(x, y, width, height, horizontal) > (withSlack ? Slack : 0))
            return null;
        return InsertionIndex(spans, along, lo, hi);
    }

    /// <summary>The thumbnail's top left beside the cursor, at the screen's scale there.</summary>
    public static ScreenPoint GhostTopLeft(ScreenPoint cursor, double scale) =>
        new(cursor.X + Px(GhostOffsetX, scale), cursor.Y + Px(GhostOffsetY, scale));

    /// <summary>
    /// A torn-off window's top left, so that the cursor holds its caption where it held the tab:
    /// <paramref name="grab"/> along, half way down the caption.
    /// </summary>
    public static ScreenPoint TearOffTopLeft(ScreenPoint cursor, double grab, double scale) =>
        new(cursor.X - Px(CaptionTextX + Math.Max(0, grab), scale), cursor.Y - Px(CaptionGrabY, scale));

    /// <summary>
    /// Where a window dragged and then cancelled goes back to: its placement from before the
    /// drag, or failing that the box it had on screen.
    /// </summary>
    public static (string frame, bool maximized)? PutBack(ScreenRect? rect, (string, bool)? placement)
    {
        if (placement is { } p && WindowPlacementStore.Parse(p.Item1) is not null)
            return (p.Item1, p.Item2);
        if (rect is { Width: > 0, Height: > 0 } r)
            return ($"{r.Left},{r.Top},{r.Right},{r.Bottom}", false);
        return null;
    }

    /// <summary>The frame a window snapped into the strip keeps for its next time out, or null.</summary>
    public static string? RestoredAfterSnapIn((string, bool)? placement) =>
        placement is { } p && WindowPlacementStore.Parse(p.Item1) is not null ? p.Item1 : null;

    private static int Px(double dips, double scale) =>
        (int)Math.Round(dips * (scale > 0 ? scale : 1), MidpointRounding.AwayFromZero);
}
