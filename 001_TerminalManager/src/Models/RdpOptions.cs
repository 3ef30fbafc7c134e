/*
 * Holds the settings of an RDP connection and derives a few values from them for the session.
 * LogonDomain picks the domain to send, PerformanceFlags maps the connection quality to a flag
 * number, and AudioModeValue maps the audio mode to an index.
 */
using System;

namespace TerminalManager.Models;

public class RdpOptions
{
    private string _engine = "renlania";

    /// <summary>
    /// Only those two names, in any case, are rewritten; any other value, null included, is stored
    /// as given.
    /// </summary>
    public string Engine
    {
        get => _engine;
        // The old engine names "freerdp" and "native" are read as "renlania".
        set => _engine = string.Equals(value, "freerdp", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(value, "native", StringComparison.OrdinalIgnoreCase)
                      ? "renlania"
                      : value;
    }

    public bool EngineChoiceMade { get; set; }

    public bool UseMultimon { get; set; }

    public bool RedirectDrives { get; set; }
    public bool RedirectPrinters { get; set; }
    public bool CaptureAudio { get; set; }
    public bool RemoteFx { get; set; }
    public bool RedirectSmartcards { get; set; }

    public int ColorDepth { get; set; } = 32;

    public bool HiDpiScaling { get; set; } = true;

    public string ConnectionQuality { get; set; } = "auto";

    public string? Domain { get; set; }

    public string? GatewayHost { get; set; }

    public bool AdminSession { get; set; }

    public bool LocalAccount { get; set; }

    /// <summary>
    /// The logon domain to send, or null to leave it unset. An explicit Domain always wins;
    /// otherwise a local account with a bare user name gets ".".
    /// </summary>
    public string? LogonDomain(string? username) =>
        !string.IsNullOrWhiteSpace(Domain)
            ? Domain
            : LocalAccount && !string.IsNullOrWhiteSpace(username) && username.IndexOfAny(['\\', '/', '@']) < 0
                ? "."
                : null;

    public bool RedirectClipboard { get; set; } = true;

    public string AudioMode { get; set; } = "local";

    public bool EnableGfx { get; set; } = true;

    public bool EnableUdp { get; set; } = true;

    public int AuthLevel { get; set; } = 2;

    /// <summary>
    /// Matching is exact and case-sensitive; "lan", "auto" and any other value all give 384, so
    /// "LAN" gives 384 too.
    /// </summary>
    public int PerformanceFlags => ConnectionQuality switch
    {
        "lan" => 384,
        "broadband" => 135,
        "low" => 47,
        _ => 384,
    };

    /// <summary>
    /// Also case-sensitive: "local" and any unrecognised value give 0.
    /// </summary>
    public int AudioModeValue => AudioMode switch
    {
        "remote" => 1,
        "none" => 2,
        _ => 0,
    };

    /// <summary>
    /// A shallow copy suffices because every member is a value type or a string.
    /// </summary>
    public RdpOptions Clone() => (RdpOptions)MemberwiseClone();
}
