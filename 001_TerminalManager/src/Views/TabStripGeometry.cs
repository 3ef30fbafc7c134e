using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Views;

/// <summary>Reads the tab strip's layout for <see cref="TabDragDrop"/>.</summary>
public static class TabStripGeometry
{
    /// <summary>Whether the strip lays its tabs out left to right.</summary>
    public static bool IsHorizontal(FrameworkElement header) => header switch
    {
        StackPanel stack => stack.Orientation == Orientation.Horizontal,
        WrapPanel wrap => wrap.Orientation == Orientation.Horizontal,
        _ => header.ActualWidth >= header.ActualHeight,
    };

    /// <summary>Each tab's (start, end) along the strip, in the header's coordinates.</summary>
    public static IReadOnlyList<(double start, double end)> Spans(FrameworkElement header, IEnumerable<TabItem> tabs, bool horizontal)
    {
        var spans = new List<(double, double)>();
        foreach (var tab in tabs)
        {
            if (!tab.IsVisible)
                continue;
            Point at;
            try { at = tab.TranslatePoint(new Point(0, 0), header); }
            catch (InvalidOperationException) { continue; }
            spans.Add(horizontal
                ? (at.X, at.X + tab.ActualWidth)
                : (at.Y, at.Y + tab.ActualHeight));
        }
        return spans;
    }
}
