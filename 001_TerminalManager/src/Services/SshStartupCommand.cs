using System.Buffers;
using System.Security.Cryptography;
using System.Text;

namespace TerminalManager.Services;

/// <summary>
/// The startup command a saved SSH connection can type once it has a prompt: the text, hashed for the operator's once-per-value acknowledgment,
/// and the one boundary by which a stored command becomes bytes on a wire.
/// </summary>
public static class SshStartupCommand
{
    /// <summary>The most characters a startup command may be.</summary>
    public const int MaxLength = 1024;

    /// <summary>
    /// <paramref name="stored"/> as it may be typed, with surrounding spaces trimmed, or <c>null</c> when it is not one command — empty, only spaces, longer than
    /// <see cref="MaxLength"/>, holding an unpaired surrogate, or holding a code point <see cref="IsRefusedCodePoint"/> refuses (a newline, a control, format or
    /// separator character other than the space, an invisible filler).
    /// </summary>
    public static string? Clean(string? stored)
    {
        if (stored is null) return null;
        // Every code point is checked before trimming: an unpaired surrogate or a refused code point refuses the whole value, so only plain spaces count as padding.
        for (int index = 0; index < stored.Length;)
        {
            // A surrogate pair decodes as one rune of width 2; a lone high or low surrogate
            // returns InvalidData rather than Done, so the value is refused instead of being split
            // into two halves.
            if (Rune.DecodeFromUtf16(stored.AsSpan(index), out Rune rune, out int width) != OperationStatus.Done
                || IsRefusedCodePoint(rune)) return null;
            index += width;
        }
        // Only U+0020 is trimmed, and only after the scan: a leading tab or no-break space has
        // already refused the value, so "  ls  " cleans to "ls" but "\tls" gives null.
        int start = 0, end = stored.Length;
        while (start < end && stored[start] == ' ') start++;
        while (end > start && stored[end - 1] == ' ') end--;
        int length = end - start;
        // The limit applies to the trimmed length, so 1024 characters of command with any amount
        // of space padding still passes; a surrogate pair counts as two.
        if (length < 1 || length > MaxLength) return null;
        return stored.Substring(start, length);
    }

    /// <summary>Whether <paramref name="rune"/> is a code point a startup command is refused for existing at all. Surrogates never reach here — they are not scalar values. A format
    /// character is refused rather than trimmed: left in the text and unseen, it is what deception is made of (a right-to-left mark turns a command, drawn the way the operator
    /// types it, into a different command). Separators other than the space, controls, variation selectors and the blank fillers are refused the same way.</summary>
    private static bool IsRefusedCodePoint(Rune rune) => rune.Value != ' ' &&
        (System.Text.Rune.GetUnicodeCategory(rune) is System.Globalization.UnicodeCategory.SpaceSeparator or System.Globalization.UnicodeCategory.LineSeparator
         or System.Globalization.UnicodeCategory.ParagraphSeparator or System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Format
         || rune.Value is (>= 0xFE00 and <= 0xFE0F) or (>= 0xE0100 and <= 0xE01EF)
            or 0x034F or 0x115F or 0x1160 or 0x2800 or 0x3164 or 0xFFA0);

    /// <summary>Whether <paramref name="stored"/> is a command to show the operator but never to type — not blank, yet refused by <see cref="Clean"/>. A blank value is not a
    /// refusal — it is no command at all.</summary>
    public static bool IsRefused(string? stored) => Clean(stored) is null && !IsBlank(stored);

    /// <summary>The keystrokes that type the connection's startup command at its prompt — its command with one carriage return on the end — or <c>null</c> when the command may not
    /// be typed: the connection attaches to a session BurSuite manages, or to a command-control channel, or its host key is pinned; or the command is
    /// not one <see cref="Clean"/> will pass.</summary>
    public static string? LineToType(SshConnectOptions opt)
    {
        ArgumentNullException.ThrowIfNull(opt);
        // The tunnel, command-control and pinned-host-key cases return null before the command is
        // looked at, so even a valid command is never typed on them.
        if (!MayType(opt)) return null;
        string? command = Clean(opt.StartupCommand);
        // Exactly one carriage return is appended; Clean has already refused any CR or LF inside
        // the command, so the result can only ever submit a single line.
        return command is null ? null : command + "\r";
    }

    /// <summary>Whether this connection's command is one that would be considered for typing — the same tunnel and host-key conditions as <see cref="LineToType"/>'s — but is
    /// refused by <see cref="IsRefused"/>.</summary>
    public static bool IsRefusedFor(SshConnectOptions opt)
    {
        ArgumentNullException.ThrowIfNull(opt);
        return MayType(opt) && IsRefused(opt.StartupCommand);
    }

    /// <summary>
    /// LineToType and IsRefusedFor share this test, so a refusal is only reported for a connection
    /// that would otherwise have typed its command.
    /// </summary>
    private static bool MayType(SshConnectOptions opt)
        => !opt.Tmux && !opt.CommandControl && opt.PinnedHostKeySha256 is null;

    /// <summary>The lowercase-hex <c>SHA256</c> of the command's UTF-8 encoding — what the acknowledgment stores instead of the command body.</summary>
    public static string Hash(string command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Clients hash the cleaned command, not the stored value, so "ls" and "  ls " share one
        // hash and one acknowledgment.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(command)));
    }

    private static bool IsBlank(string? stored)
    {
        if (stored is null) return true;
        // Only U+0020 counts as blank here, matching Clean's trimming; a string of tabs is
        // therefore a refusal, not an absent command.
        foreach (char c in stored) if (c != ' ') return false;
        return true;
    }
}
