using System.Globalization;
using System.Text;
using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>What changed in a connection's route since it was pinned.</summary>
[Flags]
public enum RoutingChangeKind
{
    None = 0,
    Address = 1,
    Credential = 2,
    JumpHost = 4,
    Gateway = 8,
    Type = 16,
    Security = 32,
    LinkAgent = 64,
}

/// <summary>
/// Remembers how each saved connection was reached the first time (address, credential, jump
/// host, gateway, kind, security switches, relay agent), so a later change is put to the user
/// before the saved password goes somewhere else; also keeps the per-connection pins of the
/// command after login. Stored beside the known hosts, protected the same way.
/// </summary>
public static partial class ConnectionRoutingPins
{
    /// <summary>
    /// The text with control, format (bidi overrides included), separator-other and unassigned
    /// characters removed, so a name from a server or a record can't reorder or hide what a
    /// dialog shows.
    /// </summary>
    public static string SafeForDisplay(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            var category = char.GetUnicodeCategory(ch);
            if (category is UnicodeCategory.Control or UnicodeCategory.Format
                or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.OtherNotAssigned)
                continue;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>"host:port" as shown to the user; an IPv6 address goes in brackets.</summary>
    public static string FormatAddress(ConnectionRouting routing)
    {
        string host = SafeForDisplay(routing.Host);
        if (host.Contains(':') && !host.StartsWith('[')) host = "[" + host + "]";
        return routing.Port > 0 ? $"{host}:{routing.Port}" : host;
    }

    /// <summary>The switches of <see cref="ConnectionRouting.Security"/> in words, one per line.</summary>
    public static string DescribeSecuritySwitches(string? security)
    {
        if (string.IsNullOrWhiteSpace(security)) return LocalizationService.T("(none)");
        var lines = new List<string>();
        foreach (var part in security.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var (name, value) = part.IndexOf('=') is var at and > 0 ? (part[..at], part[(at + 1)..]) : (part, "");
            lines.Add(name switch
            {
                "ignore-cert" => LocalizationService.T("Certificate errors are ignored"),
                "rdp-auth" => value == "0"
                    ? LocalizationService.T("The server is not authenticated")
                    : LocalizationService.T("Server authentication level {0}", SafeForDisplay(value)),
                "ftp-tls" => LocalizationService.T("FTP encryption: {0}", SafeForDisplay(value)),
                "vnc-encryption" => LocalizationService.T("VNC encryption: {0}", SafeForDisplay(value)),
                "winrm-tls" => value == "on"
                    ? LocalizationService.T("WinRM over HTTPS")
                    : LocalizationService.T("WinRM over plain HTTP"),
                _ => SafeForDisplay(part),
            });
        }
        return string.Join("\n", lines);
    }
}
