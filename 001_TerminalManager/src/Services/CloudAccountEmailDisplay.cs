using System;
using System.Globalization;
using System.Text;

namespace TerminalManager.Services;

/// <summary>Makes an account email safe to put through WPF text layout: checks that an address is finite and
/// displayable, and builds a bounded display string without invisible characters.</summary>
public static class CloudAccountEmailDisplay
{
    /// <summary>RFC 5321's address bound; guards wire and retained-session data against unbounded input.</summary>
    public const int MaxAddressLength = 254;

    /// <summary>Enough visible address text for a compact toolbar and sign-in row.</summary>
    public const int MaxDisplayLength = 128;
    public const char Ellipsis = '…';

    /// <summary>Whether an account email is non-blank, within bounds, free of forbidden characters and has one
    /// '@' that is neither first nor last.</summary>
    public static bool IsDisplayableAddress(string? email)
    {
        // Null, empty and blank addresses are all rejected before the length check.
        if (string.IsNullOrWhiteSpace(email)) return false;
        if (email.Length > MaxAddressLength) return false;
        foreach (var ch in email)
            if (IsForbidden(ch)) return false;
        // The leading atom is nonempty and an '@' is not the last character.
        return email.IndexOf('@') > 0 && email.LastIndexOf('@') < email.Length - 1;
    }

    /// <summary>A visible, finite, bounded rendering string. This must not be used as an account identity join key and
    /// must not be written back over the stored email. Control, whitespace and invisible formatting characters are
    /// removed, and text past <see cref="MaxDisplayLength"/> is replaced by an ellipsis.</summary>
    public static string ForDisplay(string? email)
    {
        if (string.IsNullOrEmpty(email)) return "";
        // Capacity is the visible bound plus one slot for the ellipsis.
        var builder = new StringBuilder(Math.Min(email.Length, MaxDisplayLength) + 1);
        foreach (var ch in email)
        {
            if (IsForbidden(ch)) continue;
            // The ellipsis is added only when a further kept character exists; text of exactly 128
            // visible characters gets none.
            if (builder.Length >= MaxDisplayLength)
            {
                builder.Append(Ellipsis);
                break;
            }
            builder.Append(ch);
        }
        return builder.ToString();
    }

    private static bool IsForbidden(char c)
    {
        if (char.IsControl(c) || char.IsWhiteSpace(c)) return true;
        var category = CharUnicodeInfo.GetUnicodeCategory(c);
        // Surrogates are forbidden one char at a time, so characters outside the Basic
        // Multilingual Plane are removed entirely.
        return category is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
            or UnicodeCategory.Format or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse;
    }
}
