using System.Net;
using TerminalManager.Models;

namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// Where a connection is dialled: its own host and port, or, when it names a link agent, a
/// loopback port of a tunnel to that agent. Tunnels are shared between the holders of the same
/// connection and agent, and closed when the last holder lets go. The identity host keeps pins and
/// known hosts of a linked connection apart from those of the same name reached directly.
/// </summary>
public sealed class LinkEndpointResolver
{
    private const string IdentityMark = "%link-";
    private static readonly string[] LinkTypes = ["ssh", "sftp", "ftp", "ftps", "telnet", "rdp", "vnc", "ard", "winrm", "web", "http", "https"];

    // The kinds whose client speaks SOCKS5 to the tunnel: the web tab's proxy, and the FTP
    // client, whose data connections go to ports the control connection names.
    private static readonly string[] SocksTypes = ["web", "http", "https", "ftp", "ftps"];

    private readonly IBraromexLinkTunnelSource _source;
    private readonly Func<Client, int> _catalogId;
    private readonly TimeSpan? _linger;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _open = new(StringComparer.Ordinal);

    /// <param name="source">Where tunnels are opened.</param>
    /// <param name="catalogId">The catalogue id a connection's tunnel is asked for; 0 when it has none.</param>
    /// <param name="linger">How long a tunnel nobody holds stays open for the next holder; null closes it at once.</param>
    public LinkEndpointResolver(IBraromexLinkTunnelSource source, Func<Client, int> catalogId, TimeSpan? linger = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(catalogId);
        _source = source;
        _catalogId = catalogId;
        _linger = linger;
    }

    /// <summary>The link agent a connection goes through, or null when it connects directly.</summary>
    public static string? AgentOf(Client? c) =>
        c is null || string.IsNullOrWhiteSpace(c.LinkAgentId) ? null : c.LinkAgentId.Trim();

    /// <summary>The host a connection's pins and known hosts are kept under.</summary>
    public static string IdentityHost(Client c)
    {
        ArgumentNullException.ThrowIfNull(c);
        return IdentityHost(c.Host, AgentOf(c));
    }

    /// <summary>The host itself without an agent; with one, the host marked with the agent.</summary>
    public static string IdentityHost(string host, string? agent) =>
        string.IsNullOrWhiteSpace(agent) ? host : host + IdentityMark + agent.Trim().ToLowerInvariant();

    /// <summary>The plain host of an identity host, or null when the text is not one.</summary>
    public static string? HostOfIdentity(string? identity)
    {
        var at = identity?.IndexOf(IdentityMark, StringComparison.Ordinal) ?? -1;
        return at > 0 && at + IdentityMark.Length < identity!.Length ? identity[..at] : null;
    }

    /// <summary>Whether the connection's kind can be carried by a link tunnel (serial lines and local shells cannot).</summary>
    public static bool CanGoThroughLink(Client c)
    {
        ArgumentNullException.ThrowIfNull(c);
        return LinkTypes.Contains((c.Type ?? "").Trim().ToLowerInvariant());
    }

    /// <summary>The draft names an agent that the saved connection does not have yet.</summary>
    public static bool AgentNotSaved(Client draft, Client? stored)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return AgentOf(draft) is { } agent
               && !string.Equals(agent, AgentOf(stored), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A wake-on-LAN packet cannot cross a link, so linked connections are not woken.</summary>
    public static bool SkipsWakeOnLan(Client c) => AgentOf(c) is not null;

    /// <summary>
    /// The RDP engine for a dial: the connection's own when direct; through a relay only the
    /// RenlaNia engine dials a loopback port, and null when it is not available.
    /// </summary>
    public static string? RdpEngineFor(bool relayed, string engine, bool renlaniaAvailable) =>
        !relayed ? engine : renlaniaAvailable ? "renlania" : null;

    /// <summary>
    /// SSH options dialling the tunnel while the host key is still judged for the real host, under
    /// its identity host through the tunnel's agent.
    /// </summary>
    public static SshConnectOptions Route(SshConnectOptions options, LinkEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(endpoint);
        if (!endpoint.IsRelayed) return options;
        return options with
        {
            Host = endpoint.Host,
            Port = endpoint.Port,
            HostKeyHost = IdentityHost(options.HostKeyHost ?? options.Host, endpoint.Tunnel.AgentId),
            HostKeyPort = options.HostKeyPort ?? options.Port,
        };
    }

    /// <summary>A relayed screen-sharing session asks for a media tunnel when it wants High Performance.</summary>
    public static bool WantsMediaTunnel(ArdOptions options, LinkEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(endpoint);
        return endpoint.IsRelayed && options.PreferHighPerformance;
    }

    /// <summary>The screen-sharing options of a dial: High Performance stays only where its media can travel.</summary>
    public static ArdOptions ArdOptionsFor(ArdOptions options, LinkEndpoint endpoint, LinkEndpoint? media)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(endpoint);
        var copy = options.Clone();
        if (endpoint.IsRelayed && media is null) copy.PreferHighPerformance = false;
        return copy;
    }

    /// <summary>The loopback address the media of a High Performance session is sent to, or null without a media tunnel.</summary>
    public static IPEndPoint? MediaEndpointOf(LinkEndpoint? media) =>
        media is null ? null : new IPEndPoint(IPAddress.Loopback, media.Port);

    /// <summary>
    /// The endpoint to dial for the connection: its own host without an agent, else a held
    /// tunnel (SOCKS for web pages and FTP). Every endpoint returned is disposed by its holder.
    /// </summary>
    public Task<LinkEndpoint> ResolveAsync(Client c, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (AgentOf(c) is null) return Task.FromResult(new LinkEndpoint(c.Host, c.Port, null));
        var socks = SocksTypes.Contains((c.Type ?? "").Trim().ToLowerInvariant());
        return HoldAsync(c, socks ? "socks" : "tcp", ct);
    }

    /// <summary>A datagram tunnel to the connection's agent for High Performance media.</summary>
    public Task<LinkEndpoint> ResolveMediaAsync(Client c, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(c);
        if (AgentOf(c) is null) throw new BraromexLinkException(BraromexLinkFailure.AgentUnknown);
        return HoldAsync(c, "udp", ct);
    }

    private async Task<LinkEndpoint> HoldAsync(Client c, string kind, CancellationToken ct)
    {
        var agent = AgentOf(c)!;
        if (!CanGoThroughLink(c)) throw new BraromexLinkException(BraromexLinkFailure.NotSupported, c.Type);
        if (c.SshJumpHostId is > 0 || !string.IsNullOrWhiteSpace(c.Rdp?.GatewayHost))
            throw new BraromexLinkException(BraromexLinkFailure.TwoRoutes);
        var connection = _catalogId(c);
        if (connection <= 0) throw new BraromexLinkException(BraromexLinkFailure.NotSaved);

        var key = _source.Scope + "|" + kind + "|" + connection + "|" + agent.ToLowerInvariant();
        Entry entry;
        lock (_gate)
        {
            if (!_open.TryGetValue(key, out entry!) || entry.Failed || entry.Tunnel is { IsCompleted: true } t
                && t.Result.IsClosed)
            {
                entry = new Entry(key, kind switch
                {
                    "socks" => _source.OpenSocksTunnelAsync(connection, agent, CancellationToken.None),
                    "udp" => _source.OpenUdpTunnelAsync(connection, agent, CancellationToken.None),
                    _ => _source.OpenTunnelAsync(connection, agent, CancellationToken.None),
                });
                _open[key] = entry;
            }
            entry.Holds++;
            entry.Lingering?.Dispose();
            entry.Lingering = null;
        }
        BraromexLinkTunnel tunnel;
        try
        {
            tunnel = await entry.Tunnel.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            if (e is not OperationCanceledException) entry.Failed = true;
            Release(entry);
            throw;
        }
        return new LinkEndpoint(IPAddress.Loopback.ToString(), tunnel.LocalPort, tunnel)
            .WithHold(() => Release(entry), () => Share(entry), () => Invalidate(entry));
    }

    private Action Share(Entry entry)
    {
        lock (_gate) entry.Holds++;
        var once = 0;
        return () => { if (Interlocked.Exchange(ref once, 1) == 0) Release(entry); };
    }

    private void Invalidate(Entry entry)
    {
        lock (_gate)
        {
            if (_open.TryGetValue(entry.Key, out var current) && ReferenceEquals(current, entry)) _open.Remove(entry.Key);
            entry.Failed = true;
        }
    }

    private void Release(Entry entry)
    {
        lock (_gate)
        {
            if (--entry.Holds > 0) return;
            if (_linger is { } linger && !entry.Failed && entry.Tunnel.IsCompletedSuccessfully)
            {
                entry.Lingering = new Timer(_ => Close(entry), null, linger, Timeout.InfiniteTimeSpan);
                return;
            }
        }
        Close(entry);
    }

    private void Close(Entry entry)
    {
        lock (_gate)
        {
            if (entry.Holds > 0) return;
            entry.Lingering?.Dispose();
            entry.Lingering = null;
            if (_open.TryGetValue(entry.Key, out var current) && ReferenceEquals(current, entry)) _open.Remove(entry.Key);
        }
        // A tunnel still opening is closed once it arrives.
        _ = entry.Tunnel.ContinueWith(t => t.Result.Dispose(), CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    private sealed class Entry(string key, Task<BraromexLinkTunnel> tunnel)
    {
        public string Key { get; } = key;
        public Task<BraromexLinkTunnel> Tunnel { get; } = tunnel;
        public int Holds { get; set; }
        public bool Failed { get; set; }
        public Timer? Lingering { get; set; }
    }
}
