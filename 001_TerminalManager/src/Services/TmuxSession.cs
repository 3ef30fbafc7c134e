using System.Text;

namespace TerminalManager.Services;

/// <summary>The line that starts or reattaches tmux on the server, and the rules for its session name.</summary>
public static class TmuxSession
{
    /// <summary>
    /// The shell line typed after login (ends with "\r"). It attaches to the named session or
    /// creates it; with no name, it attaches to the last session or starts one. Around tmux it
    /// prints marks tagged with <paramref name="nonce"/>, written as printf escapes so the
    /// shell's echo of the line never carries a mark itself. The line starts with the no-op
    /// "true __FENNENEX_TMUX__;", by which ShellIntegrationEchoFilter knows its echo.
    /// </summary>
    public static string InjectionLine(string? session, string nonce)
    {
        string? name = SanitizeName(session);
        string tmux = name is null
            ? "{ tmux attach 2>/dev/null || tmux new-session; }"
            : $"tmux new-session -A -s '{name}'";
        return "true __FENNENEX_TMUX__; if command -v tmux >/dev/null 2>&1; then "
            + Mark("start", nonce) + "; " + tmux + "; " + Mark("end", nonce)
            + "; else " + Mark("missing", nonce) + "; fi\r";
    }

    /// <summary>
    /// The session name tmux accepts: letters, digits, '-' and '_' (tmux itself rejects ':' and
    /// '.'), at most 64 characters; null when nothing is left.
    /// </summary>
    public static string? SanitizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var sb = new StringBuilder();
        foreach (char ch in name.Trim())
        {
            if (char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_') sb.Append(ch);
            else if (ch == ' ' && sb.Length > 0 && sb[^1] != '-') sb.Append('-');
            if (sb.Length == 64) break;
        }
        var result = sb.ToString().Trim('-');
        return result.Length == 0 ? null : result;
    }

    // OSC 7770;tmux=<state>;<nonce> BEL.
    private static string Mark(string state, string nonce)
        => $"printf '\\033]7770;tmux={state};{nonce}\\007'";
}
