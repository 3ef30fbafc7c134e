using System.Windows.Media;

namespace TerminalManager;

/// <summary>
/// The current theme's main colours as brushes, for windows built in code that take a colour
/// once rather than following theme changes.
/// </summary>
public static class ThemePalette
{
    /// <summary>Window background.</summary>
    public static Brush Bg => ThemeResource.Brush("Brush.Bg");

    /// <summary>Field and card borders.</summary>
    public static Brush Border => ThemeResource.Brush("Brush.Border");

    /// <summary>Main text.</summary>
    public static Brush Fg => ThemeResource.Brush("Brush.TextPrimary");

    /// <summary>Third-level text: labels and hints.</summary>
    public static Brush Fg3 => ThemeResource.Brush("Brush.TextHint");
}
