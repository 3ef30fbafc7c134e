using System;

namespace TerminalManager.Models;

public class FtpOptions
{
    public const int ImplicitFtpsPort = 990;
    public string TlsMode { get; set; } = "none";
    public bool IgnoreCertErrors { get; set; }
    public bool Passive { get; set; } = true;

    /// <summary>
    /// A stored "explicit" or "implicit" mode always wins. Otherwise port 990 means implicit,
    /// and any other port keeps the stored mode.
    /// </summary>
    public static string EffectiveTlsMode(string? stored, int port)
    {
        // Matching is trimmed and case-insensitive; null counts as "none".
        string mode = (stored ?? "none").Trim().ToLowerInvariant();

        if (mode is "explicit" or "implicit")
        {
            return mode;
        }

        // Port 990 forces implicit only when no explicit or implicit mode was stored.
        return port == ImplicitFtpsPort ? "implicit" : mode;
    }

    /// <summary>
    /// As above; when no TLS mode results, an "ftps" connection type means explicit.
    /// </summary>
    public static string EffectiveTlsMode(string? stored, int port, string? type)
    {
        string mode = EffectiveTlsMode(stored, port);

        if (mode is "explicit" or "implicit")
        {
            return mode;
        }

        // With no stored mode, port 21 and type "ftps" give "explicit", while port 990 gives
        // "implicit" whatever the type.
        return string.Equals(type, "ftps", StringComparison.OrdinalIgnoreCase)
            ? "explicit"
            : mode;
    }

    public FtpOptions Clone() => (FtpOptions)MemberwiseClone();
}
