namespace TerminalManager.Services.PamGateway;

/// <summary>
/// Where an RDP ticket sends the client: the gateway's RDP leg, the ticket as the password, the
/// certificate the leg must present, and what the grant lets through.
/// </summary>
public sealed class PamRdpTarget
{
    private readonly PamRdpRedirections _granted;

    public PamRdpTarget(PamTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        Host = ticket.RdpHost ?? ticket.SshHost;
        Port = ticket.RdpPort ?? 3389;
        Username = ticket.RdpUser ?? ticket.SshUser;
        Password = ticket.Ticket;
        ExpectedFingerprint = ticket.GatewayRdpCertFingerprint;
        Notice = ticket.Notice is null ? "" : PamErrorText.CleanNotice(ticket.Notice);
        App = IsValidApp(ticket.App) ? ticket.App : null;
        TicketId = Guid.TryParse(ticket.Ticket, out var id) ? id : null;
        _granted = PamRdpRedirections.FromHints(ticket.Files, ticket.Clipboard, ticket.Devices);
    }

    public string Host { get; }
    public int Port { get; }
    public string Username { get; }

    /// <summary>The ticket itself; it is never printed.</summary>
    public string Password { get; }

    /// <summary>The fingerprint the gateway's RDP leg must present; null when the ticket names none.</summary>
    public string? ExpectedFingerprint { get; }

    /// <summary>The gateway's one-off words for this connection; empty when there are none.</summary>
    public string Notice { get; }

    /// <summary>The published application, or null for a desktop.</summary>
    public PamTicketApp? App { get; }

    /// <summary>The ticket's id when the ticket is one, for asking the gateway why an application ended.</summary>
    public Guid? TicketId { get; }

    /// <summary>The leg is reached over TCP only.</summary>
    public bool EnableUdp => false;

    /// <summary>The granted account carries its own domain, so none is added.</summary>
    public string? Domain => null;

    /// <summary>The gateway is dialled directly, never through an RD gateway.</summary>
    public string? GatewayHost => null;

    /// <summary>What the grant lets through, narrowed by what the engineer allows.</summary>
    public PamRdpRedirections RedirectionsFor(PamRdpRedirections own) => _granted.Narrow(own);

    /// <summary>
    /// Whether an application ticket names a usable app: its kind is "auto", "file" or "exe", and
    /// "file"/"exe" carry no other mode. A missing app is not one.
    /// </summary>
    public static bool IsValidApp(PamTicketApp? app) => app is not null && app.Kind switch
    {
        "auto" => app.Mode is null or "file" or "exe",
        "file" or "exe" => app.Mode is null || app.Mode == app.Kind,
        _ => false,
    };

    public override string ToString() => $"PamRdpTarget {{ Host = {Host}, Port = {Port}, Username = {Username}, Password = *** }}";
}
