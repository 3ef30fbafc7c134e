/*
 * Lays out a dialog footer whose last child is the answer block and whose earlier children are
 * message items placed left to right. MeasureOverride measures every child without a limit and
 * records each message item's natural width. It then checks whether the items at their least
 * widths, plus the gap and the answers, fit on one row; if not, it stacks the answers below.
 * MeasureLeft shares any room above the least widths among the wrapping items. The measure pass
 * stores _twoRows and _leftHeight, which ArrangeOverride reads afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Controls;

/// <summary>
/// The dialog footer: the message items on the left, the answer buttons (the
/// last child) pushed to the right edge of the footer. A plain Grid gave the
/// left column whatever the star weights left after the buttons' minimum
/// width, so the row wrapped to a second line and the message column kept
/// its width anyway. Here a wrapping message shrinks first, down to
/// MinTextColumn, and only then do the buttons move below it.
/// </summary>
public sealed class DialogFooterPanel : Panel
{
    /// <summary>
    /// A wrapping item's least width is capped here, while a narrower item keeps its own natural
    /// width.
    /// </summary>
    public const double MinTextColumn = 160;
    public const double ColumnGap = 12;
    public const double RowGap = 8;

    /// <summary>Each left item's width when measured without a limit.</summary>
    private double[] _natural = Array.Empty<double>();
    private bool _twoRows;
    private double _leftWidth;
    private double _leftHeight;

    /// <summary>
    /// Null only when there are no children; every other child counts as a message item.
    /// </summary>
    private UIElement Answers =>
        InternalChildren.Count > 0 ? InternalChildren[^1] : null;

    /// <summary>
    /// Matches a TextBlock used directly or as a ContentControl's content whose wrapping is not
    /// NoWrap. Only these items may be squeezed; all others keep their natural width.
    /// </summary>
    private static bool Wraps(UIElement e)
    {
        var text = (e as ContentControl)?.Content as TextBlock ?? e as TextBlock;
        return text is not null && text.TextWrapping != TextWrapping.NoWrap;
    }

    /// <summary>
    /// Natural width 300 gives 160 and natural width 100 gives 100. This reads _natural, so
    /// MeasureOverride must fill it first.
    /// </summary>
    private double Least(int i) =>
        Wraps(InternalChildren[i]) ? Math.Min(MinTextColumn, _natural[i]) : _natural[i];

    /// <summary>
    /// Headroom is how far the items can shrink in total. If the room above the least widths is
    /// smaller than that, each wrapping item is re-measured at its least width plus a share in
    /// proportion to its own headroom. Two items with natural widths 300 and 200 have headroom 140
    /// and 40; at width 400 the room is 80, so they get 160 + 62.2 and 160 + 17.8. If everything
    /// fits, the unlimited measure stands.
    /// </summary>
    private Size MeasureLeft(double width)
    {
        int n = InternalChildren.Count - 1;
        double least = 0, headroom = 0;
        for (int i = 0; i < n; i++)
        {
            least += Least(i);
            headroom += _natural[i] - Least(i);
        }

        double share = width - least;
        if (!double.IsInfinity(width) && share < headroom)
        {
            for (int i = 0; i < n; i++)
            {
                UIElement item = InternalChildren[i];
                if (!Wraps(item) || _natural[i] <= Least(i))
                {
                    continue;
                }
                double extra = share > 0 ? share * (_natural[i] - Least(i)) / headroom : 0;
                if (UseLayoutRounding)
                {
                    extra = Math.Floor(extra);
                }
                item.Measure(new Size(Least(i) + extra, double.PositiveInfinity));
            }
        }

        // The items sit side by side, so their widths add up and the tallest one sets the height.
        double w = 0, h = 0;
        for (int i = 0; i < n; i++)
        {
            w += InternalChildren[i].DesiredSize.Width;
            h = Math.Max(h, InternalChildren[i].DesiredSize.Height);
        }
        return new Size(w, h);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        UIElement answers = Answers;
        if (answers is null)
        {
            return new Size();
        }
        // The answers are always measured without a limit, so they never shrink; only the message
        // items give way.
        answers.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Size answersSize = answers.DesiredSize;
        int n = InternalChildren.Count - 1;
        if (_natural.Length != n)
        {
            _natural = new double[n];
        }
        double naturalTotal = 0;
        double leastTotal = 0;
        for (int i = 0; i < n; i++)
        {
            UIElement item = InternalChildren[i];
            // This measure records the natural width, and MeasureLeft may later re-measure the
            // item narrower.
            item.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _natural[i] = item.DesiredSize.Width;
            naturalTotal += _natural[i];
            leastTotal += Least(i);
        }

        _twoRows = false;
        _leftWidth = naturalTotal;
        _leftHeight = 0;
        // When the message items have no width, the footer is just the answers, on one row.
        if (naturalTotal <= 0)
        {
            return new Size(answersSize.Width, answersSize.Height);
        }
        double width = availableSize.Width;
        // Least total 320 with answers 200 needs 532, so width 540 keeps one row and gives the
        // message items 328.
        if (double.IsInfinity(width) || leastTotal + ColumnGap + answersSize.Width <= width)
        {
            Size left = MeasureLeft(double.IsInfinity(width) ? double.PositiveInfinity : width - ColumnGap - answersSize.Width);
            _leftWidth = left.Width;
            _leftHeight = left.Height;
            return new Size(left.Width + ColumnGap + answersSize.Width, Math.Max(left.Height, answersSize.Height));
        }

        // In stacked mode the message items may use the full width, and the answers go RowGap
        // below them.
        _twoRows = true;
        Size stacked = MeasureLeft(width);
        _leftWidth = stacked.Width;
        _leftHeight = stacked.Height;
        return new Size(Math.Max(stacked.Width, answersSize.Width), stacked.Height + RowGap + answersSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        UIElement answers = Answers;
        if (answers is null)
        {
            return finalSize;
        }
        Size answersSize = answers.DesiredSize;
        // When stacked, the answers are centered in the space under the message block. On one row,
        // the items and the answers are both centered in the full height.
        double leftTop = _twoRows ? _leftHeight + RowGap : 0;
        double blockHeight = _twoRows ? _leftHeight : finalSize.Height;
        // The answers are aligned to the right edge; the clamp pins them to the left when they are
        // wider than the panel.
        answers.Arrange(new Rect(
            Math.Max(0, finalSize.Width - answersSize.Width),
            leftTop + Math.Max(0, (finalSize.Height - leftTop - answersSize.Height) / 2),
            answersSize.Width,
            answersSize.Height));
        double x = 0;
        for (int i = 0; i < InternalChildren.Count - 1; i++)
        {
            UIElement item = InternalChildren[i];
            Size s = item.DesiredSize;
            // Items sit edge to edge with no gap, each at its desired size.
            item.Arrange(new Rect(x, Math.Max(0, (blockHeight - s.Height) / 2), s.Width, s.Height));
            x += s.Width;
        }
        return finalSize;
    }
}
