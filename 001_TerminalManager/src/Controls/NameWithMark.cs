using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Controls;

/// <summary>
/// Child 0 is the name. It fills what is left, and when it does not fit it
/// is given less width instead of running under whatever comes next; a Grid
/// column left to its own star width draws the name straight through a
/// third-party mark that sits on top of it. Child 1, when there is one, is
/// the mark: it goes after the name, Gap away, and is taken first when there
/// is nothing to take.
/// </summary>
public sealed class NameWithMark : Panel
{
    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(NameWithMark),
            new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }

    private UIElement NameChild => InternalChildren.Count > 0 ? InternalChildren[0] : null;
    private UIElement Mark =>
        InternalChildren.Count > 1 && InternalChildren[1].Visibility != Visibility.Collapsed
            ? InternalChildren[1] : null;

    protected override Size MeasureOverride(Size available)
    {
        double pen = 0;
        double height = 0;
        if (Mark is { } mark)
        {
            // The mark is measured unconstrained in width so it always keeps its full size; the
            // name gets only what is left.
            mark.Measure(new Size(double.PositiveInfinity, available.Height));
            pen = mark.DesiredSize.Width + Gap;
            height = mark.DesiredSize.Height;
        }

        double nameDesired = 0;
        if (NameChild is { } name)
        {
            // With 300 available, a 40-wide mark and Gap 6, the name is offered 254; an unbounded
            // width stays unbounded.
            name.Measure(new Size(double.IsInfinity(available.Width)
                    ? double.PositiveInfinity
                    : Math.Max(0, available.Width - pen), available.Height));
            nameDesired = name.DesiredSize.Width;
            height = Math.Max(height, name.DesiredSize.Height);
        }

        return new Size(nameDesired + pen, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Uses the mark's desired width from measure, so the mark is never squeezed; only the name
        // gives way.
        double pen = Mark is { } mark ? mark.DesiredSize.Width + Gap : 0;
        double nameWidth = 0;
        if (NameChild is { } name)
        {
            // The name never grows past its desired width, so the mark sits right after short
            // names instead of at the far edge.
            nameWidth = Math.Min(name.DesiredSize.Width, Math.Max(0, final.Width - pen));
            name.Arrange(new Rect(0, 0, nameWidth, final.Height));
        }
        // Placed Gap after the name's arranged width, so a truncated name pulls the mark along
        // with it.
        Mark?.Arrange(new Rect(nameWidth + Gap, 0, Mark.DesiredSize.Width, final.Height));
        return final;
    }
}
