using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;

namespace TerminalManager.Controls;

/// <summary>
/// What a paste or send is about to cost. Ordinary text gets no dialog at all.
/// </summary>
public static class PasteSafety
{
    public enum Ask { None, MultipleLines, ControlCharacters }

    /// <summary>The shell's own paste guard, in xterm mode 2004.</summary>
    public const string BracketStart = "\x1b[200~";
    public const string BracketEnd = "\x1b[201~";

    /// <summary>
    /// Drops every bracketed-paste-mode marker. An embedded end marker is an
    /// escape out of the paste: whatever follows runs as typed.
    /// </summary>
    public static string StripBrackets(string text)
    {
        // One pass is not enough: removing a marker can join the text around it into a new one.
        // For example, "\x1b[20" + BracketEnd + "1~" becomes BracketEnd after a single Replace, so
        // the loop runs until none are left.
        while (text.Contains(BracketStart, StringComparison.Ordinal)
               || text.Contains(BracketEnd, StringComparison.Ordinal))
            text = text.Replace(BracketStart, "", StringComparison.Ordinal)
                       .Replace(BracketEnd, "", StringComparison.Ordinal);
        return text;
    }

    /// <summary>
    /// Decides what to ask, and what will actually be pasted.
    ///
    /// The text that comes back is what must reach the shell: a question that
    /// does not see the paste's bracketed-paste end marker, or that passes the
    /// raw clipboard along, can be talked into running more than it shows.
    /// </summary>
    public static (string Text, Ask Ask) Prepare(string text)
    {
        // Brackets are stripped before anything is inspected, so the check and the pasted text are
        // the same string.
        text = StripBrackets(text ?? "");
        // A trailing newline is the "and run it" of a copied command.
        string body = text.TrimEnd('\r', '\n');
        // Any line break left after trimming means more than one command; the full text, with its
        // trailing newline, is returned for the user to confirm.
        if (body.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            return (text, Ask.MultipleLines);
        // A single line loses its trailing newline, so it is typed but not run.
        return (body, HasControl(body) ? Ask.ControlCharacters : Ask.None);
    }

    /// <summary>
    /// A snippet is text the user wrote, but it still goes through the same
    /// sanitising as pasted text: it may carry invisible characters it did not
    /// mean to, and it is about to be typed exactly like a paste.
    /// </summary>
    public static (string Text, Ask Ask) PrepareSnippet(string command)
    {
        command ??= "";
        // Markers are not expected in a snippet, so finding one asks the user even after they are
        // stripped.
        bool hadBrackets = command.Contains(BracketStart, StringComparison.Ordinal)
                           || command.Contains(BracketEnd, StringComparison.Ordinal);
        string body = StripBrackets(command).TrimEnd('\r', '\n');
        // Unlike Prepare, a snippet's trailing newline is always dropped, even with several lines.
        if (body.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            return (body, Ask.MultipleLines);
        return (body, hadBrackets || HasControl(body) ? Ask.ControlCharacters : Ask.None);
    }

    public static bool HasControl(string text)
    {
        foreach (char c in text)
            if (IsControl(c)) return true;
        return false;
    }

    private static bool IsControl(char c)
    {
        // C0 controls such as ESC count, but tab and line breaks do not; line breaks are handled
        // separately as multiple lines.
        if (c < ' ' && c != '\t' && c != '\r' && c != '\n') return true;
        if (c == '\x7f' || (c >= 0x80 && c <= 0x9f)) return true;
        // Bidi embeddings and overrides, bidi isolates, zero-width space and BOM change how text
        // looks or add nothing visible.
        return c is >= '\u202a' and <= '\u202e' or >= '\u2066' and <= '\u2069' or '\u200b' or '\ufeff';
    }

    /// <summary>
    /// What will actually be typed, with nothing that would not paste
    /// invisible: control drawn as its name, bidi overrides spelled out.
    /// </summary>
    public static string Visible(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r')
            {
                // CR, LF and CRLF all show as a single line break.
                sb.Append('\n');
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                continue;
            }
            if (c == '\n' || c == '\t') { sb.Append(c); continue; }
            // C0 controls map to their Control Pictures symbols, so ESC (0x1B) shows as U+241B.
            if (c < 0x20) { sb.Append((char)(0x2400 + c)); continue; }
            if (c == 0x7f) { sb.Append('\u2421'); continue; }

            // A surrogate pair is one character: both halves have to go out.
            // Splitting it would show a lone half instead of the symbol the
            // user is being asked about.
            Rune rune = char.IsSurrogatePair(text, i)
                ? new Rune(c, text[++i])
                : char.IsSurrogate(c) ? Rune.ReplacementChar : new Rune(c);
            // C1 controls, bidi marks and line or paragraph separators show as a code, for example
            // U+202E as "<U+202E>".
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.LineSeparator
                    or UnicodeCategory.ParagraphSeparator
                    or UnicodeCategory.Control
                    or UnicodeCategory.Format)
                sb.Append("<U+").Append(rune.Value.ToString("X4", CultureInfo.InvariantCulture)).Append('>');
            else
                sb.Append(rune.ToString());
        }
        return sb.ToString();
    }
}
