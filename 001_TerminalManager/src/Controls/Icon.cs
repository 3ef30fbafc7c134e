using System.Windows;
using System.Windows.Media;

namespace TerminalManager.Controls;

/// <summary>
/// A vector glyph drawn from a geometry laid out on a 24 by 24 grid, stroked (or filled) with
/// <see cref="Foreground"/> and scaled to the element's size. <see cref="Glyph"/> names an
/// application resource "Icon.&lt;name&gt;"; <see cref="ColorKey"/> names the brush resource
/// that colours it. The attached <see cref="DataProperty"/> also lets a button template show
/// the geometry set on the button.
/// </summary>
public class Icon : FrameworkElement
{
    /// <summary>The side of the grid the geometries are drawn on.</summary>
    private const double Grid = 24;

    public static readonly DependencyProperty DataProperty = DependencyProperty.RegisterAttached(
        "Data", typeof(Geometry), typeof(Icon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(Icon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SizeProperty = DependencyProperty.Register(
        nameof(Size), typeof(double), typeof(Icon),
        new FrameworkPropertyMetadata(double.NaN, OnSizeChanged));

    public static readonly DependencyProperty FilledProperty = DependencyProperty.Register(
        nameof(Filled), typeof(bool), typeof(Icon),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(Icon),
        new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
        nameof(Glyph), typeof(string), typeof(Icon),
        new FrameworkPropertyMetadata(null, OnGlyphChanged));

    public static readonly DependencyProperty ColorKeyProperty = DependencyProperty.Register(
        nameof(ColorKey), typeof(string), typeof(Icon),
        new FrameworkPropertyMetadata(null, OnColorKeyChanged));

    public Icon()
    {
        SnapsToDevicePixels = true;
        // Until a colour is given the glyph follows the theme's main text colour.
        SetResourceReference(ForegroundProperty, "Brush.TextPrimary");
    }

    public static void SetData(DependencyObject element, Geometry? value) => element.SetValue(DataProperty, value);

    public static Geometry? GetData(DependencyObject element) => (Geometry?)element.GetValue(DataProperty);

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    /// <summary>Width and height at once; NaN leaves both to the layout.</summary>
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>True fills the geometry instead of stroking its outline.</summary>
    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }

    /// <summary>Stroke width on the 24-unit grid.</summary>
    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    /// <summary>Name of the "Icon.&lt;name&gt;" resource to draw.</summary>
    public string? Glyph
    {
        get => (string?)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    /// <summary>Key of the brush resource to draw with; null goes back to the text colour.</summary>
    public string? ColorKey
    {
        get => (string?)GetValue(ColorKeyProperty);
        set => SetValue(ColorKeyProperty, value);
    }

    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (Icon)d;
        var size = (double)e.NewValue;
        icon.Width = size;
        icon.Height = size;
    }

    private static void OnGlyphChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (Icon)d;
        if (e.NewValue is string name && name.Length > 0)
            icon.SetResourceReference(DataProperty, "Icon." + name);
        else
            icon.ClearValue(DataProperty);
    }

    private static void OnColorKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (Icon)d;
        icon.SetResourceReference(ForegroundProperty,
            e.NewValue is string key && key.Length > 0 ? key : "Brush.TextPrimary");
    }

    protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
    {
        // Without a size of its own the glyph asks for 16 units, or what the layout allows.
        double side = double.IsNaN(Size) ? 16 : Size;
        return new System.Windows.Size(
            double.IsInfinity(availableSize.Width) ? side : Math.Min(side, availableSize.Width),
            double.IsInfinity(availableSize.Height) ? side : Math.Min(side, availableSize.Height));
    }

    protected override void OnRender(DrawingContext dc)
    {
        var data = Data;
        var brush = Foreground;
        if (data is null || brush is null || ActualWidth <= 0 || ActualHeight <= 0)
            return;
        // The 24-unit grid is scaled uniformly into the element and centred in it.
        double scale = Math.Min(ActualWidth, ActualHeight) / Grid;
        double dx = (ActualWidth - Grid * scale) / 2, dy = (ActualHeight - Grid * scale) / 2;
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, dx, dy));
        if (Filled)
        {
            dc.DrawGeometry(brush, null, data);
        }
        else
        {
            var pen = new Pen(brush, Thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            dc.DrawGeometry(null, pen, data);
        }
        dc.Pop();
    }
}
