using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace TerminalManager.Views;

/// <summary>
/// The converters of a right's glyph key in the account window: "check" draws a green tick,
/// any other key ("minus") a muted dash.
/// </summary>
public static class TickCross
{
    private const string Allowed = "check";

    private static readonly Geometry Tick = Geometry.Parse("M1,6 L4.5,9.5 L11,2");
    private static readonly Geometry Dash = Geometry.Parse("M2,6 L10,6");

    /// <summary>The glyph key to its outline.</summary>
    public static readonly IValueConverter Path = new GlyphConverter(glyph => glyph == Allowed ? Tick : Dash);

    /// <summary>The glyph key to its colour, from the current theme.</summary>
    public static readonly IValueConverter Brush = new GlyphConverter(glyph =>
        ThemeResource.Brush(glyph == Allowed ? "Brush.Success" : "Brush.TextMuted"));

    private sealed class GlyphConverter(Func<string?, object> convert) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            convert(value as string);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }
}
