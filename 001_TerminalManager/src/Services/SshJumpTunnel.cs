using System.Threading;
using Renci.SshNet;

namespace TerminalManager.Services;

/// <summary>
/// A connection to a jump host with a local port forwarded through it to the real target. The
/// session then connects to <see cref="LocalHost"/>:<see cref="LocalPort"/>. A jump host may
/// itself sit behind another; each hop is opened the same way.
/// </summary>
public sealed class SshJumpTunnel : IDisposable
{
    private readonly SshJumpTunnel? _inner;
    private readonly SshClient _client;
    private readonly ForwardedPortLocal _port;
    private int _failed;

    private SshJumpTunnel(SshJumpTunnel? inner, SshClient client, ForwardedPortLocal port)
    {
        _inner = inner;
        _client = client;
        _port = port;
        _client.ErrorOccurred += (_, e) => Fail(e.Exception);
        _port.Exception += (_, e) => Fail(e.Exception);
        if (_inner != null) _inner.Failed += Fail;
    }

    /// <summary>Where the tunnel listens on this machine.</summary>
    public string LocalHost => "127.0.0.1";

    public uint LocalPort => _port.BoundPort;

    /// <summary>Raised once when the hop's connection or its forward fails.</summary>
    public event Action<Exception>? Failed;

    /// <summary>
    /// Opens the tunnel to <paramref name="opt"/>'s host through its jump host, or returns null when
    /// it has none. Blocks until the hop is signed in.
    /// </summary>
    public static SshJumpTunnel? Open(SshConnectOptions opt, CancellationToken ct)
    {
        var hop = opt.JumpHost;
        if (hop is null) return null;

        // The hop's own jump host first; the hop is then reached through it.
        var inner = Open(hop, ct);
        var target = inner is null ? hop : hop with
        {
            Host = inner.LocalHost,
            Port = (int)inner.LocalPort,
            HostKeyHost = hop.HostKeyHost ?? hop.Host,
            HostKeyPort = hop.HostKeyPort ?? hop.Port,
            JumpHost = null,
        };
        SshClient? client = null;
        try
        {
            client = new SshClient(SshConnectionFactory.BuildConnectionInfo(target));
            client.KeepAliveInterval = hop.KeepAliveSeconds > 0 ? TimeSpan.FromSeconds(hop.KeepAliveSeconds) : Timeout.InfiniteTimeSpan;
            SshConnectionFactory.ConnectAsync(client, target, ct).GetAwaiter().GetResult();
            var port = new ForwardedPortLocal("127.0.0.1", 0, opt.Host, (uint)opt.Port);
            client.AddForwardedPort(port);
            port.Start();
            return new SshJumpTunnel(inner, client, port);
        }
        catch
        {
            try { client?.Dispose(); } catch { }
            inner?.Dispose();
            throw;
        }
    }

    private void Fail(Exception ex)
    {
        if (Interlocked.Exchange(ref _failed, 1) == 0) Failed?.Invoke(ex);
    }

    public void Dispose()
    {
        // The end of the tunnel is this process's own doing, not a failure.
        Interlocked.Exchange(ref _failed, 1);
        try { if (_port.IsStarted) _port.Stop(); } catch { }
        try { _client.Disconnect(); } catch { }
        try { _client.Dispose(); } catch { }
        _inner?.Dispose();
    }
}
