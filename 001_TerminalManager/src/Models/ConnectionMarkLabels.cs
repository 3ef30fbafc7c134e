/*
 * Turns the mark vocabulary's keys into display text and builds the one-line summary of a mark.
 * Proper names such as system names are returned as literals. Generic words go through
 * LocalizationService.T. Describe applies a fixed precedence over icon, manual system and
 * detection to choose its wording.
 */
using TerminalManager.Localization;

namespace TerminalManager.Models;

/// <summary>
/// The display names of the marks' vocabulary.
/// </summary>
public static class ConnectionMarkLabels
{
    /// <summary>
    /// An unknown key comes back unchanged, so a new system still shows its raw name.
    /// </summary>
    public static string System(string os) => os switch
    {
        "windows" => "Windows", "macos" => "macOS", "linux" => "Linux", "ubuntu" => "Ubuntu",
        "debian" => "Debian", "rhel" => "Red Hat Enterprise Linux", "centos" => "CentOS",
        "alma" => "AlmaLinux", "rocky" => "Rocky Linux", "fedora" => "Fedora", "suse" => "SUSE / openSUSE",
        "arch" => "Arch Linux", "alpine" => "Alpine Linux", "freebsd" => "FreeBSD", "openbsd" => "OpenBSD",
        "network" => LocalizationService.T("Network device"),
        "other" => LocalizationService.T("Other system (no mark)"),
        _ => os,
    };

    /// <summary>The same name when the answer came from detection; "other" there means the
    /// server did not report its system.</summary>
    public static string Automatic(string os) =>
        os == "other" ? LocalizationService.T("the server did not report its system") : System(os);

    public static string Icon(string icon) => icon switch
    {
        "server" => LocalizationService.T("Server"), "database" => LocalizationService.T("Database"),
        "globe" => LocalizationService.T("Globe"), "mail" => LocalizationService.T("Mail"),
        "router" => LocalizationService.T("Router"), "shield" => LocalizationService.T("Shield"),
        "cloud" => LocalizationService.T("Cloud"), "box" => LocalizationService.T("Box"),
        "disk" => LocalizationService.T("Disk drive"), "chip" => LocalizationService.T("Chip"),
        "key" => LocalizationService.T("Key"), "camera" => LocalizationService.T("Camera"),
        "printer" => LocalizationService.T("Printer"), "home" => LocalizationService.T("House"),
        "bolt" => LocalizationService.T("Bolt"), "flask" => LocalizationService.T("Flask"),
        _ => icon,
    };

    /// <summary>
    /// Unlike System and Icon, any unknown key, not just a missing one, shows as "No color".
    /// </summary>
    public static string Color(string color) => color switch
    {
        "red" => LocalizationService.T("Red"), "orange" => LocalizationService.T("Orange"),
        "amber" => LocalizationService.T("Amber"), "lime" => LocalizationService.T("Lime"),
        "green" => LocalizationService.T("Green"), "teal" => LocalizationService.T("Teal"),
        "cyan" => LocalizationService.T("Cyan"), "blue" => LocalizationService.T("Blue"),
        "indigo" => LocalizationService.T("Indigo"), "violet" => LocalizationService.T("Violet"),
        "pink" => LocalizationService.T("Pink"), "gray" => LocalizationService.T("Gray"),
        _ => LocalizationService.T("No color"),
    };

    /// <summary>The line under the draw panel: what the host will actually show, and how it
    /// got there. Raw machinery (<c>icon=none</c>) never leaks in as the answer - the dialog
    /// keeps the app's own words.</summary>
    public static string Describe(ConnectionMarkValues values, bool iconUnreadable, string? protocol,
        bool osUnreadable = false)
    {
        // The checks run from most to least specific: an unreadable or cleared icon, then a chosen
        // icon, then a manual system, then detection. For example, values with no icon, no Os,
        // OsManual off and a protocol that maps to "windows" read "Automatic: Windows".
        if (values.Icon is null && iconUnreadable) return LocalizationService.T("No mark");
        if (values.Icon == "none") return LocalizationService.T("No mark");
        if (values.Icon is { } icon) return LocalizationService.T("Icon: {0}", Icon(icon));
        // Needs both the flag and a name; OsManual on with a null Os drops through to the
        // automatic wording.
        if (values.OsManual && values.Os is { } manual) return System(manual);
        // An unreadable system suppresses the guess from the protocol, so the line reads just
        // "Automatic".
        var detected = values.Os ?? (osUnreadable ? null : ConnectionMarkResolver.SystemOfProtocol(protocol));
        return detected is { } os
            ? LocalizationService.T("Automatic: {0}", Automatic(os))
            : LocalizationService.T("Automatic");
    }
}
