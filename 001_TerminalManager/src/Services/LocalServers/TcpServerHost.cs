using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services.LocalServers;

/// <summary>
/// The TCP side the FTP, SFTP and HTTP hosts share: a listener on the options' address and port,
/// an accept loop that hands each client to <see cref="ServeAsync"/> (a client past
/// <see cref="LocalServerDefaults.MaxClients"/> is refused instead), the open sessions ended on
/// stop, and the host's events.
/// </summary>
public abstract class TcpServerHost(LocalServerOptions options, LocalServerKind kind, Action<LocalServerEvent> onEvent) : ILocalServerHost
{
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _open = new();
    private TcpListener? _listener;
    private Task? _accepting;

    /// <summary>Cancelled when the server stops.</summary>
    protected CancellationToken Stopping => _stop.Token;

    public virtual Task StartAsync(CancellationToken ct)
    {
        var address = IPAddress.TryParse(options.BindAddress, out var a) ? a : IPAddress.Any;
        _listener = new TcpListener(address, options.Port);
        _listener.Start();
        _accepting = Task.Run(AcceptLoopAsync);
        Raise(LocalServerEventCode.Started, detail: _listener.LocalEndpoint.ToString());
        return Task.CompletedTask;
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false); }
            catch (Exception) { return; }
            bool full = _open.Count >= LocalServerDefaults.MaxClients;
            _open[client] = 0;
            _ = Task.Run(async () =>
                {
                    try
                    {
                        if (!full) await ServeAsync(client).ConfigureAwait(false);
                        else
                        {
                            Raise(LocalServerEventCode.TooManyClients, Peer(client));
                            await RefuseAsync(client).ConfigureAwait(false);
                        }
                    }
                    catch (Exception) { }
                    finally { _open.TryRemove(client, out _); client.Dispose(); }
                });
        }
    }

    /// <summary>One client's session, until it ends or the server stops.</summary>
    protected abstract Task ServeAsync(TcpClient client);

    /// <summary>What a client past the limit is told before it is closed (nothing by default).</summary>
    protected virtual Task RefuseAsync(TcpClient client) => Task.CompletedTask;

    protected static string Peer(TcpClient client) => (client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";

    protected void Raise(LocalServerEventCode code, string? client = null, string? file = null, long bytes = 0, string? detail = null)
    {
        try { onEvent(new LocalServerEvent(DateTimeOffset.UtcNow, kind, code, client, file, bytes, detail)); }
        catch (Exception) { }
    }

    public async Task StopAsync()
    {
        _stop.Cancel();
        _listener?.Stop();
        // The sessions end with the server.
        foreach (var client in _open.Keys) try { client.Client.Shutdown(SocketShutdown.Both); client.Dispose(); } catch (Exception) { }
        if (_accepting != null)
        {
            await _accepting.ConfigureAwait(false);
            Raise(LocalServerEventCode.Stopped);
        }
    }

    public virtual async ValueTask DisposeAsync()
    {
        if (!_stop.IsCancellationRequested) await StopAsync().ConfigureAwait(false);
        _listener?.Dispose();
        _stop.Dispose();
    }
}
