namespace TerminalManager.Models;

/// <summary>
/// What the draw panel is looking at.
/// </summary>
public enum MarkMode
{
    Automatic,
    System,   // Os set, OsManual on, no icon
    Icon,     // an icon from the list, optionally coloured
    /// <summary>
    /// Cleared is stored as the literal "none" so that it stays distinct from a null icon, which
    /// means automatic.
    /// </summary>
    Cleared,  // icon = "none": present-but-no-mark, distinct from automatic
}

/// <summary>One drawable mark: the glyph, its colour within the palette, and whether the drawn
/// symbol is the filled form or the stroked one.</summary>
public sealed record ConnectionMarkSpec(string Glyph, string? ColorKey, bool Filled, string AccessibleName);

/// <summary>
/// These are bit flags combined with '|' and tested with HasFlag, so each value must stay a
/// distinct power of two.
/// </summary>
public enum MarkFields { None = 0, Os = 1, OsManual = 2, Icon = 4, IconColor = 8, All = Os | OsManual | Icon | IconColor }
