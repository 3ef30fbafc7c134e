// Stands in for the HTTP side of the PAM access gateway: a small HTTP/1.1 server on 127.0.0.1 (TLS when a certificate is given).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Stubs.PamGateway;

/// <summary>One request as read off the wire: method, path, query, headers and body.</summary>
public sealed record LoopbackRequest(string Method, string Path, IReadOnlyDictionary<string, string> Query,
    IReadOnlyDictionary<string, string> Headers, byte[] Body)
{
    public string BodyText => Encoding.UTF8.GetString(Body);

    public string? Header(string name) => Headers.TryGetValue(name.ToLowerInvariant(), out var v) ? v : null;
}

/// <summary>
/// One answer: status, JSON (or empty) body and extra headers; with <paramref name="Then"/>, the
/// connection is handed to it after the answer (an upgrade) and no further request is read from it.
/// </summary>
public sealed record LoopbackResponse(int Status, string? Json = null, IReadOnlyDictionary<string, string>? Headers = null,
    Func<Stream, Task>? Then = null);

/// <summary>
/// Accepts connections on 127.0.0.1, reads one request at a time per connection (keep-alive) and
/// answers it through the handler.
/// </summary>
public sealed class LoopbackHttp : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2? _certificate;
    private readonly Func<LoopbackRequest, CancellationToken, Task<LoopbackResponse>> _handler;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _accepting;

    public LoopbackHttp(X509Certificate2? certificate, Func<LoopbackRequest, CancellationToken, Task<LoopbackResponse>> handler)
    {
        _certificate = certificate;
        _handler = handler;
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accepting = AcceptAsync();
    }

    public int Port { get; }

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
                Stream stream = client.GetStream();
                if (_certificate is not null)
                {
                    var ssl = new SslStream(stream, false);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, _stop.Token);
                    stream = ssl;
                }
                await using (stream)
                {
                    while (await ReadAsync(stream) is { } request)
                    {
                        var response = await _handler(request, _stop.Token);
                        await WriteAsync(stream, response);
                        if (response.Then is { } then)
                        {
                            await then(stream);
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A client that goes away or refuses the certificate only ends its own connection.
            }
        }
    }

    private static async Task<LoopbackRequest?> ReadAsync(Stream stream)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            if (await stream.ReadAsync(one) == 0) return null;
            head.Add(one[0]);
            if (head.Count > 64 * 1024) return null;
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        var start = lines[0].Split(' ');
        var headers = new Dictionary<string, string>();
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
        }
        var body = new byte[headers.TryGetValue("content-length", out var length) ? int.Parse(length) : 0];
        await stream.ReadExactlyAsync(body);
        var target = start[1];
        var q = target.IndexOf('?');
        var query = new Dictionary<string, string>();
        if (q >= 0)
        {
            foreach (var pair in target[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                query[Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq])] = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
            }
        }
        return new LoopbackRequest(start[0], q < 0 ? target : target[..q], query, headers, body);
    }

    private static async Task WriteAsync(Stream stream, LoopbackResponse response)
    {
        var body = response.Json is null ? [] : Encoding.UTF8.GetBytes(response.Json);
        var text = new StringBuilder($"HTTP/1.1 {response.Status} {(response.Status < 400 ? "OK" : "Error")}\r\n");
        text.Append("Content-Length: ").Append(body.Length).Append("\r\n");
        if (response.Json is not null) text.Append("Content-Type: application/json\r\n");
        foreach (var (name, value) in response.Headers ?? new Dictionary<string, string>())
            text.Append(name).Append(": ").Append(value).Append("\r\n");
        text.Append("\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text.ToString()));
        await stream.WriteAsync(body);
        await stream.FlushAsync();
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        try { await _accepting; } catch { }
        _stop.Dispose();
    }
}
