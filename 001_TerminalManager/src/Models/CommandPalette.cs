namespace TerminalManager.Models;

/// <summary>
/// The command palette's smarts, as pure functions: recognising <c>user@host</c> in the filter
/// text and ranking clients against it.
/// </summary>
public static class CommandPalette
{
    public static readonly string[] QuickProtocols = new[] { "ssh", "rdp", "telnet", "vnc", "ard", "winrm", "sftp", "ftp" };

    /// <param name="Scheme">Optional: only these protocols, the form <c>scheme://user@host:port</c> names.</param>
    public sealed record Target(string? Scheme, string User, string Host, int? Port)
    {
        public int PortFor(string proto) => Port ?? Client.DefaultPort(proto);
    }

    /// <summary><c>[host]:22</c> and <c>[::1]:22</c> are ordinary paste forms; <c>host:22</c> is
    /// too and the <c>scheme://</c> prefix is how some other clients are launched from shell
    /// history.</summary>
    public static Target? ParseTarget(string raw)
    {
        var t = (raw ?? "").Trim();
        // Null and whitespace-only input give null, so an empty filter never reads as an address.
        if (t.Length == 0) return null; string? scheme = null; var ix = t.IndexOf("://", StringComparison.Ordinal);
        if (ix >= 0) { scheme = t[..ix].ToLowerInvariant(); if (Array.IndexOf(QuickProtocols, scheme) < 0) return null; t = t[(ix + 3)..]; }
        // The '@' is only taken as a separator past the first character, so "@host" keeps the '@'
        // in the host part, and the check further down then rejects it.
        string user = ""; var at = t.IndexOf('@'); if (at > 0) { user = t[..at]; t = t[(at + 1)..]; }
        // A bracketed host needs at least one character inside: "[]" and a missing ']' both give
        // null.
        string host; int? port = null; if (t.StartsWith('[')) { ix = t.IndexOf(']'); if (ix < 2) return null;
            host = t[1..ix]; var rest = t[(ix + 1)..]; port = null;
            // Anything after ']' must be ":port", so "[::1]x" is rejected rather than read as a
            // host.
            if (rest.Length > 0) { if (!rest.StartsWith(':') || ParsePort(rest[1..]) is not int p) return null; port = p; } }
        else if (t.Count(ch => ch == ':') > 1) host = t; // bare IPv6
        else { ix = t.IndexOf(':'); if (ix < 0) host = t; else { if (ParsePort(t[(ix + 1)..]) is not int p) return null; host = t[..ix]; port = p; } }
        // A host holding whitespace, '/', '@' or '\' is a phrase or a path, not an address.
        if (host.Length == 0 || host.Any(ch => char.IsWhiteSpace(ch) || ch is '/' or '@' or '\\')) return null;
        return new Target(scheme, user, host, port);
    }

    /// <summary>
    /// At most five ASCII digits keeps int.Parse from overflowing; 0 and anything above 65535 give
    /// null.
    /// </summary>
    private static int? ParsePort(string s) => s.Length is > 0 and <= 5 && s.All(char.IsAsciiDigit) && int.Parse(s) is var p && p is > 0 and <= 65535 ? p : null;

    /// <summary>Only clear signals - a bare word can be a name, so needing one more marker is
    /// what keeps "offload 2" from turning into a quick-connect against host offload.</summary>
    public static bool LooksLikeAddress(string query)
    {
        var q = (query ?? "").Trim();
        if (ParseTarget(q) is null) return false;
        // A bare word still parses as a host, so it counts only with '@', ':' or '.', or when it
        // is exactly "localhost".
        return q.Contains('@') || q.Contains(':') || q.Contains('.') || q.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>-1 means a token matched nothing: AND semantics, so a palette you typed three
    /// words into shows few rows instead of everything that mentioned any one of them.</summary>
    public static int Score(string query, string name, string host = "", string folder = "", string tags = "")
    {
        var tokens = (query ?? "").ToLowerInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return 0;
        var n = (name ?? "").ToLowerInvariant(); var h = (host ?? "").ToLowerInvariant();
        var f = (folder ?? "").ToLowerInvariant();
        // Tags are a comma list, matched one by one, so a token cannot match across two tags.
        var tg = (tags ?? "").ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int total = 0;
        foreach (var tok in tokens)
        {
            // Each token takes only its best tier: name prefix 100, word start 70, name substring
            // 50, host prefix 40, host substring 30, tag prefix 25, tag substring 20, folder 10.
            // For example, "web prod" against the name "web-01" and the tag "production" scores
            // 100 + 25 = 125.
            int s =
                n.StartsWith(tok, StringComparison.Ordinal) ? 100 :
                WordStart(n, tok) ? 70 :
                n.Contains(tok, StringComparison.Ordinal) ? 50 :
                h.StartsWith(tok, StringComparison.Ordinal) ? 40 :
                h.Contains(tok, StringComparison.Ordinal) ? 30 :
                tg.Any(t => t.StartsWith(tok, StringComparison.Ordinal)) ? 25 :
                tg.Any(t => t.Contains(tok, StringComparison.Ordinal)) ? 20 :
                f.Contains(tok, StringComparison.Ordinal) ? 10 : 0;
            // One token that matches nothing rejects the whole row, whatever the other tokens
            // scored.
            if (s == 0) return -1;
            total += s;
        }
        return total;
    }

    private const string WordBreaks = " -_./\\:@";
    private static bool WordStart(string text, string word)
    {
        // The loop starts at a match past position 0, since a match at 0 already scored as a
        // prefix. Each later search starts one character on, so overlapping matches are still
        // found.
        for (int i = text.IndexOf(word, StringComparison.Ordinal); i > 0; i = text.IndexOf(word, i + 1, StringComparison.Ordinal))
            if (WordBreaks.Contains(text[i - 1])) return true;
        return false;
    }

    /// <summary>Typing a name you saved should always pick that one, even when a quick row
    /// matches equally - so the palette reorders instead of making you prove it.</summary>
    public static bool SavedFirst(string query, IEnumerable<string> names)
    {
        var q = (query ?? "").Trim();
        return q.Length > 0 && names.Any(n => string.Equals((n ?? "").Trim(), q, StringComparison.OrdinalIgnoreCase));
    }

    public static List<Client> Rank(IEnumerable<Client> clients, string query, int max) =>
        clients.Select(c => (c, s: Score(query, c.Name, c.Host, c.Group, c.Tags)))
               .Where(x => x.s >= 0)
               .OrderByDescending(x => x.s).ThenByDescending(x => x.c.LastConnectedAt is { } at ? LastUsedText.AsUtc(at) : DateTime.MinValue)
               .ThenBy(x => x.c.Name, StringComparer.OrdinalIgnoreCase)
               .Take(max).Select(x => x.c).ToList();
}
