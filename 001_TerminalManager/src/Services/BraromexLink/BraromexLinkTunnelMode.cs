namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// What a link tunnel carries: one fixed TCP target, a SOCKS proxy, or UDP. The value is the
/// native library's <c>mode</c>.
/// </summary>
public enum BraromexLinkTunnelMode
{
    Fixed = 0,
    Socks = 1,
    Udp = 2,
}
