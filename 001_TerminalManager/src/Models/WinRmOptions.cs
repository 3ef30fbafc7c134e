namespace TerminalManager.Models;

public class WinRmOptions
{
    public const int HttpPort = 5985;
    public const int HttpsPort = 5986;

    /// <summary>
    /// TLS is used when it was stored as chosen or when the port is the HTTPS port.
    /// </summary>
    public static bool UsesTls(bool stored, int port) => stored || port == HttpsPort;
    public bool UseTls { get; set; }

    public bool NoProfile { get; set; }

    public int OperationTimeoutSeconds { get; set; }

    public int MaxEnvelopeSizeKb { get; set; }

    public string Shell { get; set; } = "powershell";
    public int Codepage { get; set; } = 65001;
    public string WorkingDirectory { get; set; } = "";

    public bool IgnoreCertErrors { get; set; }

    /// <summary>
    /// A shallow copy is enough because every field is a value or a string.
    /// </summary>
    public WinRmOptions Clone() => (WinRmOptions)MemberwiseClone();
}
