using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Controls;

public sealed class TabStripLayout : Panel
{
    // Children[0] is the tab strip; Children[1] is the fixed side content.
    protected override Size MeasureOverride(Size availableSize)
    {
        // With fewer than two children the panel falls back to plain Panel layout.
        if (InternalChildren.Count < 2)
            return base.MeasureOverride(availableSize);

        var header = InternalChildren[0];
        var side = InternalChildren[1];

        // Fixed control first, measured wide open to learn how wide it
        // is; the strip then gets whatever is left.
        side.Measure(new Size(double.PositiveInfinity, availableSize.Height));

        // Example: 800 available and a 40-wide side control leave 760 for the strip; never below
        // zero.
        double room = double.IsInfinity(availableSize.Width)
            ? double.PositiveInfinity
            : Math.Max(0, availableSize.Width - side.DesiredSize.Width);
        // The strip is only told its room when that room is finite.
        if (!double.IsInfinity(room))
            ChromeTabPanel.SetStripRoom(header, room);

        header.Measure(new Size(room, availableSize.Height));

        // Reporting the strip's actual share, not its available width.
        double height = Math.Max(header.DesiredSize.Height, side.DesiredSize.Height);
        double shown = Math.Min(header.DesiredSize.Width, room);
        return new Size(shown + side.DesiredSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count < 2)
            return base.ArrangeOverride(finalSize);

        var header = InternalChildren[0];
        var side = InternalChildren[1];

        // The strip takes no more than it can use, so the side content
        // lands right behind it at any width.
        double room = Math.Max(0, finalSize.Width - side.DesiredSize.Width);
        // The arrange repeats the measure's rule, so a 500-wide strip in 760 of room places the
        // side control at 500.
        double headerWidth = Math.Min(header.DesiredSize.Width, room);
        header.Arrange(new Rect(0, 0, headerWidth, finalSize.Height));
        side.Arrange(new Rect(headerWidth, 0, side.DesiredSize.Width, finalSize.Height));
        return finalSize;
    }
}
