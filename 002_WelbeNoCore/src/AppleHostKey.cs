/*
 * Declares an exception that carries only a message, and a classifier that splits a Mac model
 * identifier into its leading letters (the family) and the digit run after them (the generation),
 * reporting Intel when that generation is at or below the family's listed limit.
 */
namespace WelbeNo.Core;

public sealed class AppleHostKeyMismatchException(string message) : Exception(message);

/// <summary>Classifies Mac model identifiers as Intel or Apple silicon.</summary>
public static class AppleMacModel
{
    // Last Intel generation of each model family. Families mapped to
    // int.MaxValue are treated as Intel at every generation.
    private static readonly Dictionary<string, int> LastIntel = new(StringComparer.Ordinal)
    {
        ["iMac"] = 20,
        ["iMacPro"] = int.MaxValue,
        ["MacBookPro"] = 16,
        ["MacBookAir"] = 9,
        ["Macmini"] = 8,
        ["MacPro"] = 7,
        ["MacBook"] = int.MaxValue,
        ["Xserve"] = int.MaxValue,
        ["VMware"] = int.MaxValue,
    };

    public static bool IsIntel(string? identifier)
    {
        if (string.IsNullOrEmpty(identifier))
        {
            return false;
        }
        var letterCount = 0;
        while (letterCount < identifier.Length && !char.IsAsciiDigit(identifier[letterCount]))
        {
            letterCount++;
        }
        // With no leading letters, or no digits at all, there is no family and generation to
        // compare, so the answer is false.
        if (letterCount == 0 || letterCount == identifier.Length)
        {
            return false;
        }
        var family = identifier[..letterCount];
        var generationEnd = letterCount;
        while (generationEnd < identifier.Length && char.IsAsciiDigit(identifier[generationEnd]))
        {
            generationEnd++;
        }
        // A digit run too long for an int fails to parse and yields false.
        if (!int.TryParse(identifier.AsSpan(letterCount, generationEnd - letterCount), out var generation))
        {
            return false;
        }
        // For example, "MacBookPro16,1" gives family MacBookPro and generation 16, and 16 <= 16 is
        // true. An unlisted family is always false.
        return LastIntel.TryGetValue(family, out var last) && generation <= last;
    }
}
