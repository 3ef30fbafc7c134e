using System;

namespace TerminalManager.Models;

public class PortForward
{
    public string Kind { get; set; } = "local";
    public int ListenPort { get; set; }
    public string TargetHost { get; set; } = "127.0.0.1";
    public int TargetPort { get; set; }

    /// <summary>
    /// Any Kind other than "remote" or "dynamic", including an unknown one, acts as a local
    /// forward.
    /// </summary>
    public bool IsRemote => string.Equals(Kind, "remote", StringComparison.OrdinalIgnoreCase);
    public bool IsDynamic => string.Equals(Kind, "dynamic", StringComparison.OrdinalIgnoreCase);

    /// <summary>False when ports are out of range, or a local/remote forward has no real
    /// target.</summary>
    public bool IsComplete =>
        ListenPort is >= 1 and <= 65535
        && (IsDynamic || (TargetPort is >= 1 and <= 65535 && !string.IsNullOrWhiteSpace(DeliveryHost)));

    /// <summary>The target host with the brackets of a bracketed IPv6 literal stripped.</summary>
    public string DeliveryHost =>
        TargetHost is { Length: >= 2 } h && h[0] == '[' && h[^1] == ']'
            ? h[1..^1]
            : TargetHost;

    public PortForward Clone() => new() { Kind = Kind, ListenPort = ListenPort, TargetHost = TargetHost, TargetPort = TargetPort };

    public override string ToString() =>
        IsDynamic ? $"D {ListenPort} (SOCKS5)" : $"{(IsRemote ? "R " : "L ")}{ListenPort} → {TargetHost}:{TargetPort}";
}
