// Stands in for the BURSUlink relay and the agents behind it, at the portal's relay address: admits a pass the portal issued for the agent and dials the connection the pass was issued for.
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Stubs.PamGateway;

namespace Stubs.BraromexCloud;

/// <summary>
/// The relay end of link tunnels (the protocol is described in stubs/bursulink_client). A request
/// shows the agent id and a pass; a pass counts only for the agent it was issued for and until it
/// expires. An admission is answered 200; a stream is dialled on the agent's side and answered 101,
/// then carries raw bytes: to the host and port of the pass's connection, or, for a SOCKS tunnel,
/// to the target the client names.
/// </summary>
public sealed class LinkRelayStandIn
{
    /// <summary>How long a pass is good for.</summary>
    public static readonly TimeSpan PassLife = TimeSpan.FromMinutes(1);

    private readonly Func<long, int, (string Host, int Port)?> _connection;
    private readonly Dictionary<string, Grant> _passes = new(StringComparer.Ordinal);

    /// <param name="connection">The host and port of a connection row, by database and connection id; null when there is none.</param>
    public LinkRelayStandIn(Func<long, int, (string Host, int Port)?> connection)
    {
        _connection = connection;
    }

    /// <summary>A new pass for one connection of a database through one agent.</summary>
    public (string Pass, DateTimeOffset Expires) Issue(long database, string agent, int connection)
    {
        var pass = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var expires = DateTimeOffset.UtcNow + PassLife;
        lock (_passes) _passes[pass] = new Grant(database, agent, connection, expires);
        return (pass, expires);
    }

    public async Task<LoopbackResponse> HandleAsync(LoopbackRequest request, CancellationToken ct)
    {
        Grant? grant;
        lock (_passes) grant = _passes.GetValueOrDefault(request.Header("X-Link-Pass") ?? "");
        if (grant is null || grant.Expires < DateTimeOffset.UtcNow
            || !string.Equals(grant.Agent, request.Header("X-Link-Agent"), StringComparison.OrdinalIgnoreCase))
            return Error(403, "pass_refused", "The relay did not issue this pass for this agent.");
        if (request.Header("Upgrade") is null)
            return new LoopbackResponse(200, """{"ok":true}""");

        string host;
        int port;
        if (request.Header("X-Link-Mode") == "socks")
        {
            var target = request.Header("X-Link-Target") ?? "";
            var colon = target.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(target[(colon + 1)..], out port))
                return Error(400, "target_invalid", "A SOCKS stream names its target as host:port.");
            host = target[..colon].Trim('[', ']');
        }
        else if (_connection(grant.Database, grant.Connection) is { } row)
            (host, port) = row;
        else
            return Error(404, "connection_unknown", "The connection of this pass is not in its database.");

        var dialled = new TcpClient();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await dialled.ConnectAsync(host, port, timeout.Token);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            dialled.Dispose();
            return Error(502, "target_unreachable", $"The agent could not reach {host}:{port}.");
        }
        return new LoopbackResponse(101, null, new Dictionary<string, string> { ["Upgrade"] = "bursulink", ["Connection"] = "Upgrade" },
            stream => CarryAsync(stream, dialled));
    }

    /// <summary>Carries bytes both ways until either side ends.</summary>
    private static async Task CarryAsync(Stream stream, TcpClient dialled)
    {
        using (dialled)
        {
            var target = dialled.GetStream();
            await Task.WhenAny(stream.CopyToAsync(target), target.CopyToAsync(stream));
        }
    }

    private static LoopbackResponse Error(int status, string error, string message) =>
        new(status, JsonSerializer.Serialize(new { message, error }));

    private sealed record Grant(long Database, string Agent, int Connection, DateTimeOffset Expires);
}
