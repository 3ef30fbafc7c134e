/*
 * Decides which mark a connection row draws. Resolve gives an explicit icon first priority and
 * tints it with its colour or gray. Otherwise it uses the stored system, or one implied by the
 * protocol, and looks it up in the glyph and display-name tables. An unknown icon, the "none"
 * icon, an unreadable value or a system without a glyph yields null, which means no mark. Drawn
 * and DrawnFolderColors add a show switch on top. FolderTintKey turns a folder colour into the
 * same "tint-" key the icon path builds.
 */
using System.Runtime.CompilerServices;
using System.Windows;

namespace TerminalManager.Models;

public static class ConnectionMarkResolver
{
    public const string DefaultTint = "gray";

    /// <summary>
    /// Systems that have a glyph. A system missing here gets no mark even when ConnectionMarks
    /// accepts it; "other" is one such case.
    /// </summary>
    private static readonly Dictionary<string, string> SystemGlyph = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["windows"] = "os-windows", ["macos"] = "os-macos", ["linux"] = "os-linux", ["ubuntu"] = "os-ubuntu",
        ["debian"] = "os-debian", ["rhel"] = "os-redhat", ["centos"] = "os-centos", ["alma"] = "os-alma",
        ["rocky"] = "os-rocky", ["fedora"] = "os-fedora", ["suse"] = "os-suse", ["arch"] = "os-arch",
        ["alpine"] = "os-alpine", ["freebsd"] = "os-bsd", ["openbsd"] = "osn-bsd", ["network"] = "osn-network",
    };

    /// <summary>
    /// Display names. "network" has no entry, so its mark carries a null name.
    /// </summary>
    private static readonly Dictionary<string, string> SystemName = new Dictionary<string, string>(StringComparer.Ordinal) {
        ["windows"] = "Windows", ["macos"] = "macOS", ["linux"] = "Linux", ["ubuntu"] = "Ubuntu",
        ["debian"] = "Debian", ["rhel"] = "Red Hat Enterprise Linux", ["centos"] = "CentOS", ["alma"] = "AlmaLinux",
        ["rocky"] = "Rocky Linux", ["fedora"] = "Fedora", ["suse"] = "SUSE / openSUSE", ["arch"] = "Arch Linux",
        ["alpine"] = "Alpine Linux", ["freebsd"] = "FreeBSD", ["openbsd"] = "OpenBSD",
    };

    public static IEnumerable<string> DrawnSystems => SystemGlyph.Keys;

    public static ConnectionMarkSpec Resolve(string protocol, string os, string icon, string iconColor,
        bool iconUnreadable = false, bool osUnreadable = false)
    {
        if (!string.IsNullOrEmpty(icon))
        {
            if (!ConnectionMarks.IsIcon(icon) || string.Equals(icon, ConnectionMarks.IconNone, StringComparison.Ordinal))
            {
                return null;
            }
            // An unknown or null colour falls back to gray instead of dropping the mark.
            string tint = ConnectionMarks.IsColor(iconColor) ? iconColor : DefaultTint;
            return new ConnectionMarkSpec("mark-" + icon, "tint-" + tint, false, null);
        }
        if (iconUnreadable)
        {
            return null;
        }
        // An unreadable system with nothing stored stops here, so the protocol guess below cannot
        // supply a system.
        if (osUnreadable && string.IsNullOrEmpty(os))
        {
            return null;
        }

        // Example: os null and protocol " RDP " give "windows", then glyph "os-windows", key
        // "sys-windows", flag true and name "Windows".
        string system = !string.IsNullOrEmpty(os) ? os : SystemOfProtocol(protocol);
        if (system == null || !SystemGlyph.TryGetValue(system, out string glyph))
        {
            return null;
        }
        // The flag is true only for glyphs that start with "os-", so "network" (mapped to
        // "osn-network") gets false.
        return new ConnectionMarkSpec(glyph, "sys-" + system, glyph.StartsWith("os-", StringComparison.Ordinal),
            SystemName.GetValueOrDefault(system));
    }

    public static ConnectionMarkSpec Drawn(bool show, string protocol, string os, string icon, string iconColor,
        bool iconUnreadable = false, bool osUnreadable = false)
        => show ? Resolve(protocol, os, icon, iconColor, iconUnreadable, osUnreadable) : null;

    /// <summary>
    /// Never returns null: hidden or missing colours become an empty, case-insensitive map.
    /// </summary>
    public static IReadOnlyDictionary<string, string> DrawnFolderColors(
        IReadOnlyDictionary<string, string> colors, bool show)
        => show && colors != null ? colors : NoFolderColors;

    private static readonly IReadOnlyDictionary<string, string> NoFolderColors =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static string SystemOfProtocol(string protocol)
    {
        // A null protocol becomes empty, and case and surrounding spaces are ignored. Any protocol
        // not listed implies no system.
        return (protocol ?? "").Trim().ToLowerInvariant() switch {
            "rdp" or "pam-rdp" or "winrm" => "windows",
            "ard" => "macos",
            _ => null,
        };
    }

    public static string FolderTintKey(string colorName)
    {
        if (!ConnectionMarks.IsColor(colorName))
        {
            return null;
        }
        return "tint-" + colorName;
    }
}
