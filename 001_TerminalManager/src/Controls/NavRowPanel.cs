using System;
using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Controls;

/// <summary>
/// Explorer's navigation row: a back/up/refresh cluster, the path, and the search box.
/// The buttons and the path take their desired widths and the search box fills the rest.
/// When that leaves the search box less than `MinPathWidth`, the path and the search box
/// wrap below the buttons; when even that is too narrow, the search box gets a line of
/// its own below the path.
/// </summary>
/// <remarks>
/// Child 0 is the button cluster, 1 the path and 2 the search box, in that order.
/// </remarks>
public sealed class NavRowPanel : Panel
{
    public const double MinPathWidth = 100.0;

    private const double LineGap = 4.0;

    private bool _wrapped;
    private bool _pathOwnLine;

    /// <summary>The path and search box dropped below the buttons.</summary>
    public bool IsWrapped => _wrapped;

    /// <summary>The path got a line of its own on top of that.</summary>
    public bool IsPathOnOwnLine => _pathOwnLine;

    private (UIElement Buttons, UIElement Path, UIElement Search)? Parts()
    {
        if (InternalChildren.Count != 3) return null;
        return (InternalChildren[0], InternalChildren[1], InternalChildren[2]);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Any child count other than three leaves the panel with zero size and no children
        // measured.
        if (Parts() is not (var buttons, var path, var search)) return default;

        buttons.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        path.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        search.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

        var bSize = buttons.DesiredSize;
        var pSize = path.DesiredSize;
        var sHeight = search.DesiredSize.Height;
        var width = availableSize.Width;

        _pathOwnLine = false;
        // Wraps when the buttons and path plus a minimum search width don't fit, e.g. 120 + 300 +
        // 100 > 480. Infinite width never wraps.
        _wrapped = !double.IsInfinity(width)
            && bSize.Width + pSize.Width + MinPathWidth > width;

        if (!_wrapped)
        {
            // Infinite width gives search exactly MinPathWidth; otherwise it gets whatever
            // remains, never negative.
            search.Measure(new Size(
                double.IsInfinity(width) ? MinPathWidth : Math.Max(0.0, width - bSize.Width - pSize.Width),
                double.PositiveInfinity));

            var single = double.IsInfinity(width)
                ? bSize.Width + pSize.Width + MinPathWidth
                : width;
            return new Size(single, Math.Max(bSize.Height, Math.Max(pSize.Height, sHeight)));
        }

        var second = pSize.Width + MinPathWidth;
        // Compares the second line against the full width, e.g. path 300 + 100 > 350 puts search
        // on a third line.
        _pathOwnLine = second > width;

        if (_pathOwnLine)
        {
            // Three lines: the controls, then the path, then the search box.
            search.Measure(new Size(width, double.PositiveInfinity));
            return new Size(width, bSize.Height + LineGap + pSize.Height + LineGap + sHeight);
        }
        else
        {
            // The controls keep the first line, path and search share the second.
            search.Measure(new Size(Math.Max(0.0, width - pSize.Width), double.PositiveInfinity));
            var row = Math.Max(pSize.Height, sHeight);
            return new Size(width, bSize.Height + LineGap + row);
        }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Relies on _wrapped and _pathOwnLine from the last measure; arrange sizes are not
        // rechecked against them.
        if (Parts() is not (var buttons, var path, var search)) return finalSize;

        var bSize = buttons.DesiredSize;
        var pSize = path.DesiredSize;

        if (!_wrapped)
        {
            var buttonW = bSize.Width;
            var height = finalSize.Height;
            buttons.Arrange(new Rect(0, 0, buttonW, height));
            path.Arrange(new Rect(buttonW, 0, pSize.Width, height));
            var taken = buttonW + pSize.Width;
            // Search takes the leftover width; it is zero when buttons and path already fill the
            // row.
            search.Arrange(new Rect(taken, 0, Math.Max(0.0, finalSize.Width - taken), height));
            return finalSize;
        }

        // Clipped to the final width, in case arrange gets less room than measure assumed.
        buttons.Arrange(new Rect(0, 0, Math.Min(bSize.Width, finalSize.Width), bSize.Height));
        var line = bSize.Height + LineGap;

        if (_pathOwnLine)
        {
            path.Arrange(new Rect(0, line, Math.Min(pSize.Width, finalSize.Width), pSize.Height));
            var lower = line + pSize.Height + LineGap;
            search.Arrange(new Rect(0, lower, finalSize.Width, Math.Max(0.0, finalSize.Height - lower)));
        }
        else
        {
            // Path and search share the remaining height below the button line.
            var pathH = Math.Max(0.0, finalSize.Height - line);
            path.Arrange(new Rect(0, line, pSize.Width, pathH));
            search.Arrange(new Rect(pSize.Width, line,
                Math.Max(0.0, finalSize.Width - pSize.Width), pathH));
        }
        return finalSize;
    }
}
