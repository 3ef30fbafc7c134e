using TerminalManager.Services;
using TerminalManager.Views;

namespace TerminalManager.Tests.Views;

/// <summary>The rules and the geometry of dragging a tab off the strip and back.</summary>
public class TabDragTests
{
    [Fact]
    public void AStripTabTearsOffOnceThenSnapsBackAndAttachesOnRelease()
    {
        var gesture = new TabDragGesture(left: false, grabbedIndex: 2, grabInto: 30);

        // 10 is short of TearOffDistance. A tab that cannot detach never tears off, however far it
        // moves.
        Assert.Equal(TabDragStep.None, gesture.InStrip(10, true, canDetach: true));
        Assert.Equal(TabDragStep.None, gesture.InStrip(100, true, canDetach: false));
        // Reaching TearOffDistance exactly is enough to tear off.
        Assert.Equal(TabDragStep.TearOff, gesture.InStrip(TabDragDrop.TearOffDistance, true, canDetach: true));
        // Once torn off, further strip moves report nothing, so the tab tears off only once.
        Assert.Equal(TabDragStep.None, gesture.InStrip(100, false, canDetach: true));
        Assert.Equal(TabDragStep.None, gesture.InWindow(false));
        Assert.Equal(TabDragStep.SnapIn, gesture.InWindow(true));
        // Release attaches and ends the gesture. Any later release returns None.
        Assert.Equal(TabDragStep.Attach, gesture.Release(true));
        Assert.True(gesture.Ended);
        Assert.Equal(TabDragStep.None, gesture.Release(true));
    }

    [Fact]
    public void ACancelUndoesTowardsWhereTheGestureBegan()
    {
        var fromStrip = new TabDragGesture(left: false, grabbedIndex: 3, grabInto: 12);
        // After tearing off, a cancel sends the tab back to its first index with its grab offset
        // kept.
        fromStrip.InStrip(500, false, true);
        Assert.Equal(TabDragEnd.ReturnToStripIndex, fromStrip.Cancel());
        Assert.Equal(3, fromStrip.StripIndex);
        Assert.Equal(12, fromStrip.GrabAlong);

        // A gesture begun from a window has no grab offset, and cancelling it restores the window.
        var fromWindow = new TabDragGesture(true);
        Assert.Null(fromWindow.GrabAlong);
        Assert.Equal(TabDragStep.None, fromWindow.Release(false));
        Assert.Equal(TabDragEnd.RestoreWindow, fromWindow.Cancel());
    }

    [Fact]
    public void PinnedAndUnpinnedTabsKeepToTheirOwnRuns()
    {
        // home, two pinned, three unpinned
        var groups = new bool?[] { null, true, true, false, false, false };
        // Bounds are half-open. The home tab at 0 belongs to neither run.
        Assert.Equal((1, 3), TabDragDrop.Bounds(groups, pinned: true));
        Assert.Equal((3, 6), TabDragDrop.Bounds(groups, pinned: false));

        var spans = new[] { (0.0, 40.0), (40.0, 140.0), (140.0, 240.0), (240.0, 340.0), (340.0, 440.0), (440.0, 540.0) };
        // 300 is past the middle (290) of the tab spanning 240 to 340, so the drop goes after it,
        // at 4.
        Assert.Equal(4, TabDragDrop.InsertionIndex(spans, 300, 3, 6));
        // An unpinned tab dropped among the pinned ones stops at the first unpinned place.
        Assert.Equal(3, TabDragDrop.InsertionIndex(spans, 50, 3, 6));
        // BoundaryAt gives a tab's left edge, or the last tab's right edge when the index equals
        // the count.
        Assert.Equal(140.0, TabDragDrop.BoundaryAt(spans, 2));
        Assert.Equal(540.0, TabDragDrop.BoundaryAt(spans, 6));
    }

    [Fact]
    public void AWindowSnapsInOnlyOverTheStripWithinItsSlack()
    {
        var spans = new[] { (0.0, 100.0), (100.0, 200.0) };
        Assert.Equal(1, TabDragDrop.AttachIndex(true, 600, 32, 120, 40, true, spans, 0, 2));
        // One pixel beyond Slack past the strip edge at 32 gives null, as do the false flag and a
        // point beyond the strip.
        Assert.Null(TabDragDrop.AttachIndex(true, 600, 32, 120, 32 + TabDragDrop.Slack + 1, true, spans, 0, 2));
        Assert.Null(TabDragDrop.AttachIndex(false, 600, 32, 120, 40, true, spans, 0, 2));
        Assert.Null(TabDragDrop.AttachIndex(true, 600, 32, 700, 10, true, spans, 0, 2));
        Assert.Equal(43, TabDragDrop.PulledOut(243, 10, 200, 900, horizontal: false));
    }

    [Fact]
    public void TornOffWindowsOpenUnderTheCursorAndGoBackWhereTheyWere()
    {
        Assert.Equal(new ScreenPoint(1000 - 63, 500 - 24), TabDragDrop.TearOffTopLeft(new ScreenPoint(1000, 500), 30, 1.5));
        // An existing saved frame is kept as saved. With none, the given frame is used, not
        // maximized.
        Assert.Equal(("10,10,810,610", true), TabDragDrop.PutBack(new ScreenRect(0, 0, 1920, 1040), ("10,10,810,610", true)));
        Assert.Equal(("5,6,105,206", false), TabDragDrop.PutBack(new ScreenRect(5, 6, 105, 206), null));
        // An unreadable saved frame gives null.
        Assert.Null(TabDragDrop.RestoredAfterSnapIn(("bad", false)));
    }
}
