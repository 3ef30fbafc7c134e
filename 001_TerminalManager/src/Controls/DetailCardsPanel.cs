/*
 * Arranges the visible children into rows of one or two cards. Rows pairs consecutive non-wide
 * cards when the width allows two columns, and closes a half-filled pair before any wide card so
 * the order is kept. MeasureOverride decides the mode, stores it in _two and measures each row.
 * ArrangeOverride reuses that stored mode and the children's desired heights, so it depends on a
 * measure pass having run first. Collapsed children get no row.
 */
using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Controls;

/// <summary>
/// Lays the cards out two to a row when the width allows it; a card marked
/// Wide sits alone on its row and takes the whole width. A WrapPanel cannot
/// say "not this one".
/// </summary>
public sealed class DetailCardsPanel : Panel
{
    /// <summary>
    /// Horizontal space between the two columns; it is subtracted before the width is halved.
    /// </summary>
    public const double ColumnGap = 18;
    public const double RowGap = 18;

    /// <summary>Two columns need 2 x MinColumnWidth + ColumnGap of width.</summary>
    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(nameof(MinColumnWidth), typeof(double), typeof(DetailCardsPanel),
            new FrameworkPropertyMetadata(390.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// AffectsParentMeasure makes a change on any card re-run this panel's measure, so the rows are
    /// paired again.
    /// </summary>
    public static readonly DependencyProperty WideProperty =
        DependencyProperty.RegisterAttached(
            "Wide", typeof(bool), typeof(DetailCardsPanel),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    public static bool GetWide(DependencyObject d) => (bool)d.GetValue(WideProperty);
    public static void SetWide(DependencyObject d, bool value) => d.SetValue(WideProperty, value);

    public double MinColumnWidth
    {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    /// <summary>
    /// Each column gets (width - ColumnGap) / 2, with half a unit of slack for rounding. With the
    /// default 390, width 797 gives 389.5, which passes; 796 gives 389, which fails and yields one
    /// column. An unbounded width always counts as two.
    /// </summary>
    internal static bool TwoColumns(double width, double minColumnWidth) =>
        double.IsInfinity(width) || (width - ColumnGap) / 2 >= minColumnWidth - 0.5;

    /// <summary>
    /// Written only by MeasureOverride and read by SlotWidth and ArrangeOverride, so arrange
    /// follows the last measured mode.
    /// </summary>
    private bool _two;

    /// <summary>
    /// Cards A, B (wide), C, D, E in two-column mode become (A), (B), (C, D), (E). In one-column
    /// mode every card gets its own row. Second is non-null only for two adjacent non-wide cards.
    /// </summary>
    private List<(UIElement First, UIElement Second)> Rows(bool two)
    {
        var rows = new List<(UIElement, UIElement)>();
        UIElement pending = null;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }
            // A waiting card is flushed first as a half row, so the wide card never jumps ahead of
            // it.
            if (GetWide(child) || !two)
            {
                if (pending is not null)
                {
                    rows.Add((pending, null));
                    pending = null;
                }
                rows.Add((child, null));
                continue;
            }
            if (pending is null)
            {
                pending = child;
            }
            else
            {
                rows.Add((pending, child));
                pending = null;
            }
        }
        // An odd card left over at the end sits alone in the first column.
        if (pending is not null)
        {
            rows.Add((pending, null));
        }
        return rows;
    }

    /// <summary>A wide card, or any card in a single column, takes the whole width.</summary>
    private double SlotWidth(UIElement card, double width, double column) =>
        _two && !GetWide(card) ? column : width;

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = availableSize.Width;
        _two = TwoColumns(width, MinColumnWidth);
        // Max(0) keeps the column from going negative when the width is below ColumnGap.
        double column = double.IsInfinity(width) ? double.PositiveInfinity : Math.Max(0, (width - ColumnGap) / 2);
        double desiredHeight = 0;
        double desiredWidth = 0;
        var rows = Rows(_two);
        foreach ((UIElement first, UIElement second) in rows)
        {
            first.Measure(new Size(SlotWidth(first, width, column), double.PositiveInfinity));
            double rowWidth = first.DesiredSize.Width;
            double rowHeight = first.DesiredSize.Height;
            if (second is not null)
            {
                second.Measure(new Size(column, double.PositiveInfinity));
                // When the width is unbounded, both columns are sized to the wider card so that
                // they come out equal. Otherwise the row reports the full width.
                rowWidth = double.IsInfinity(width) ? 2 * Math.Max(first.DesiredSize.Width, second.DesiredSize.Width) + ColumnGap : width;
                rowHeight = Math.Max(rowHeight, second.DesiredSize.Height);
            }
            desiredWidth = Math.Max(desiredWidth, rowWidth);
            desiredHeight += rowHeight;
        }
        // Gaps fall only between rows, so n rows add n - 1 gaps, and zero or one row adds none.
        if (rows.Count > 1)
        {
            desiredHeight += RowGap * (rows.Count - 1);
        }
        return new Size(double.IsInfinity(width) ? desiredWidth : width, desiredHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double width = finalSize.Width;
        // The column width is recomputed from the final width, which can differ from the width
        // that was measured.
        double column = Math.Max(0, (width - ColumnGap) / 2);
        double y = 0;
        foreach ((UIElement first, UIElement second) in Rows(_two))
        {
            // Both cards in a row get the taller card's height, so their bottoms line up.
            double rowHeight = Math.Max(first.DesiredSize.Height, second?.DesiredSize.Height ?? 0);
            first.Arrange(new Rect(0, y, SlotWidth(first, width, column), rowHeight));
            second?.Arrange(new Rect(column + ColumnGap, y, column, rowHeight));
            y += rowHeight + RowGap;
        }
        return finalSize;
    }
}
