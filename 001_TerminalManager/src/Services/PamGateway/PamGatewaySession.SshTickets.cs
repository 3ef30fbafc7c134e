namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The SSH side of the session: terminal and file-transfer tickets as connection options.
/// </summary>
public sealed partial class PamGatewaySession
{
    /// <summary>
    /// An SSH ticket as connection options: the gateway's SSH leg, the ticket user and the ticket
    /// as its password, and the host key the ticket names as the only one accepted.
    /// </summary>
    public async Task<SshConnectOptions> OpenTicketAsync(PamTreeRow row, Guid account, int connectTimeoutSeconds,
        int keepAliveSeconds, string terminalType, CancellationToken ct = default)
    {
        var ticket = await CallAsync(t => _client.TicketAsync(_token, Checked(row, account), account, t), ct)
            .ConfigureAwait(false);
        return SshOptions(ticket, connectTimeoutSeconds, keepAliveSeconds, terminalType);
    }

    /// <summary>A file-transfer ticket: the SSH options and the file policy the ticket states.</summary>
    public async Task<PamTicketOpen> OpenFilesTicketAsync(PamTreeRow row, Guid account, int connectTimeoutSeconds,
        int keepAliveSeconds, CancellationToken ct = default)
    {
        var ticket = await CallAsync(t => _client.TicketAsync(_token, Checked(row, account), account, t), ct)
            .ConfigureAwait(false);
        return new PamTicketOpen(SshOptions(ticket, connectTimeoutSeconds, keepAliveSeconds, "xterm-256color"),
            PamFilePolicy.From(ticket.Files ?? "", ticket.Terminal, row.Protocol),
            ticket.Notice is null ? "" : PamErrorText.CleanNotice(ticket.Notice));
    }

    private SshConnectOptions SshOptions(PamTicket ticket, int connectTimeoutSeconds, int keepAliveSeconds,
        string terminalType)
    {
        var fingerprint = ticket.HostKeyFingerprint.Trim();
        if (fingerprint.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)) fingerprint = fingerprint[7..];
        return new SshConnectOptions
        {
            Host = ticket.SshHost,
            Port = ticket.SshPort,
            Username = ticket.SshUser,
            Password = ticket.Ticket,
            ConnectTimeoutSeconds = connectTimeoutSeconds,
            KeepAliveSeconds = keepAliveSeconds,
            TerminalType = string.IsNullOrWhiteSpace(terminalType) ? "xterm-256color" : terminalType,
            HostKeyPolicy = "strict",
            PinnedHostKeySha256 = fingerprint.TrimEnd('='),
        };
    }
}
