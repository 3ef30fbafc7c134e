using System.Globalization;
using System.Text;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The FACE standard (S8 〔FACE〕〔PLAIN-RDP〕): a display string is checked BEFORE
/// it crosses into a file, a field or stored context. No string is touched:
/// this only reports.
/// </summary>
internal static class PamPlainText
{
    /// <summary>
    /// Dropped: control characters, line and paragraph separators, and format
    /// characters (the BiDi overrides, ALM/LRM/RLM — a vector as direction
    /// embedding, not glyphs).
    /// </summary>
    public static bool IsDropped(Rune rune)
        => Rune.IsControl(rune)
            || Rune.GetUnicodeCategory(rune) is UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Format;

    /// <summary>Enumerates <b>codepoints</b>, not UTF-16 units: a surrogate
    /// pair is one assigned character and is checked as one.</summary>
    public static bool IsPlain(string text)
    {
        // An empty string has no runes and counts as plain; null throws here.
        foreach (var rune in text.EnumerateRunes())
            if (IsDropped(rune)) return false;
        return true;
    }
}
