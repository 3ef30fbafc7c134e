namespace TerminalManager.Services.LocalServers;

/// <summary>
/// The name the TFTP and FTP servers give a file while it is still arriving — a dotfile in the same directory as the
/// finished file, carrying the finished file's name, a random part and a <c>.part</c> suffix.
/// </summary>
public static class UploadPart
{
    private const string Suffix = ".part";

    // Sixteen random bytes rather than a timestamp or a counter, so two uploads of one name in the same instant cannot
    // share a staging file's name, and `IsPart` can name a genuine leftover without trusting the extension alone.
    private const int GuidLength = 32;

    /// <summary>
    /// The directory must be non-null, so a bare root path is not a valid target; the name keeps
    /// the target's name so a leftover shows which file it was staging.
    /// </summary>
    public static string PathFor(string target)
        => Path.Combine(Path.GetDirectoryName(target)!, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}{Suffix}");

    public static bool IsPart(string fileName)
    {
        int random = GuidLength + 1 + Suffix.Length;
        // The two extra characters are the leading dot and at least one character of the original
        // name, so ".x." plus the random part is the shortest accepted name.
        if (fileName.Length < 2 + random || fileName[0] != '.' || !fileName.EndsWith(Suffix, StringComparison.Ordinal))
            return false;
        ReadOnlySpan<char> tail = fileName.AsSpan(fileName.Length - random, random);
        if (tail[0] != '.') return false;
        // Guid "N" format writes 32 lowercase hex digits with no separators, so uppercase or any
        // other character means the name was not made by PathFor.
        ReadOnlySpan<char> guid = tail.Slice(1, GuidLength);
        for (int i = 0; i < guid.Length; i++)
            if (!char.IsAsciiHexDigitLower(guid[i])) return false;
        return true;
    }
}
