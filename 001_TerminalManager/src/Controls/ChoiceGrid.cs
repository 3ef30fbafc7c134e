using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace TerminalManager.Controls;

/// <summary>
/// A wrapping grid of <see cref="MarkChoice"/> cells (icons, colour swatches or labels) of which
/// one is selected. <see cref="Chosen"/> tells which cell became selected. While
/// <see cref="Resting"/> the grid is drawn dimmed, as an answer not in use.
/// </summary>
public class ChoiceGrid : ListBox
{
    private const double Cell = 30;

    public ChoiceGrid()
    {
        SelectionMode = SelectionMode.Single;
        BorderThickness = new Thickness(0);
        Background = System.Windows.Media.Brushes.Transparent;
        ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        ScrollViewer.SetHorizontalScrollBarVisibility(this, ScrollBarVisibility.Disabled);
        SelectionChanged += (_, e) =>
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is MarkChoice choice)
                Chosen?.Invoke(this, choice);
        };
    }

    /// <summary>Raised with the cell that became selected.</summary>
    public event EventHandler<MarkChoice>? Chosen;

    /// <summary>True draws the grid dimmed.</summary>
    public bool Resting
    {
        get => Opacity < 1;
        set => Opacity = value ? 0.55 : 1;
    }

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is not ListBoxItem container || item is not MarkChoice choice)
            return;
        container.Padding = new Thickness(3);
        container.Margin = new Thickness(1);
        container.ToolTip = choice.Label;
        AutomationProperties.SetName(container, choice.Label);
        container.Content = Face(choice);
    }

    private static FrameworkElement Face(MarkChoice choice)
    {
        if (choice.Glyph is { } glyph)
        {
            var icon = new Icon { Glyph = glyph, Size = 20, ColorKey = choice.TintKey, Margin = new Thickness(2) };
            choice.PropertyChanged += (_, _) => icon.ColorKey = choice.TintKey;
            return icon;
        }
        if (choice.SwatchKey is { } swatch)
        {
            var dot = new Ellipse { Width = 20, Height = 20, Margin = new Thickness(2) };
            dot.SetResourceReference(Shape.FillProperty, swatch);
            return dot;
        }
        // A cell with neither stands for "none": its label, as wide as it needs.
        var text = new TextBlock { Text = choice.Label, MinHeight = Cell - 6, Padding = new Thickness(6, 4, 6, 0) };
        return text;
    }
}
