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

    /// <summary>
    /// The width of each tab: the room shared out in whole pixels, kept between
    /// <see cref="MinTabWidth"/> and <see cref="MaxTabWidth"/>. Unbounded room gives every tab the
    /// maximum.
    /// </summary>
    private double TabWidth(Size available)
    {
        int count = InternalChildren.Count;
        if (count == 0) return 0;
        double room = GetStripRoom(this);
        if (double.IsInfinity(room) || double.IsNaN(room)) room = available.Width;
        if (double.IsInfinity(room) || double.IsNaN(room)) return MaxTabWidth;
        return Math.Clamp(Math.Floor(Math.Max(0, room) / count), MinTabWidth, MaxTabWidth);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        int count = InternalChildren.Count;
        double width = TabWidth(availableSize);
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
        double width = TabWidth(finalSize);
        double x = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width;
        }
        return new Size(Math.Max(finalSize.Width, x), finalSize.Height);
    }
}
