// Stands in for the PAM gateway's web relay: TLS on 127.0.0.1, frames of a 4-byte big-endian length and a JSON object with a "t" field.
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.PamGateway;

/// <summary>
/// The relay end of a web session. A control connection opens with a ticket the gateway issued and
/// is answered with the session's keys; later connections attach with the session key and then
/// carry raw proxy bytes: with the proxy password, a request for the session's target goes on to
/// the target's web server and its answer comes back. Pings are answered, and a credential
/// request is answered with the account's secret.
/// </summary>
public sealed class PamRelayStandIn : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<string, (string Account, string StartUrl)> _tickets = new();
    private readonly Dictionary<Guid, Session> _sessions = new();
    private readonly object _gate = new();

    public PamRelayStandIn(IReadOnlyDictionary<string, string> secrets)
    {
        Secrets = secrets;
        Certificate = SelfSignedCertificate.ForLoopback("pam-relay");
        Ca = SelfSignedCertificate.ForLoopback("pam-session-ca");
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    /// <summary>The secret each account's "password" field reveals, by account name.</summary>
    public IReadOnlyDictionary<string, string> Secrets { get; }

    public X509Certificate2 Certificate { get; }

    /// <summary>The session CA whose certificate the opened frame carries.</summary>
    public X509Certificate2 Ca { get; }

    public int Port { get; }

    /// <summary>How many pings the control connections have had.</summary>
    public int Pings;

    /// <summary>The credential requests seen, as "action/field".</summary>
    public List<string> CredentialRequests { get; } = new();

    /// <summary>A fresh ticket for the account on the web server at the start URL; it opens one session.</summary>
    public string Issue(string account, string startUrl)
    {
        var ticket = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        lock (_gate) _tickets[ticket] = (account, startUrl);
        return ticket;
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                await using var ssl = new SslStream(client.GetStream(), false);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Certificate }, _stop.Token);
                var first = await ReadAsync(ssl);
                switch ((string?)first?["t"])
                {
                    case "open": await ControlAsync(ssl, first!); break;
                    case "attach": await AttachAsync(ssl, first!); break;
                }
            }
            catch (Exception)
            {
                // A connection that breaks ends only itself.
            }
        }
    }

    private async Task ControlAsync(SslStream ssl, JsonNode open)
    {
        bool known;
        (string Account, string StartUrl) issued;
        lock (_gate) known = _tickets.Remove((string?)open["ticket"] ?? "", out issued);
        if (!known)
        {
            await WriteAsync(ssl, new JsonObject { ["t"] = "refused", ["code"] = "web.ticket", ["sentence"] = "The ticket is not valid." });
            return;
        }
        var account = issued.Account;
        var session = new Session(Guid.NewGuid(), RandomNumberGenerator.GetBytes(32), RandomNumberGenerator.GetBytes(32), new Uri(issued.StartUrl));
        lock (_gate) _sessions[session.Id] = session;
        var now = DateTimeOffset.UtcNow;
        await WriteAsync(ssl, new JsonObject
        {
            ["t"] = "opened", ["sessionId"] = session.Id.ToString("D"),
            ["sessionKey"] = Convert.ToBase64String(session.Key), ["proxySecret"] = Convert.ToBase64String(session.ProxySecret),
            ["caDer"] = Convert.ToBase64String(Ca.RawData), ["caSpkiSha256"] = SelfSignedCertificate.SpkiSha256(Ca),
            ["username"] = account, ["startUrl"] = issued.StartUrl, ["notice"] = null,
            ["hints"] = new JsonObject { ["files"] = "none", ["clipboard"] = "out" },
            ["idleS"] = 900, ["maxEnd"] = now.AddHours(1).ToUnixTimeMilliseconds(), ["serverTime"] = now.ToUnixTimeMilliseconds(),
        });
        while (await ReadAsync(ssl) is { } frame)
        {
            switch ((string?)frame["t"])
            {
                case "ping":
                    Interlocked.Increment(ref Pings);
                    await WriteAsync(ssl, new JsonObject { ["t"] = "pong" });
                    break;
                case "credential":
                    var action = (string?)frame["action"] ?? "";
                    var field = (string?)frame["field"] ?? "";
                    lock (CredentialRequests) CredentialRequests.Add(action + "/" + field);
                    var value = field == "username" ? account : Secrets.TryGetValue(account, out var s) ? s : null;
                    await WriteAsync(ssl, value is null
                        ? new JsonObject { ["t"] = "notice", ["key"] = "web.credential_refused", ["args"] = new JsonArray() }
                        : new JsonObject { ["t"] = "secret", ["action"] = action, ["field"] = field, ["value"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) });
                    break;
                case "close":
                    return;
            }
        }
    }

    private async Task AttachAsync(SslStream ssl, JsonNode attach)
    {
        Session? session;
        lock (_gate) session = _sessions.GetValueOrDefault(Guid.Parse((string)attach["sessionId"]!));
        if (session is null || !CryptographicOperations.FixedTimeEquals(session.Key, Convert.FromBase64String((string)attach["sessionKey"]!)))
        {
            await WriteAsync(ssl, new JsonObject { ["t"] = "refused", ["code"] = "web.attach", ["sentence"] = "Unknown session." });
            return;
        }
        await WriteAsync(ssl, new JsonObject { ["t"] = "ok" });
        // From here the connection carries what the browser sends its proxy.
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && await ssl.ReadAsync(one) == 1)
            head.Append((char)one[0]);
        var lines = head.ToString().Split("\r\n");
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("braromex:" + Convert.ToBase64String(session.ProxySecret)));
        var authorised = lines.Any(l => l.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase)
                                        && l["Proxy-Authorization:".Length..].Trim() == expected);
        var start = lines[0].Split(' ');
        var target = start.Length == 3 && Uri.TryCreate(start[1], UriKind.Absolute, out var u) ? u : null;
        var refusal = !authorised
            ? "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"relay\""
            : target is null || target.Authority != session.Target.Authority ? "403 Forbidden" : null;
        if (refusal is not null)
        {
            await ssl.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {refusal}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            await ssl.FlushAsync();
            return;
        }
        // The request goes on in origin form without the proxy's own header; the answer comes back as it is.
        using var server = new TcpClient();
        await server.ConnectAsync(target!.Host, target.Port);
        var upstream = server.GetStream();
        var forwarded = new StringBuilder($"{start[0]} {target.PathAndQuery} {start[2]}\r\n");
        foreach (var line in lines.Skip(1).Where(l => l.Length > 0 && !l.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase)))
            forwarded.Append(line).Append("\r\n");
        await upstream.WriteAsync(Encoding.ASCII.GetBytes(forwarded.Append("\r\n").ToString()));
        _ = ssl.CopyToAsync(upstream);
        await upstream.CopyToAsync(ssl);
        await ssl.FlushAsync();
    }

    private static async Task<JsonNode?> ReadAsync(Stream stream)
    {
        var head = new byte[4];
        try { await stream.ReadExactlyAsync(head); }
        catch (EndOfStreamException) { return null; }
        var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(head)];
        await stream.ReadExactlyAsync(body);
        return JsonNode.Parse(body);
    }

    private static async Task WriteAsync(Stream stream, JsonObject frame)
    {
        var body = Encoding.UTF8.GetBytes(frame.ToJsonString());
        var wire = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(wire, (uint)body.Length);
        body.CopyTo(wire, 4);
        await stream.WriteAsync(wire);
        await stream.FlushAsync();
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        Certificate.Dispose();
        Ca.Dispose();
        return ValueTask.CompletedTask;
    }

    private sealed record Session(Guid Id, byte[] Key, byte[] ProxySecret, Uri Target);
}
