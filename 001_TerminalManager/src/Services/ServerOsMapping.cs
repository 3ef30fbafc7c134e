using TerminalManager.Services;

namespace TerminalManager.Services;

/// <summary>
/// Turns identification output into one of the OS names the client has glyphs for, or nothing.
///
/// An unknown answer stays unknown rather than slotting into a glyph: a wrong glyph would be
/// worse than none.
///
/// The input comes off a server, so the passes are bounded and byte based, and a field is only
/// matched against known names, never echoed.
/// </summary>
public static class ServerOsMapping
{
    /// <summary>What a session runs to learn the answer: the release file, whose ID and ID_LIKE say
    /// which systems a server claims, with uname -s as the fallback. Its output is the input to
    /// <see cref="Map"/>.</summary>
    public const string Command = "cat /etc/os-release 2>/dev/null || uname -s";

    /// <summary>At most this much of the output is read, cut back to the last whole line.</summary>
    public const int MaxBytes = 4096;

    /// <summary>Longest ID, ID_LIKE member or kernel name accepted.</summary>
    private const int MaxWordBytes = 64;
    private const int MaxIdLikeBytes = 256;

    /// <summary>
    /// The release file's ID values, and the glyph name each maps to.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> IdToOs =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ubuntu"]              = "ubuntu",
            ["debian"]              = "debian",

            ["rhel"]                = "rhel",
            ["centos"]              = "centos",
            ["almalinux"]           = "alma",
            ["rocky"]               = "rocky",
            ["fedora"]              = "fedora",

            // SUSE's whole family.
            ["opensuse"]            = "suse",
            ["opensuse-leap"]       = "suse",
            ["opensuse-tumbleweed"] = "suse",
            ["opensuse-microos"]    = "suse",
            ["sles"]                = "suse",
            ["sled"]                = "suse",
            ["sles_sap"]            = "suse",
            ["suse"]                = "suse",

            ["arch"]                = "arch",
            ["alpine"]              = "alpine",
            ["freebsd"]             = "freebsd",
            ["openbsd"]             = "openbsd",

            // Distributions without a glyph of their own get the generic Linux one.
            ["gentoo"]              = "linux",
            ["nixos"]               = "linux",
            ["void"]                = "linux",
            ["slackware"]           = "linux",
            ["amzn"]                = "linux",
        };

    /// <summary>uname -s output, lowercased, and the glyph name each maps to.</summary>
    public static readonly IReadOnlyDictionary<string, string> UnameToOs =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["linux"]   = "linux",
            ["darwin"]  = "macos",
            ["freebsd"] = "freebsd",
            ["openbsd"] = "openbsd",
        };

    public static string? Map(string? text) =>
        text is null ? null : Map(System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary>Any buffer, and never an exception.</summary>
    public static string? Map(ReadOnlySpan<byte> output)
    {
        // Output within 4096 bytes is used whole, and its last line may lack a newline. Longer
        // output is cut.
        if (output.Length > MaxBytes)
        {
            output = output[..MaxBytes];
            // Never keep a half line: cut back to the last newline.
            int last = output.LastIndexOf((byte)'\n');
            // With no newline in the first 4096 bytes nothing is kept, so one overlong line yields
            // null.
            output = last < 0 ? ReadOnlySpan<byte>.Empty : output[..(last + 1)];
        }

        // Line by line; the last line need not end with a newline. A value may be bare, or in
        // one pair of double or single quotes.
        byte[]? id = null;
        byte[]? idLike = null;
        int start = 0;
        // The condition uses <= so that empty trailing text after the final newline is still
        // visited once. That pass is an empty line and is ignored.
        while (start <= output.Length)
        {
            int end = output.Slice(start).IndexOf((byte)'\n');
            var line = end < 0 ? output.Slice(start) : output.Slice(start, end);
            if (line.Length > 0 && line[^1] == (byte)'\r') line = line[..^1];

            // Leading whitespace before the tag test.
            line = TrimSpaceTab(line);

            // os-release(5): lines beginning with # are ignored.
            if (line.Length > 0 && line[0] != (byte)'#')
            {
                // A later ID or ID_LIKE line replaces an earlier one, so the last occurrence wins.
                if (line.StartsWith("ID="u8)) id = Value(line[3..]);
                else if (line.StartsWith("ID_LIKE="u8)) idLike = Value(line[8..]);
            }

            if (end < 0) break;
            start += end + 1;
        }

        // Once any ID or ID_LIKE line is present, the uname branch is never used, even when
        // nothing here matches.
        if (id is not null || idLike is not null)
        {
            // The ID, and every member of the space-separated ID_LIKE list, must be a clean
            // lowercase word; otherwise nothing is drawn from the file. The ID is tried first,
            // then ID_LIKE in order.
            if (id is not null && !IsLowerWord(id)) return null;

            var candidates = new List<string>();
            if (idLike is not null)
            {
                // An overlong ID_LIKE rejects the whole file rather than reading part of the list.
                if (idLike.Length > MaxIdLikeBytes) return null;
                var rest = idLike.AsSpan();
                while (true)
                {
                    while (rest.Length > 0 && IsSpaceTab(rest[0])) rest = rest[1..];
                    int len = 0;
                    while (len < rest.Length && !IsSpaceTab(rest[len])) len++;
                    if (len == 0) break;
                    var word = rest[..len];
                    // One malformed member rejects the whole file, including an ID that would have
                    // matched.
                    if (!IsLowerWord(word)) return null;
                    candidates.Add(System.Text.Encoding.ASCII.GetString(word));
                    rest = rest[len..];
                }
            }

            if (id is not null && IdToOs.TryGetValue(System.Text.Encoding.ASCII.GetString(id), out var ownName))
                return ownName;
            foreach (var candidate in candidates)
                if (IdToOs.TryGetValue(candidate, out var name)) return name;
            // A release file naming no known system gives no glyph; uname is only the fallback
            // when there is no release file at all.
            return null;
        }

        // Otherwise the output is uname -s: one ASCII word, matched and never echoed.
        var f = Trim(output, static b => b is (byte)'\t' or (byte)'\n' or (byte)'\r' or (byte)' ');
        // The uname word may contain uppercase letters and is lowercased below, unlike the
        // release-file values.
        if (f.Length > MaxWordBytes || f.Length == 0) return null;
        for (int i = 0; i < f.Length; i++)
        {
            byte b = f[i];
            if (!IsLowerWordByte(b) && (b is < (byte)'A' or > (byte)'Z')) return null;
        }
        if (!UnameToOs.TryGetValue(System.Text.Encoding.ASCII.GetString(f).ToLowerInvariant(), out var os))
            return null;
        return os;
    }

    private static byte[] Value(ReadOnlySpan<byte> v)
    {
        v = TrimSpaceTab(v);
        // One pair of matching quotes is removed, and nothing outside it; the value is then
        // lowercased.
        if (v.Length >= 2 && (v[0] == (byte)'"' || v[0] == (byte)'\'') && v[^1] == v[0])
            v = v[1..^1];
        var b = v.ToArray();
        for (int i = 0; i < b.Length; i++)
            if (b[i] is >= (byte)'A' and <= (byte)'Z') b[i] = (byte)(b[i] + 32);
        return b;
    }

    /// <summary>Lowercase ASCII word, short. ID and every ID_LIKE member must be one.</summary>
    private static bool IsLowerWord(ReadOnlySpan<byte> s)
    {
        if (s.Length is 0 or > MaxWordBytes) return false;
        foreach (var b in s)
            if (!IsLowerWordByte(b)) return false;
        return true;
    }

    // a-z, 0-9, '_', '-' and '.': the characters os-release(5) allows in an ID.
    private static bool IsLowerWordByte(byte b) =>
        b is >= (byte)'a' and <= (byte)'z' or >= (byte)'0' and <= (byte)'9'
              or (byte)'_' or (byte)'-' or (byte)'.';
    private static bool IsSpaceTab(byte b) => b is (byte)' ' or (byte)'\t';

    private static ReadOnlySpan<byte> TrimSpaceTab(ReadOnlySpan<byte> s) =>
        Trim(s, static b => b is (byte)' ' or (byte)'\t');

    private static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> s, Func<byte, bool> drop)
    {
        int a = 0, e = s.Length;
        while (a < e && drop(s[a])) a++;
        while (e > a && drop(s[e - 1])) e--;
        return s[a..e];
    }

}
