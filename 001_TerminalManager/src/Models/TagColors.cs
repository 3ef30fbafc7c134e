using System;
using System.Collections.Generic;

namespace TerminalManager.Models;

/// <summary>
/// Colours attached to tag words, keyed by the trimmed, lower-cased word, from a closed palette.
/// </summary>
public static class TagColors
{
    /// <summary>The palette, in the order the picker offers it.</summary>
    public static readonly string[] Palette = ["red", "amber", "green", "blue", "violet"];

    public const int MaxKeyLength = 128;
    public const int MaxEntries = 500;

    /// <summary>Case is not a meaning difference for a tag.</summary>
    public static string Key(string? tag) => (tag ?? "").Trim().ToLowerInvariant();

    /// <summary>The tag words of a Tags string: comma-separated, each word trimmed.</summary>
    public static IEnumerable<string> Split(string? tags) =>
        (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The colour of the first tag that the map colours. A map entry off the palette is ignored.
    /// </summary>
    public static string? ColorOf(string? tags, IReadOnlyDictionary<string, string>? colors)
    {
        if (colors is not { Count: > 0 })
        {
            return null;
        }

        foreach (var word in Split(tags))
        {
            // Palette lookup is case-sensitive, so a stored "Red" is ignored.
            if (colors.TryGetValue(Key(word), out var color) && Array.IndexOf(Palette, color) >= 0)
            {
                return color;
            }
        }

        return null;
    }

    /// <summary>
    /// The map with one tag set, or with a null/unknown colour, unset. A new entry past the cap
    /// is dropped; a changed colour for a tag already held is not.
    /// </summary>
    public static Dictionary<string, string> With(IReadOnlyDictionary<string, string>? colors, string? tag, string? color)
    {
        // The input map is copied and never changed; keys are compared ordinally because they are
        // already normalized.
        var next = new Dictionary<string, string>(colors ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        var key = Key(tag);

        // An empty or over-long tag returns the copy unchanged, so it can neither set nor remove
        // an entry.
        if (key.Length == 0 || key.Length > MaxKeyLength)
        {
            return next;
        }

        if (color is not null && Array.IndexOf(Palette, color) >= 0)
        {
            // With 500 entries held, a new tag is silently dropped while recolouring an existing
            // tag still works.
            if (next.ContainsKey(key) || next.Count < MaxEntries)
            {
                next[key] = color;
            }
        }
        else
        {
            next.Remove(key);
        }

        return next;
    }

    /// <summary>The brush a palette colour paints, from the theme's resources.</summary>
    public static System.Windows.Media.Brush Brush(string color)
        => (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource(BrushKey(color));

    /// <summary>The command parameter of a tag-colour menu item: the tag and the colour it gets (null clears it).</summary>
    public static (string Tag, string? Color) Param(string tag, string? color) => (tag, color);

    /// <summary>The resource key of the brush a palette colour paints. Throws on a colour off
    /// the palette.</summary>
    public static string BrushKey(string? color)
        => color switch
        {
            "red" => "Brush.LabelRed",
            "amber" => "Brush.LabelAmber",
            "green" => "Brush.LabelGreen",
            "blue" => "Brush.LabelBlue",
            "violet" => "Brush.LabelViolet",
            _ => throw new ArgumentOutOfRangeException(nameof(color), color, "not on the palette"),
        };
}
