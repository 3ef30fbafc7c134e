namespace TerminalManager.Views;

/// <summary>
/// The rules of one tab drag, free of windows: a tab is grabbed in the strip (or a torn-off
/// window by its caption), may be torn off into a window, snapped back into the strip, dropped,
/// or cancelled. Each call says what the window should do next; after the release or the cancel
/// the gesture has <see cref="Ended"/> and every further call answers nothing.
/// </summary>
public sealed class TabDragGesture
{
    /// <summary>Where the tab is now: out of the strip (in a window) or in it.</summary>
    private bool _outside;

    /// <param name="left">True when the gesture starts on a window (the tab has already left the strip).</param>
    /// <param name="grabbedIndex">The tab's index in the strip when grabbed there.</param>
    /// <param name="grabInto">How far along the tab the cursor grabbed it.</param>
    public TabDragGesture(bool left, int grabbedIndex = -1, double grabInto = 0)
    {
        _outside = left;
        StartedDetached = left;
        StripIndex = grabbedIndex;
        GrabAlong = left ? null : grabInto;
    }

    /// <summary>True when the gesture began on a torn-off window.</summary>
    public bool StartedDetached { get; }

    /// <summary>The strip index the tab had when the gesture began (-1 for a window).</summary>
    public int StripIndex { get; }

    /// <summary>How far along the tab it was grabbed; null when it was grabbed by a window.</summary>
    public double? GrabAlong { get; }

    /// <summary>True once released or cancelled.</summary>
    public bool Ended { get; private set; }

    /// <summary>
    /// The cursor moved while the tab is in the strip: <paramref name="pull"/> is how far off the
    /// strip it is, <paramref name="overWindow"/> whether it is still over the window. Pulled
    /// far enough, a tab that may be torn off is torn off.
    /// </summary>
    public TabDragStep InStrip(double pull, bool overWindow, bool canDetach)
    {
        if (Ended || _outside || !TabDragDrop.TearsOff(pull, overWindow, canDetach))
            return TabDragStep.None;
        _outside = true;
        return TabDragStep.TearOff;
    }

    /// <summary>
    /// The torn-off window moved; <paramref name="overPlace"/> is whether the cursor is over a
    /// place in the strip. Over one, the window snaps back in.
    /// </summary>
    public TabDragStep InWindow(bool overPlace)
    {
        if (Ended || !_outside || !overPlace)
            return TabDragStep.None;
        _outside = false;
        return TabDragStep.SnapIn;
    }

    /// <summary>The button came up; <paramref name="inStrip"/> is whether the cursor is on the strip.</summary>
    public TabDragStep Release(bool inStrip)
    {
        if (Ended)
            return TabDragStep.None;
        Ended = true;
        return !_outside && inStrip ? TabDragStep.Attach : TabDragStep.None;
    }

    /// <summary>The gesture is cancelled: everything goes back to where it began.</summary>
    public TabDragEnd Cancel()
    {
        Ended = true;
        return StartedDetached ? TabDragEnd.RestoreWindow : TabDragEnd.ReturnToStripIndex;
    }
}
