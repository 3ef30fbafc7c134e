using System;
using System.Globalization;
using System.Text;

namespace WelbeNo.Core;

/// <summary>
/// Server/source-supplied text made safe to place in a text element.
///
/// The visible length is capped, runs of combining marks are bounded,
/// invisible formatting characters are dropped, and control and line or
/// paragraph separator characters are shown as spaces.
/// </summary>
public static class MacText
{
    /// <summary>
    /// Visible length cap applied to every server/source display string before
    /// it reaches native text shaping. Continuation marks are retained, but
    /// their per-character repetition is bounded separately.
    /// </summary>
    public const int MaximumShownLength = 256;

    /// <summary>Keeps combining-mark flooding bounded.</summary>
    public const int MaximumMarksPerCharacter = 4;

    /// <summary>
    /// Returns display-safe text, cut with an ellipsis when it exceeds the
    /// maximum length.
    /// </summary>
    public static string ForDisplay(string? text, int maximumLength = MaximumShownLength)
    {
        // Null and empty give an empty string before the length check, so an invalid maximum is
        // not rejected for empty input.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumLength);
        // The +1 leaves room for the ellipsis appended after the limit is reached.
        var builder = new StringBuilder(Math.Min(text.Length, maximumLength) + 1);
        var runMarks = 0;

        foreach (var rune in text.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);

            if (category == UnicodeCategory.Format)
            {
                // Invisible formatting characters are dropped.
                continue;
            }

            // runMarks counts marks since the last base character; only the fifth and later
            // consecutive marks are dropped.
            if (category is UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)
            {
                // Marks beyond the per-character bound are dropped.
                if (++runMarks > MaximumMarksPerCharacter)
                {
                    continue;
                }
            }
            else
            {
                // Any non-mark character, including a control shown as a space, resets the count
                // of consecutive marks.
                runMarks = 0;
            }

            var shown = Rune.IsControl(rune) || category
                is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                ? new Rune(' ')
                : rune;

            // The limit counts UTF-16 units, so a surrogate pair needing 2 units is never split;
            // the ellipsis is added beyond the limit, making the result at most maximumLength + 1
            // units long.
            if (builder.Length + shown.Utf16SequenceLength > maximumLength)
            {
                builder.Append('\u2026');
                break;
            }

            builder.Append(shown.ToString());
        }

        return builder.ToString();
    }

    /// <summary>Raw-bytes convenience: decodes the bytes as UTF-8, then
    /// applies the same display rules.</summary>
    public static string ForDisplay(ReadOnlySpan<byte> utf8, int maximumLength = MaximumShownLength)
        => ForDisplay(Encoding.UTF8.GetString(utf8), maximumLength);
}
