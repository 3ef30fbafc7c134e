using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// Flattens text for a dialog: invisible format characters are dropped, line
/// breaks and control characters collapse into single spaces, and the result
/// is capped at <see cref="MaxLength"/> characters.
/// </summary>
public static class BraromexLinkText
{
    /// <summary>Longest text Clean returns, ellipsis included.</summary>
    public const int MaxLength = 200;

    /// <summary>$"" if nothing intelligible is left.</summary>
    public static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        // Capacity is capped near MaxLength, so a very long input does not pre-allocate its full
        // length.
        var sb = new StringBuilder(Math.Min(text.Length, MaxLength + 8));
        var space = false;
        foreach (var ch in text)
        {
            var cat = char.GetUnicodeCategory(ch);
            // Format chars are dropped without setting the space flag, so text on either side of
            // them joins directly.
            if (cat == System.Globalization.UnicodeCategory.Format)
                continue;                          // ZWJ/bidi/ZWSP: invisible
            if (cat is
                System.Globalization.UnicodeCategory.Control
                or System.Globalization.UnicodeCategory.LineSeparator
                or System.Globalization.UnicodeCategory.ParagraphSeparator)
            {
                space = true;                      // line breaks and controls: whitespace
                continue;
            }
            // The space is added only before the next visible char and only after some content. A
            // run of controls becomes one space, and leading controls add nothing.
            if (space && sb.Length > 0)
                sb.Append(' ');
            space = false;
            sb.Append(ch);
        }

        // Trim also removes ordinary leading and trailing spaces that were copied as visible
        // chars.
        var s = sb.ToString().Trim();
        if (s.Length <= MaxLength)
            return s;
        var cut = MaxLength - 1;
        // With MaxLength 200, cut starts at 199, so s[198] is the last kept char. If it opens a
        // surrogate pair, it is dropped too, giving 198 chars plus the ellipsis. The result
        // therefore never exceeds 200.
        if (char.IsHighSurrogate(s[cut - 1]))
            cut--;                                 // never split a pair
        return s.Substring(0, cut) + "…";
    }
}

/// <summary>
/// One <c>BL.dll</c> tunnel: a loopback listener the caller dials instead of
/// the agent, with that agent admitted at the relay. Disposing it frees the
/// native half and the agent's grants; everything it returned goes stale.
/// </summary>
public sealed class BraromexLinkTunnel : IDisposable
{
    private readonly IBraromexLinkNative _native;
    private readonly Action<BraromexLinkTunnel> _onClosed;
    private nint _handle;
    private bool _closed;
    private volatile BraromexCloudApiException _lastRefusal;

    private readonly object _gate = new();

    internal BraromexLinkTunnel(IBraromexLinkNative native, string agentId, Action<BraromexLinkTunnel> onClosed)
    {
        _native = native;
        AgentId = agentId;
        _onClosed = onClosed;
    }

    public string AgentId { get; }
    public bool IsClosed => _closed;

    /// <summary>The loopback port to dial in the agent's place.</summary>
    public int LocalPort { get; private set; }

    /// <summary>
    /// What the cloud last refused this tunnel afterwards. The native half only
    /// says "admitted or not" as a string; this carries the category and the
    /// server-chosen text.
    /// </summary>
    public BraromexCloudApiException LastPassRefusal
    {
        get => _lastRefusal;
        internal set => _lastRefusal = value;
    }

    /// <summary>Keeps the native pass-request callback rooted while the tunnel runs.</summary>
    internal BraromexLinkPassCallback Callback { get; set; }

    public string LastError
    {
        get
        {
            // Returns null once closed or before Opened, so a freed native handle is never
            // queried.
            lock (_gate)
                return _closed || _handle == nint.Zero ? null : _native.TunnelLastError(_handle);
        }
    }

    internal void Opened(nint handle, int port)
    {
        lock (_gate)
        {
            _handle = handle;
            LocalPort = port;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_closed)
                return;
            _closed = true;
            if (_handle != nint.Zero)
                _native.TunnelClose(_handle);
            // Only the first 12 chars of the agent id are logged.
            AppLog.Write("bursulink", $"tunnel closed (agent {(AgentId.Length > 12 ? AgentId[..12] : AgentId)}, 127.0.0.1:{LocalPort})");
            _handle = nint.Zero;
            // Keeps the pass callback reachable until after TunnelClose, so native code never
            // calls into a collected delegate.
            GC.KeepAlive(Callback);
            Callback = null;
        }
        // Runs outside _gate, so the owner's cleanup never executes while this tunnel's lock is
        // held.
        _onClosed(this);
    }
}

/// <summary>What Browser Mode must send one agent's web traffic through.</summary>
public sealed record BraromexLinkWebProxyRule(string PacScriptUrl, string Server, string Bypass)
{
    /// <summary>True when every request goes through the agent rather than only some.</summary>
    public bool ProxyEverything => Server != null;
}

/// <summary>
/// Decides how a page tab reaches those hosts. Gateway mode carries every
/// destination through the agent; otherwise only the requested host goes
/// through it and everything else is direct. A host Chromium reserves for
/// itself (localhost, *.localhost, loopback literals, link-local literals)
/// also gets the proxy-everything rule with loopback bypassed.
/// </summary>
public static class BraromexLinkWebProxy
{
    private static string AsciiHost(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
            return "";
        try
        {
            // IdnHost yields the punycode form. The brackets are stripped so an IPv6 literal
            // parses in BrowserBypasses.
            return u.IdnHost.Trim('[', ']').ToLowerInvariant();
        }
        catch (UriFormatException)
        {
            // An IdnHost failure is treated like an unparseable URL: the empty host leads to proxy
            // everything.
            return "";
        }
    }

    public static BraromexLinkWebProxyRule For(int socksPort, string url, string agentMode)
    {
        var server = "socks5://127.0.0.1:" + socksPort;
        var host = AsciiHost(url);
        // Gateway mode, a URL without a usable host, or a host Chromium reserves for itself all
        // fall back to proxy everything, with loopback exempt.
        if (string.Equals(agentMode, "gateway", StringComparison.OrdinalIgnoreCase)
            || host.Length == 0
            || BrowserBypasses(host))
            return new BraromexLinkWebProxyRule(null, server, "<-loopback>");

        // Serialize turns the host into a quoted, escaped JavaScript string literal. AsciiHost
        // already lowercased it, so it matches host.toLowerCase().
        var pac = "function FindProxyForURL(url, host) { return host.toLowerCase() === "
                  + System.Text.Json.JsonSerializer.Serialize(host)
                  + " ? \"SOCKS5 127.0.0.1:" + socksPort + "\" : \"DIRECT\"; }";
        // Base64 in a data URL keeps quotes and spaces of the script out of the command line
        // argument.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(pac));
        return new BraromexLinkWebProxyRule("data:application/x-ns-proxy-autoconfig;base64," + encoded, null, null);
    }

    /// <summary>
    /// Arguments for a DEDICATED web-tab Chromium. Only those go through
    /// <see cref="Terminal.TerminalHostWindow.EnsureWebBrowserReady"/>: it
    /// creates one more runtime environment per BrowserRuntimeArgsChanged and
    /// every environment owns its own GPU/network subprocesses, so routing the
    /// SHARED host through this would spawn that set once per distinct account.
    /// </summary>
    public static string BrowserArguments(BraromexLinkWebProxyRule rule)
    {
        if (rule.PacScriptUrl != null)
            return "--proxy-pac-url=" + rule.PacScriptUrl;
        return "--proxy-server=" + rule.Server
               + " --proxy-bypass-list=" + rule.Bypass
               // WebRTC often discovers addresses through UDP even after TCP web traffic
               // has been routed through the agent. Binary-only BL.dll cannot carry that
               // UDP, and a direct ICE candidate would expose the controller outside the
               // tunnel, so disable non-proxied UDP globally in transparent mode.
               + " --force-webrtc-ip-handling-policy=disable_non_proxied_udp";
    }

    /// <summary>
    /// Profile per catalog row and agent. An agent id of 64 lowercase hex
    /// characters is used as it is; anything else is replaced by a prefixed
    /// hash, so raw text never names a directory or an option.
    /// </summary>
    public static string ProfileName(int catalogId, string agentId)
    {
        var id = agentId ?? "";
        // A 64-char lowercase hex id is kept as is. Anything else, including null, becomes "x"
        // plus the first 16 lowercase hex digits of its SHA-256. For example, catalog 7 yields
        // "7-x" followed by 16 hex digits, 19 chars after "7-" in total.
        return catalogId + "-" + (id.Length == 64
                                  && id.All(ch => (ch is >= '0' and <= '9') || (ch is >= 'a' and <= 'f'))
                                     ? id
                                     : "x" + Convert.ToHexString(
                                           System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..16]
                                           .ToLowerInvariant());
    }

    private static bool BrowserBypasses(string host)
    {
        // A trailing root dot ("localhost.") must match the same as "localhost".
        host = host.TrimEnd('.');
        if (host is "localhost" or "loopback" || host.EndsWith(".localhost", StringComparison.Ordinal))
            return true;
        if (!IPAddress.TryParse(host, out var ip))
            return false;
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal)
            return true;
        var b = ip.GetAddressBytes();
        return b.Length == 4 && b[0] == 169 && b[1] == 254;
    }
}

/// <summary>
/// Browser arguments for one <b>web tab</b>: the host's route plus red-side
/// DNS discipline. BL.dll tunnels TCP only, so Chromium's asynchronous DNS
/// would otherwise resolve names on the user's side and leak every visited
/// hostname there. When everything is proxied, all host resolution except
/// loopback is refused locally, and QUIC is turned off. Scoped to web tabs:
/// SSH and the BraromexUI console on the same Chromium keep their own
/// DNS/WebSocket semantics.
/// </summary>
public static class BraromexLinkWebTabArguments
{
    public static string For(BraromexLinkWebProxyRule rule)
    {
        // QUIC runs over UDP, which the tunnel does not carry, so it is disabled for both rule
        // kinds.
        const string suffix = " --disable-quic";
        if (rule.ProxyEverything)
            return BraromexLinkWebProxy.BrowserArguments(rule) + suffix
                   + " --host-resolver-rules=\"MAP * ~NOTFOUND , EXCLUDE 127.0.0.1\"";
        return BraromexLinkWebProxy.BrowserArguments(rule) + suffix;
    }
}

public interface IBraromexLinkNative
{
    /// <summary>Why this build cannot reach the Cloud, or $"" if it can.</summary>
    string UnavailableReason { get; }

    string GenerateSecret();
    nint ClientNew(string secretHex, string relayUrlsJson, out string error);
    string ClientNodeId(nint client);

    /// <param name="callback">Called per pass attempt to ask whether to admit.</param>
    nint TunnelOpen(
        nint client,
        string agentIdHex,
        string homeRelay,
        BraromexLinkPassCallback callback,
        nint ctx,
        int timeoutMs,
        out ushort port,
        out string error);

    string TunnelLastError(nint tunnel);
    void TunnelClose(nint tunnel);
    void ClientFree(nint client);

    /// <summary>Loopback SOCKS5 endpoint in one tunnel; unavailable unless a build provides it.</summary>
    nint TunnelOpenSocks(nint client, string agentIdHex, string homeRelay, BraromexLinkPassCallback callback,
        nint ctx, int timeoutMs, out ushort port, out string error)
    {
        // The default reports failure through a zero handle, port 0 and an error text instead of
        // throwing.
        port = 0;
        error = "socks tunnels are not available";
        return nint.Zero;
    }

    /// <summary>Loopback UDP endpoint in one tunnel; unavailable unless a build provides it.</summary>
    nint TunnelOpenUdp(nint client, string agentIdHex, string homeRelay, BraromexLinkPassCallback callback,
        nint ctx, int timeoutMs, out ushort port, out string error)
    {
        port = 0;
        error = "udp tunnels are not available";
        return nint.Zero;
    }
}

/// <summary>
/// Where telemetry tunnels come from. The one production implementation wraps
/// the SESSION rather than a transport handle, so a renewal or refresh between
/// two calls cannot make the winner close the loser's identity - there is no
/// handle for either of them to hold.
/// </summary>
public interface IBraromexLinkTunnelSource
{
    /// <summary>What tells two sessions apart; never the secrets themselves.</summary>
    string Scope { get; }

    /// <summary>One loopback port that carries exactly <paramref name="agentId"/>.</summary>
    Task<BraromexLinkTunnel> OpenTunnelAsync(int connectionId, string agentId, CancellationToken ct);

    /// <summary>One loopback SOCKS5 endpoint that carries exactly <paramref name="agentId"/>.</summary>
    Task<BraromexLinkTunnel> OpenSocksTunnelAsync(int connectionId, string agentId, CancellationToken ct)
        => Task.FromException<BraromexLinkTunnel>(
            new BraromexLinkException(BraromexLinkFailure.NotSupported, "socks"));

    /// <summary>One loopback datagram endpoint that carries exactly <paramref name="agentId"/>.</summary>
    Task<BraromexLinkTunnel> OpenUdpTunnelAsync(int connectionId, string agentId, CancellationToken ct)
        => Task.FromException<BraromexLinkTunnel>(
            new BraromexLinkException(BraromexLinkFailure.NotSupported, "udp"));
}

/// <summary>What an agent picker fills from: why it cannot, or how to fetch the list.</summary>
public sealed record BraromexLinkAgentSource(string UnavailableReason, Func<Task<BraromexLinkAgentsBrief>> Load);

/// <summary>Opens tunnels through one session for the database the callback names.</summary>
public sealed class SessionTunnelSource(BraromexLinkSession session, Func<long> databaseId)
    : IBraromexLinkTunnelSource
{
    /// <summary>
    /// databaseId is read on every access, so Scope follows the current database rather than the
    /// one at construction.
    /// </summary>
    public string Scope => "bursucloud:" + databaseId() + "|" + session.AccountKey;

    public Task<BraromexLinkTunnel> OpenTunnelAsync(int connectionId, string agentId, CancellationToken ct)
        => session.OpenTunnelAsync(databaseId(), connectionId, agentId, ct);

    public Task<BraromexLinkTunnel> OpenSocksTunnelAsync(int connectionId, string agentId, CancellationToken ct)
        => session.OpenSocksTunnelAsync(databaseId(), connectionId, agentId, ct);

    public Task<BraromexLinkTunnel> OpenUdpTunnelAsync(int connectionId, string agentId, CancellationToken ct)
        => session.OpenUdpTunnelAsync(databaseId(), connectionId, agentId, ct);
}

/// <summary>
/// Where a consumer reaches one agent for the next few seconds: its own
/// loopback (<see cref="Tunnel"/> non-null) or the address it already has.
/// </summary>
public sealed record LinkEndpoint(string Host, int Port, BraromexLinkTunnel Tunnel) : IDisposable
{
    private Action _release;
    private Func<Action> _share;
    private Action _invalidate;

    /// <summary>
    /// Overwrites any earlier hold, so it is meant to be called once, on a fresh endpoint.
    /// </summary>
    internal LinkEndpoint WithHold(Action release, Func<Action> share, Action invalidate)
    {
        _release = release;
        _share = share;
        _invalidate = invalidate;
        return this;
    }

    public bool IsRelayed => Tunnel != null;

    /// <summary>One owner; the reservation moves and whoever outlives the source disposes it.</summary>
    public LinkEndpoint Detach()
    {
        var copy = new LinkEndpoint(Host, Port, Tunnel);
        // The release moves to the copy, so a later Dispose of this source finds null and does
        // nothing.
        var release = Interlocked.Exchange(ref _release, null);
        if (release != null)
            copy.WithHold(release, _share, _invalidate);
        return copy;
    }

    /// <summary>A second hold on the same material; every holder releases its own.</summary>
    public LinkEndpoint Share()
    {
        var copy = new LinkEndpoint(Host, Port, Tunnel);
        // If _share is missing or returns null, the copy carries no hold and its Dispose does
        // nothing.
        var extra = _share?.Invoke();
        if (extra != null)
            copy.WithHold(extra, _share, _invalidate);
        return copy;
    }

    public void Invalidate() => _invalidate?.Invoke();

    /// <summary>
    /// Interlocked.Exchange means the release runs at most once, even with repeated or concurrent
    /// Dispose calls.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
