using System.Globalization;
using System.Text.Json;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>The pin store of <see cref="ConnectionRoutingPins"/>: routes and command-after-login answers per connection.</summary>
public static partial class ConnectionRoutingPins
{
    /// <summary>The security vocabulary <see cref="Of"/> writes; a pin with another one is adopted at its next match.</summary>
    private const int CurrentSecurityRules = 2;

    private static readonly object Gate = new();
    private static Store? _cache;
    private static string? _cachePath;

    private static string StorePath => RealProfileGuard.Check(ProfilePaths.In("connection_routing_pins.json"));

    private sealed class Store
    {
        public Dictionary<string, ConnectionRouting> Routes { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> StartupCommands { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>The key a connection's pins are stored under: its stable uid, else its number.</summary>
    public static string PinKey(Client c)
        => string.IsNullOrWhiteSpace(c.Uid) ? "id:" + c.Id.ToString(CultureInfo.InvariantCulture) : "uid:" + c.Uid.Trim();

    /// <summary>The route <paramref name="c"/> takes now.</summary>
    public static ConnectionRouting Of(Client c)
    {
        string type = (c.Type ?? "").Trim().ToLowerInvariant();
        string? gateway = type == "rdp" && !string.IsNullOrWhiteSpace(c.Rdp?.GatewayHost) ? c.Rdp!.GatewayHost : null;
        string security = SecurityOf(c, type);
        return new ConnectionRouting
        {
            Host = (c.Host ?? "").Trim().ToLowerInvariant(),
            Port = c.Port,
            CredentialId = c.CredentialId,
            JumpHostId = c.SshJumpHostId,
            GatewayHost = gateway?.Trim().ToLowerInvariant(),
            Type = type,
            Security = security,
            SecurityRules = CurrentSecurityRules,
            // What a pin written before the rules were numbered holds for the same connection:
            // the switches without the RDP level and the gateway as typed.
            SecurityVocabulary1 = string.Join(';', security.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Where(s => !s.StartsWith("rdp-auth=", StringComparison.Ordinal))),
            GatewayHostVocabulary1 = gateway,
            LinkAgentId = string.IsNullOrWhiteSpace(c.LinkAgentId) ? null : c.LinkAgentId.Trim(),
        };
    }

    private static string SecurityOf(Client c, string type)
    {
        var switches = new List<string>();
        var p = c.Protocol;
        switch (type)
        {
            case "rdp":
                switches.Add("rdp-auth=" + (c.Rdp?.AuthLevel ?? 2).ToString(CultureInfo.InvariantCulture));
                break;
            case "ftp":
            case "ftps":
                switches.Add("ftp-tls=" + FtpOptions.EffectiveTlsMode(p?.Ftp.TlsMode, c.Port, type));
                if (p?.Ftp.IgnoreCertErrors == true) switches.Add("ignore-cert");
                break;
            case "vnc":
                switches.Add("vnc-encryption=" + (p?.Vnc.Encryption ?? "prefer").Trim().ToLowerInvariant());
                break;
            case "winrm":
                switches.Add("winrm-tls=" + (WinRmOptions.UsesTls(p?.WinRm.UseTls ?? false, c.Port) ? "on" : "off"));
                if (p?.WinRm.IgnoreCertErrors == true) switches.Add("ignore-cert");
                break;
            case "web":
            case "http":
            case "https":
                if (p?.Web.IgnoreCertErrors == true) switches.Add("ignore-cert");
                break;
        }
        return string.Join(';', switches);
    }

    /// <summary>The pinned route, or null when none is pinned.</summary>
    public static ConnectionRouting? Get(string key)
    {
        lock (Gate) return Load().Routes.TryGetValue(key, out var r) ? r : null;
    }

    /// <summary>Pins <paramref name="routing"/> for <paramref name="key"/>, replacing any earlier pin.</summary>
    public static void Pin(string key, ConnectionRouting routing)
    {
        lock (Gate)
        {
            Load().Routes[key] = routing;
            Persist();
        }
    }

    /// <summary>What differs between the pinned route and the route now; a pin of the older
    /// vocabulary is read in that vocabulary.</summary>
    public static RoutingChangeKind Compare(ConnectionRouting pinned, ConnectionRouting now)
    {
        bool older = NeedsAdoption(pinned);
        var kind = RoutingChangeKind.None;
        if (!string.Equals(pinned.Host, now.Host, StringComparison.OrdinalIgnoreCase) || pinned.Port != now.Port)
            kind |= RoutingChangeKind.Address;
        if (pinned.CredentialId != now.CredentialId) kind |= RoutingChangeKind.Credential;
        if (pinned.JumpHostId != now.JumpHostId) kind |= RoutingChangeKind.JumpHost;
        string? gatewayNow = older ? now.GatewayHostVocabulary1 : now.GatewayHost;
        if (!string.Equals(Blank(pinned.GatewayHost), Blank(gatewayNow), StringComparison.Ordinal))
            kind |= RoutingChangeKind.Gateway;
        if (!string.Equals(Blank(pinned.Type), Blank(now.Type), StringComparison.OrdinalIgnoreCase))
            kind |= RoutingChangeKind.Type;
        string? securityNow = older ? now.SecurityVocabulary1 : now.Security;
        if (!string.Equals(Blank(pinned.Security), Blank(securityNow), StringComparison.Ordinal))
            kind |= RoutingChangeKind.Security;
        if (!string.Equals(Blank(pinned.LinkAgentId), Blank(now.LinkAgentId), StringComparison.OrdinalIgnoreCase))
            kind |= RoutingChangeKind.LinkAgent;
        return kind;
    }

    /// <summary>Whether the pin was written in an older vocabulary and should be re-pinned at its next match.</summary>
    public static bool NeedsAdoption(ConnectionRouting pinned) => pinned.SecurityRules != CurrentSecurityRules;

    /// <summary>
    /// The connection first, then each jump host it goes through, as <paramref name="lookup"/>
    /// finds them; stops at a missing row or a loop.
    /// </summary>
    public static IReadOnlyList<Client> RoutingChain(Client c, Func<int, Client?> lookup)
    {
        var chain = new List<Client> { c };
        var seen = new HashSet<int> { c.Id };
        for (var next = c.SshJumpHostId; next is int id && seen.Add(id);)
        {
            var hop = lookup(id);
            if (hop is null) break;
            chain.Add(hop);
            next = hop.SshJumpHostId;
        }
        return chain;
    }

    /// <summary>The pinned answer about the command after login (see <see cref="SshStartupConsent"/>).</summary>
    public static string? GetStartupCommandPin(string key)
    {
        lock (Gate) return Load().StartupCommands.TryGetValue(key, out var pin) ? pin : null;
    }

    public static void SetStartupCommandPin(string key, string pin)
    {
        lock (Gate)
        {
            Load().StartupCommands[key] = pin;
            Persist();
        }
    }

    public static void ForgetAllStartupCommandPins()
    {
        lock (Gate)
        {
            Load().StartupCommands.Clear();
            Persist();
        }
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static Store Load()
    {
        var path = StorePath;
        if (_cache is not null && string.Equals(_cachePath, path, StringComparison.OrdinalIgnoreCase)) return _cache;
        _cache = null;
        _cachePath = path;
        try
        {
            if (File.Exists(path) && CryptoService.TryUnprotectLocal(File.ReadAllText(path), out var json) && !string.IsNullOrEmpty(json))
                _cache = JsonSerializer.Deserialize<Store>(json);
        }
        catch (Exception)
        {
            // An unreadable store starts empty: every route is pinned anew at its next connect.
        }
        return _cache ??= new Store();
    }

    private static void Persist()
    {
        try
        {
            var path = StorePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, CryptoService.ProtectForCurrentWindowsUser(JsonSerializer.Serialize(_cache)));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception)
        {
            // A pin that can't be written is asked about again next time; the connection goes on.
        }
    }
}
