using System.Globalization;
using System.Text;

namespace TerminalManager.Services;

/// <summary>
/// Names for a staging file beside a path: the path with a suffix when that name fits and is
/// free, otherwise a shortened name made unique with a GUID.
/// </summary>
internal static class LocalStagingName
{
    /// <summary>The longest name component, in characters and in UTF-8 bytes.</summary>
    private const int MaxComponent = 255;

    /// <summary>Length of the "-" plus 32 hex digits that make a name unique.</summary>
    private const int UniqueLength = 33;

    /// <summary>What <see cref="FileSystemInfo.Attributes"/> reports for a path that does not exist.</summary>
    private const FileAttributes Missing = (FileAttributes)(-1);

    /// <summary>The staging name for <paramref name="path"/> ending in <paramref name="suffix"/>.</summary>
    public static string WithSuffix(string path, string suffix)
    {
        // The suffix plus a 33-character unique part must fit 255, so the suffix may be at most
        // 222 characters.
        if (suffix.Length + UniqueLength > MaxComponent)
            throw new ArgumentException(
                $"A staging suffix of {suffix.Length} characters cannot fit in a {MaxComponent}-character name component.",
                nameof(suffix));

        var trimmed = TrimTrailingSeparators(path);
        var name = Path.GetFileName(trimmed);
        // The plain suffixed name is used only if it fits in characters and UTF-8 bytes and
        // nothing is at that path.
        if (Fits(name + suffix) && !Taken(trimmed + suffix))
            return trimmed + suffix;

        var folder = Path.GetDirectoryName(trimmed);
        var unique = "-" + Guid.NewGuid().ToString("N");
        // E.g. with a 4-character suffix the name keeps at most 255 − 33 − 4 = 218 characters and
        // bytes.
        var budget = Math.Max(0, MaxComponent - unique.Length - suffix.Length);
        var staged = Truncate(name, budget) + unique + suffix;
        return string.IsNullOrEmpty(folder) ? staged : Path.Combine(folder, staged);
    }

    /// <summary>The path without trailing separators, unless that would leave no file name.</summary>
    private static string TrimTrailingSeparators(string path)
    {
        var end = path.Length;
        while (end > 0 && (path[end - 1] == Path.DirectorySeparatorChar
                           || path[end - 1] == Path.AltDirectorySeparatorChar))
            end--;

        var trimmed = path[..end];
        // A path of only separators, or one whose name is empty after trimming, is returned
        // unchanged.
        return trimmed.Length != 0 && Path.GetFileName(trimmed).Length != 0 ? trimmed : path;
    }

    /// <summary>Whether something already exists at <paramref name="path"/>; a path that cannot be examined counts as taken.</summary>
    private static bool Taken(string path)
    {
        try
        {
            // The attributes are -1 when the path does not exist, so any other value means
            // something is there.
            return new FileInfo(path).Attributes != Missing;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or ArgumentException or NotSupportedException)
        {
            // A path that cannot be checked is treated as taken, so the GUID name is used instead.
            return true;
        }
    }

    /// <summary>Whether a name component fits the limit in characters and in UTF-8 bytes.</summary>
    private static bool Fits(string component) =>
        component.Length <= MaxComponent && Encoding.UTF8.GetByteCount(component) <= MaxComponent;

    /// <summary>The longest prefix of whole text elements that fits <paramref name="budget"/> in characters and in UTF-8 bytes.</summary>
    private static string Truncate(string value, int budget)
    {
        if (value.Length <= budget && Encoding.UTF8.GetByteCount(value) <= budget)
            return value;

        var chars = 0;
        var bytes = 0;
        var elements = StringInfo.GetTextElementEnumerator(value);
        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            var size = Encoding.UTF8.GetByteCount(element);
            // Whole text elements only, so a surrogate pair or combining sequence is never split;
            // both limits must hold.
            if (chars + element.Length > budget || bytes + size > budget)
                break;
            chars += element.Length;
            bytes += size;
        }
        return value[..chars];
    }
}
