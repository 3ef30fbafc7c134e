/*
 * Holds the fixed vocabularies for a connection's system, icon and icon colour, and checks values
 * against them ordinally and case-sensitively. The Normalize methods keep a known value or give
 * null. HoldsUnknownName and ConnectionMarkValues.FirstInvalidField report values that fall
 * outside the lists. EffectiveFolderColor finds the colour a folder shows by walking up its path.
 * HostChangeClearsOs decides whether an automatically set system must be dropped after a host
 * edit, and WireName and StoreKind map a folder tree to its names.
 */
using System.Linq;

namespace TerminalManager.Models;

public static class ConnectionMarks
{
    public const string IconNone = "none";

    public static readonly IReadOnlyList<string> OsNames = new[] {
        "windows", "macos", "linux", "ubuntu", "debian", "rhel", "centos", "alma", "rocky",
        "fedora", "suse", "arch", "alpine", "freebsd", "openbsd", "network", "other",
    };

    public static readonly IReadOnlyList<string> IconNames = new[] {
        "server", "database", "globe", "mail", "router",
        "shield", "cloud", "box", "disk", "chip",
        "key", "camera", "printer", "home", "bolt", "flask",
    };

    public static readonly IReadOnlyList<string> ColorNames = new[] {
        "red", "orange", "amber", "lime", "green", "teal",
        "cyan", "blue", "indigo", "violet", "pink", "gray",
    };

    /// <summary>
    /// The six characters stripped from types and hosts before comparing them: space, tab, newline,
    /// carriage return, NUL and vertical tab. NUL is included here, and other Unicode spaces are
    /// not.
    /// </summary>
    private static readonly char[] PhpTrim = { ' ', '\t', '\n', '\r', '\0', '\u000B' };

    /// <summary>
    /// Connection types whose host change can clear the stored system.
    /// </summary>
    public static readonly IReadOnlyList<string> DetectedTypes = new[] { "ssh" };

    public static string NormalizeOs(string value)
        => value != null && OsNames.Contains(value, StringComparer.Ordinal) ? value : null;

    public static string NormalizeIcon(string value)
        => IsIcon(value) ? value : null;

    public static string NormalizeColor(string value)
        => value != null && ColorNames.Contains(value, StringComparer.Ordinal) ? value : null;

    public static bool IsOs(string value)
        => value != null && OsNames.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// The "none" sentinel counts as a valid icon even though IconNames does not list it.
    /// </summary>
    public static bool IsIcon(string value)
        => value != null && (string.Equals(value, IconNone, StringComparison.Ordinal)
            || IconNames.Contains(value, StringComparer.Ordinal));

    public static bool IsColor(string value)
        => value != null && ColorNames.Contains(value, StringComparer.Ordinal);

    /// <summary>
    /// Null or empty fields count as unset, not unknown. The check returns at the first unknown
    /// field, in the order system, icon, colour.
    /// </summary>
    public static bool HoldsUnknownName(string os, string icon, string color)
    {
        if (!string.IsNullOrEmpty(os) && !IsOs(os))
        {
            return true;
        }
        if (!string.IsNullOrEmpty(icon) && !IsIcon(icon))
        {
            return true;
        }
        return !string.IsNullOrEmpty(color) && !IsColor(color);
    }

    public static bool HoldsUnknownIcon(string icon)
        => !string.IsNullOrEmpty(icon) && !IsIcon(icon);

    public static string EffectiveFolderColor(
        System.Collections.Generic.IReadOnlyDictionary<string, string> colors, string folderPath)
    {
        if (colors == null || colors.Count == 0)
        {
            return null;
        }
        // Example: for "A\B\C" the lookups are "A\B\C", "A\B", then "A". A stored name that is not
        // a known colour is skipped, and the walk continues upward.
        string path = AppUser.NormalizePath(folderPath);
        while (path.Length > 0)
        {
            if (colors.TryGetValue(path, out string color) && IsColor(color))
            {
                return color;
            }

            int cut = path.LastIndexOf('\\');
            // When there is no backslash, or only one at index 0, the path becomes empty and the
            // walk ends.
            path = cut > 0 ? path[..cut] : "";
        }
        return null;
    }

    public static bool HostChangeClearsOs(bool namesOsOrManual, string storedOs, bool storedOsManual,
        string storedType, string newType, string storedHost, string newHost)
    {
        // A system named in this edit or set by hand is never cleared, and neither is a stored
        // value outside OsNames.
        if (namesOsOrManual || storedOsManual || !IsOs(storedOs))
        {
            return false;
        }
        // Either the old or the new type counts, so a host change that also switches to or from
        // ssh still clears the system.
        if (!IsDetectedType(storedType) && !IsDetectedType(newType))
        {
            return false;
        }

        // Example: " Srv1" and "srv1" give the same key, so nothing is cleared; changing "srv1" to
        // "srv2" clears the system.
        return !string.Equals(HostKey(newHost), HostKey(storedHost), StringComparison.Ordinal);
    }

    private static bool IsDetectedType(string type)
        => type != null && DetectedTypes.Contains(type.Trim(PhpTrim).ToLowerInvariant());

    private static string HostKey(string host)
    {
        string trimmed = (host ?? "").Trim(PhpTrim);
        // Length counts UTF-16 units while Take counts runes, so a long host keeps 255 code points
        // and a surrogate pair is never split.
        if (trimmed.Length > 255)
        {
            trimmed = string.Concat(trimmed.EnumerateRunes().Take(255));
        }
        return trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// Any tree other than Credentials maps to the connections names.
    /// </summary>
    public static string WireName(FolderTreeKind tree)
        => tree != FolderTreeKind.Credentials ? "connections" : "credentials";

    public static string StoreKind(FolderTreeKind tree)
        => tree != FolderTreeKind.Credentials ? "conn" : "cred";
}

public readonly record struct ConnectionMarkValues(string Os, bool OsManual, string Icon, string IconColor)
{
    /// <summary>No system, no icon, no colour: the marks of a connection nobody has marked.</summary>
    public static ConnectionMarkValues Empty => new(null, false, null, null);

    /// <summary>
    /// Unlike HoldsUnknownName, this treats only null as unset. An empty string is in no list, so
    /// it is reported as invalid.
    /// </summary>
    public string FirstInvalidField()
    {
        if (Os != null && !ConnectionMarks.IsOs(Os))
        {
            return "os";
        }
        if (Icon != null && !ConnectionMarks.IsIcon(Icon))
        {
            return "icon";
        }
        if (IconColor != null && !ConnectionMarks.IsColor(IconColor))
        {
            return "icon_color";
        }
        return null;
    }
}
