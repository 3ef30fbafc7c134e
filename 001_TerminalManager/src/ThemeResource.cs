using System.Windows;
using System.Windows.Media;

namespace TerminalManager;

/// <summary>
/// Reads the theme's resources from code: brushes and styles by key, the shared corner radius
/// and fonts, and <see cref="Bind{T}"/>, which ties a property to a brush key so it follows a
/// theme switch.
/// </summary>
public static class ThemeResource
{
    private static readonly FontFamily FallbackMono = new("Cascadia Mono, Consolas, Courier New");
    private static readonly FontFamily FallbackUi = new("Segoe UI");

    /// <summary>The corner radius of buttons, fields and cards.</summary>
    public static CornerRadius ControlRadius =>
        Find("ControlRadius") is CornerRadius radius ? radius : new CornerRadius(6);

    /// <summary>The monospaced font of terminals and code.</summary>
    public static FontFamily MonoFont => Find("Font.Mono") as FontFamily ?? FallbackMono;

    /// <summary>The font of the rest of the interface.</summary>
    public static FontFamily UiFont => Find("Font.Ui") as FontFamily ?? FallbackUi;

    /// <summary>The brush under <paramref name="key"/> in the current theme, or transparent.</summary>
    public static Brush Brush(string key) => Find(key) as Brush ?? Brushes.Transparent;

    /// <summary>The style under <paramref name="key"/>, or null when there is none.</summary>
    public static Style? Style(string key) => Find(key) as Style;

    /// <summary>
    /// Points <paramref name="property"/> (and optionally a second one) of
    /// <paramref name="element"/> at a resource key, so the value changes with the theme.
    /// Returns the element, so it can be used inside an initializer.
    /// </summary>
    public static T Bind<T>(this T element, DependencyProperty property, string key,
        DependencyProperty? property2 = null, string? key2 = null) where T : FrameworkElement
    {
        element.SetResourceReference(property, key);
        if (property2 != null && key2 != null)
            element.SetResourceReference(property2, key2);
        return element;
    }

    private static object? Find(string key) => Application.Current?.TryFindResource(key);
}
