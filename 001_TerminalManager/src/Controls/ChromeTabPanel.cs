using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Controls;

/// <summary>
/// The tab strip's items panel: every tab gets the same width, as wide as the room allows between
/// <see cref="MinTabWidth"/> and <see cref="MaxTabWidth"/>. Inside a scroll viewer the panel is
/// measured without a width limit, so the room comes from <see cref="StripRoomProperty"/>, which the
/// strip's layout sets on an ancestor; past the minimum the strip scrolls.
/// </summary>
public sealed class ChromeTabPanel : Panel
{
    public const double MinTabWidth = 72;
    public const double MaxTabWidth = 220;

    public static readonly DependencyProperty StripRoomProperty =
        DependencyProperty.RegisterAttached("StripRoom", typeof(double), typeof(ChromeTabPanel),
            new FrameworkPropertyMetadata(double.PositiveInfinity,
                FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static void SetStripRoom(UIElement element, double value) => element.SetValue(StripRoomProperty, value);

    public static double GetStripRoom(UIElement element) => (double)element.GetValue(StripRoomProperty);

    private double Room(Size available)
    {
        double room = GetStripRoom(this);
        return double.IsInfinity(room) || double.IsNaN(room) ? available.Width : room;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        int count = InternalChildren.Count;
        double width = ChromeTabWidths.Each(Room(availableSize), count, MinTabWidth, MaxTabWidth);
        double height = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(width, availableSize.Height));
            height = Math.Max(height, child.DesiredSize.Height);
        }
        return new Size(width * count, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double width = ChromeTabWidths.Each(Room(finalSize), InternalChildren.Count, MinTabWidth, MaxTabWidth);
        double x = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width;
        }
        return new Size(Math.Max(finalSize.Width, x), finalSize.Height);
    }
}
