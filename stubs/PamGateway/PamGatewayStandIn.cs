// Stands in for the PAM access gateway's HTTPS JSON API (/api/v1/...) on 127.0.0.1, with a throw-away certificate.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.PamGateway;

/// <summary>
/// A small gateway: users with a password and an optional second factor, a catalogue of folders,
/// servers and accounts, tickets to the legs it is told about (each tracked until it ends),
/// requests that approvers decide under each account's rules, and break glass. Bodies are
/// camelCase JSON; the token travels in the X-PAM-Token header.
/// </summary>
public sealed class PamGatewayStandIn : IAsyncDisposable
{
    public const string TicketUser = "braromex-ticket";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly LoopbackHttp _http;
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Password, string? Code)> _users = new();
    private readonly Dictionary<string, string> _challenges = new();
    private readonly Dictionary<string, string> _tokens = new();
    private readonly List<Folder> _folders = new();
    private readonly List<Server> _servers = new();
    private readonly Dictionary<string, HashSet<Guid>> _closed = new();
    private readonly Dictionary<string, HashSet<(Guid, Guid)>> _favourites = new();
    private readonly Dictionary<Guid, Request> _requests = new();
    private readonly Dictionary<Guid, IssuedTicket> _tickets = new();
    private long _numbers;

    private PamGatewayStandIn()
    {
        Certificate = SelfSignedCertificate.ForLoopback("pam-gateway");
        _http = new LoopbackHttp(Certificate, HandleAsync);
    }

    public static PamGatewayStandIn Start() => new();

    public X509Certificate2 Certificate { get; }

    public int Port => _http.Port;

    /// <summary>Where SSH tickets lead; Presents is the leg's host key (SHA256:...).</summary>
    public Leg? SshLeg { get; set; }

    /// <summary>Where RDP tickets lead; Presents is the fingerprint of the leg's certificate.</summary>
    public Leg? RdpLeg { get; set; }

    /// <summary>Where VNC tickets lead; Presents is the SHA-256 of the leg's TLS key, lower-case hex.</summary>
    public Leg? VncLeg { get; set; }

    /// <summary>Where database passes lead; Presents is the SHA-256 of the leg's TLS key, hex.</summary>
    public Leg? DbLeg { get; set; }

    /// <summary>
    /// The folder the legs take the tickets they accept from: each running ticket is a file there,
    /// named by the lower-case hex SHA-256 of its text, removed when the ticket ends.
    /// </summary>
    public string? TicketFolder { get; set; }

    /// <summary>Where web tickets lead: the relay.</summary>
    public PamRelayStandIn? Relay { get; set; }

    public void AddUser(string login, string password, string? mfaCode = null)
    {
        lock (_gate) _users[login] = (password, mfaCode);
    }

    public Guid AddFolder(string name, Guid? parent = null)
    {
        var folder = new Folder(Guid.NewGuid(), parent, name);
        lock (_gate) _folders.Add(folder);
        return folder.Id;
    }

    /// <summary>
    /// A server with one account; the account may be reached only through a request when it is
    /// requestable and not granted, under its rules (the defaults when none are given). A web
    /// server's start URL is where its relay session begins.
    /// </summary>
    public (Guid Server, Guid Account) AddServer(string name, Guid? folder, string protocol, string account,
        string files = "both", bool requestable = false, bool granted = true, bool breakGlass = false,
        RequestRules? rules = null, string? startUrl = null)
    {
        var server = new Server(Guid.NewGuid(), name, folder, protocol,
            new Account(Guid.NewGuid(), account, files, requestable, granted, breakGlass, null, rules ?? new RequestRules()), startUrl);
        lock (_gate) _servers.Add(server);
        return (server.Id, server.Account.Id);
    }

    /// <summary>
    /// One approver's yes to a pending request: once its account's quorum is reached it is granted
    /// from now for its minutes, and the account is open until the grant ends.
    /// </summary>
    public void Approve(Guid request)
    {
        lock (_gate)
        {
            var r = _requests[request];
            r.Approvals++;
            if (r.Approvals >= r.Server.Account.Rules.Quorum)
            {
                var now = DateTimeOffset.UtcNow;
                r.State = "granted";
                r.Grant = (now, now.AddMinutes(r.Minutes));
                Open(r.Server.Account, "request", r.Grant.Value.Ends);
            }
            r.Etag = Guid.NewGuid().ToString("N")[..12];
        }
    }

    /// <summary>The leg reports a ticket's session over, for a reason ("closed" or the application's end reason).</summary>
    public void End(Guid ticket, string reason)
    {
        lock (_gate) EndTicket(_tickets[ticket], reason);
    }

    private async Task<LoopbackResponse> HandleAsync(LoopbackRequest request, CancellationToken ct)
    {
        if (!request.Path.StartsWith("/api/v1/", StringComparison.Ordinal)) return Error(404, "request.invalid", "No such route.");
        var path = request.Path["/api/v1/".Length..];
        var body = request.Body.Length > 0 ? JsonNode.Parse(request.Body) : null;
        switch (request.Method, path)
        {
            case ("POST", "auth/login"): return Login(body);
            case ("POST", "auth/mfa"): return Mfa(body);
        }
        var token = request.Header("X-PAM-Token");
        string? login;
        lock (_gate) login = token is not null && _tokens.TryGetValue(token, out var who) ? who : null;
        if (login is null) return Error(401, "token.invalid", "Sign in again.");
        var parts = path.Split('/');
        switch (request.Method, parts[0])
        {
            case ("POST", "auth") when path == "auth/logout":
                lock (_gate) _tokens.Remove(token!);
                return new LoopbackResponse(204);
            case ("GET", "catalog"): return Ok(Catalog());
            case ("GET", "ui") when path == "ui/tree":
                lock (_gate) return Ok(new { closed = Closed(login).Select(g => g.ToString("D")).ToArray() });
            case ("POST", "ui") when path == "ui/tree":
                lock (_gate)
                {
                    var set = Closed(login);
                    foreach (var f in body!["folders"]!.AsArray()) { var id = Guid.Parse((string)f!); if ((bool)body["open"]!) set.Remove(id); else set.Add(id); }
                }
                return new LoopbackResponse(204);
            case ("GET", "ui") when path == "ui/favorites":
                lock (_gate) return Ok(new { favorites = Favourites(login).Select(p => new { server = p.Item1.ToString("D"), account = p.Item2.ToString("D") }).ToArray() });
            case ("POST", "ui") when path == "ui/favorites":
                lock (_gate)
                {
                    var pair = (Guid.Parse((string)body!["server"]!), Guid.Parse((string)body["account"]!));
                    if ((bool)body["on"]!) Favourites(login).Add(pair); else Favourites(login).Remove(pair);
                }
                return new LoopbackResponse(204);
            case ("POST", "tickets") when parts.Length == 1: return Ticket(login, body!);
            case ("GET", "tickets") when parts.Length == 3 && parts[2] == "end":
                lock (_gate)
                {
                    return Find(login, parts[1]) is { } t
                        ? Ok(new { state = t.Reason is null ? "running" : "ended", reason = t.Reason })
                        : Error(404, "request.invalid", "No such ticket.");
                }
            case ("POST", "tickets") when parts.Length == 3 && parts[2] == "revoke":
                lock (_gate)
                {
                    if (Find(login, parts[1]) is not { } t) return Error(404, "request.invalid", "No such ticket.");
                    EndTicket(t, "closed");
                }
                return new LoopbackResponse(204);
            case ("GET", "requestable"): return Ok(Requestable());
            case ("POST", "requests") when parts.Length == 1: return Create(login, body!);
            case ("GET", "requests") when parts.Length == 1: lock (_gate) return Ok(new { requests = _requests.Values.Where(r => r.Login == login).Select(Info).ToArray() });
            case ("GET", "requests") when parts.Length == 2: return await WaitAsync(login, Guid.Parse(parts[1]), request.Query, ct);
            case ("POST", "requests") when parts.Length == 3: return Step(login, Guid.Parse(parts[1]), parts[2]);
            case ("POST", "breakglass"): return BreakGlass(login, body!);
        }
        return Error(404, "request.invalid", "No such route.");
    }

    private LoopbackResponse Login(JsonNode? body)
    {
        var login = (string?)body?["login"] ?? "";
        lock (_gate)
        {
            if (!_users.TryGetValue(login, out var user) || user.Password != (string?)body?["password"])
                return Error(401, "auth.invalid", "Incorrect login or password.");
            if (user.Code is null) return Ok(Token(login));
            var challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            _challenges[challenge] = login;
            return Ok(new { pam_mfa_required = true, pam_challenge = challenge, pam_token = (string?)null, pam_expires_at = (DateTimeOffset?)null });
        }
    }

    private LoopbackResponse Mfa(JsonNode? body)
    {
        var challenge = (string?)body?["challenge"] ?? "";
        lock (_gate)
        {
            if (!_challenges.TryGetValue(challenge, out var login)) return Error(401, "auth.challenge", "The sign-in has expired.");
            if (_users[login].Code != (string?)body?["code"]) return Error(401, "auth.code", "The code is not correct.");
            _challenges.Remove(challenge);
            return Ok(Token(login));
        }
    }

    private object Token(string login)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        _tokens[token] = login;
        return new { pam_mfa_required = false, pam_challenge = (string?)null, pam_token = token, pam_expires_at = DateTimeOffset.UtcNow.AddHours(8) };
    }

    private object Catalog()
    {
        lock (_gate)
        {
            return new
            {
                folders = _folders.Select(f => new { id = f.Id, parentId = f.Parent, name = f.Name }).ToArray(),
                servers = _servers.Where(s => s.Account.Granted).Select(s => new
                {
                    id = s.Id, name = s.Name, folderId = s.Folder, protocol = s.Protocol,
                    accounts = new[]
                    {
                        new
                        {
                            id = s.Account.Id, name = s.Account.Name, files = s.Account.Files, terminal = true,
                            source = s.Account.Source, until = s.Account.Until,
                        },
                    },
                }).ToArray(),
            };
        }
    }

    private LoopbackResponse Ticket(string login, JsonNode body)
    {
        Server? server;
        var account = Guid.Parse((string)body["account"]!);
        lock (_gate) server = _servers.FirstOrDefault(s => s.Id == Guid.Parse((string)body["server"]!) && s.Account.Id == account && s.Account.Granted);
        if (server is null) return Error(403, "ticket.denied", "No access to this account.");
        // No kind asked for is a ticket for the server's own protocol: RDP, or else SSH.
        var kind = body["accept"]?.AsArray().Select(a => (string?)a).FirstOrDefault() ?? (server.Protocol == "rdp" ? "rdp" : "ssh");
        var expires = DateTimeOffset.UtcNow.AddMinutes(1);
        if (kind == "web")
        {
            if (Relay is null || server.StartUrl is null) return Error(503, "web.unavailable", "No relay.");
            return Ok(new
            {
                ticket = Relay.Issue(server.Account.Name, server.StartUrl), expiresAt = expires, kind = "web", webHost = "127.0.0.1", webPort = Relay.Port,
                gatewayCertSpkiSha256 = SelfSignedCertificate.SpkiSha256(Relay.Certificate),
                startUrl = server.StartUrl, serverName = server.Name, accountName = server.Account.Name, notice = (string?)null,
            });
        }
        var leg = kind switch { "ssh" => SshLeg, "rdp" => RdpLeg, "vnc" => VncLeg, "db_pass" => DbLeg, _ => null };
        if (leg is null) return Error(503, "server.error", "No leg for " + kind + " tickets.");
        var ticket = Issue(login, kind == "rdp");
        return kind switch
        {
            "ssh" => Ok(new
            {
                ticket = ticket.Text, expiresAt = expires, sshHost = leg.Host, sshPort = leg.Port, sshUser = TicketUser,
                hostKeyFingerprint = leg.Presents, files = server.Account.Files, terminal = true,
            }),
            "rdp" => Ok(new
            {
                ticket = ticket.Text, expiresAt = expires, sshHost = leg.Host, sshPort = leg.Port, sshUser = TicketUser,
                hostKeyFingerprint = leg.Presents, files = server.Account.Files, rdpHost = leg.Host, rdpPort = leg.Port,
                gatewayRdpCertFingerprint = leg.Presents,
            }),
            "vnc" => Ok(new
            {
                ticket = ticket.Text, expiresAt = expires, kind, vncHost = leg.Host, vncPort = leg.Port, vncUser = TicketUser,
                gatewayCertSpkiSha256 = leg.Presents,
            }),
            // A pass lasts as long as the account's grant, or an hour past its first-use deadline on a standing account.
            _ => Ok(new
            {
                id = ticket.Id, ticket = ticket.Text, expiresAt = expires, validUntil = server.Account.Until ?? expires.AddHours(1), kind,
                dbHost = leg.Host, dbPort = leg.Port, dbUser = server.Account.Name + ":" + server.Name + ":" + ticket.Id.ToString("N"),
                gatewayCertSpkiSha256 = leg.Presents,
            }),
        };
    }

    /// <summary>A fresh running ticket (its text is its id where the program reads the id from it), written where the legs look.</summary>
    private IssuedTicket Issue(string login, bool textIsId)
    {
        var id = Guid.NewGuid();
        var text = textIsId ? id.ToString("D") : Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
        var ticket = new IssuedTicket(id, text, login);
        lock (_gate) _tickets[id] = ticket;
        if (TicketFolder is not null) File.WriteAllText(TicketFile(ticket), "");
        return ticket;
    }

    private IssuedTicket? Find(string login, string id) =>
        Guid.TryParse(id, out var g) && _tickets.TryGetValue(g, out var t) && t.Login == login ? t : null;

    private void EndTicket(IssuedTicket ticket, string reason)
    {
        ticket.Reason ??= reason;
        if (TicketFolder is not null) File.Delete(TicketFile(ticket));
    }

    private string TicketFile(IssuedTicket ticket) =>
        Path.Combine(TicketFolder!, Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ticket.Text))));

    private object Requestable()
    {
        lock (_gate)
        {
            return new
            {
                servers = _servers.Where(s => s.Account.Requestable).Select(s => new
                {
                    id = s.Id, name = s.Name, folderId = s.Folder, protocol = s.Protocol,
                    accounts = new[]
                    {
                        new
                        {
                            id = s.Account.Id, name = s.Account.Name, template = "standard", maxMinutes = s.Account.Rules.MaxMinutes,
                            defaultMinutes = s.Account.Rules.DefaultMinutes, ticket = "optional", approval = "manual",
                            quorum = s.Account.Rules.Quorum, eligibleApprovers = s.Account.Rules.Quorum, breakGlass = s.Account.BreakGlass,
                            breakGlassMinutes = s.Account.BreakGlass ? s.Account.Rules.BreakGlassMinutes : (int?)null,
                        },
                    },
                }).ToArray(),
            };
        }
    }

    private LoopbackResponse Create(string login, JsonNode body)
    {
        lock (_gate)
        {
            var server = _servers.FirstOrDefault(s => s.Id == Guid.Parse((string)body["server"]!) && s.Account.Requestable);
            if (server is null || server.Account.Id != Guid.Parse((string)body["account"]!))
                return Error(403, "request.not_offered", "This account cannot be requested.");
            var reason = (string?)body["reason"] ?? "";
            if (reason.Trim().Length == 0) return Error(400, "request.reason_required", "A reason is required.");
            var minutes = (int?)body["durationMinutes"] ?? server.Account.Rules.DefaultMinutes;
            if (minutes > server.Account.Rules.MaxMinutes) return Error(400, "request.too_long", "The request is longer than this account allows.");
            var request = new Request(Guid.NewGuid(), ++_numbers, login, server, reason, minutes, (string?)body["ticket"], DateTimeOffset.UtcNow);
            _requests[request.Id] = request;
            return Ok(new { id = request.Id, number = request.Number, state = request.State, expiresAt = request.ExpiresAt, quorum = server.Account.Rules.Quorum, grant = (object?)null });
        }
    }

    private async Task<LoopbackResponse> WaitAsync(string login, Guid id, IReadOnlyDictionary<string, string> query, CancellationToken ct)
    {
        var wait = query.TryGetValue("wait", out var w) ? TimeSpan.FromSeconds(int.Parse(w, CultureInfo.InvariantCulture)) : TimeSpan.Zero;
        query.TryGetValue("since", out var since);
        var until = DateTime.UtcNow + wait;
        while (true)
        {
            lock (_gate)
            {
                if (!_requests.TryGetValue(id, out var r) || r.Login != login) return Error(404, "request.invalid", "No such request.");
                if (r.Etag != since || DateTime.UtcNow >= until) return Ok(Info(r));
            }
            await Task.Delay(50, ct);
        }
    }

    private LoopbackResponse Step(string login, Guid id, string step)
    {
        lock (_gate)
        {
            if (!_requests.TryGetValue(id, out var r) || r.Login != login) return Error(404, "request.invalid", "No such request.");
            switch (step)
            {
                case "cancel" when r.State == "pending":
                    r.State = "cancelled";
                    break;
                case "release" when r.State == "granted":
                    r.State = "released";
                    r.Server.Account.Granted = false;
                    r.Server.Account.Until = null;
                    r.Server.Account.Source = null;
                    break;
                default:
                    return Error(409, "request.not_pending", "The request is not in a state for this.");
            }
            r.Etag = Guid.NewGuid().ToString("N")[..12];
            return Ok(new { id = r.Id, state = r.State });
        }
    }

    private LoopbackResponse BreakGlass(string login, JsonNode body)
    {
        lock (_gate)
        {
            var server = _servers.FirstOrDefault(s => s.Id == Guid.Parse((string)body["server"]!));
            if (server is null || !server.Account.BreakGlass || server.Account.Id != Guid.Parse((string)body["account"]!))
                return Error(403, "breakglass.not_allowed", "Break glass is not offered here.");
            if (!_users.TryGetValue(login, out var user) || user.Code != (string?)body["code"])
                return Error(401, "auth.code", "The code is not correct.");
            var now = DateTimeOffset.UtcNow;
            var minutes = server.Account.Rules.BreakGlassMinutes;
            var request = new Request(Guid.NewGuid(), ++_numbers, login, server, (string?)body["reason"] ?? "", minutes, (string?)body["ticket"], now)
            {
                State = "granted", Kind = "breakglass", Grant = (now, now.AddMinutes(minutes)),
            };
            _requests[request.Id] = request;
            Open(server.Account, "breakglass", request.Grant.Value.Ends);
            return Ok(new { id = request.Id, number = request.Number, state = request.State, endsAt = request.Grant.Value.Ends, grant = new { startsAt = now, endsAt = request.Grant.Value.Ends } });
        }
    }

    private static object Info(Request r) => new
    {
        id = r.Id, number = r.Number, kind = r.Kind, state = r.State, serverId = r.Server.Id, serverName = r.Server.Name,
        accountId = r.Server.Account.Id, accountName = r.Server.Account.Name, template = "standard", minutes = r.Minutes,
        reason = r.Reason, createdAt = r.CreatedAt, expiresAt = r.ExpiresAt, approvals = r.Approvals, etag = r.Etag,
        ticket = r.Ticket, quorum = r.Server.Account.Rules.Quorum,
        grant = r.Grant is { } g ? new { startsAt = g.Starts, endsAt = g.Ends } : null,
    };

    private static void Open(Account account, string source, DateTimeOffset until)
    {
        account.Granted = true;
        account.Source = source;
        account.Until = until;
    }

    private HashSet<Guid> Closed(string login) => _closed.TryGetValue(login, out var s) ? s : _closed[login] = new();

    private HashSet<(Guid, Guid)> Favourites(string login) => _favourites.TryGetValue(login, out var s) ? s : _favourites[login] = new();

    private static LoopbackResponse Ok(object value) => new(200, JsonSerializer.Serialize(value, Json));

    private static LoopbackResponse Error(int status, string code, string message) =>
        new(status, JsonSerializer.Serialize(new { code, message }, Json));

    public async ValueTask DisposeAsync()
    {
        await _http.DisposeAsync();
        lock (_gate) foreach (var ticket in _tickets.Values) EndTicket(ticket, "closed");
        Certificate.Dispose();
    }

    /// <summary>One of the gateway's legs: where it listens and what it presents to the client.</summary>
    public sealed record Leg(string Host, int Port, string Presents);

    /// <summary>How an account may be requested: the longest and the offered minutes, the approvals that grant it, and how long break glass lasts.</summary>
    public sealed record RequestRules(int MaxMinutes = 240, int DefaultMinutes = 60, int Quorum = 1, int BreakGlassMinutes = 60);

    private sealed record Folder(Guid Id, Guid? Parent, string Name);

    private sealed record Server(Guid Id, string Name, Guid? Folder, string Protocol, Account Account, string? StartUrl);

    /// <summary>A ticket handed out: running until its reason for ending is set.</summary>
    private sealed record IssuedTicket(Guid Id, string Text, string Login)
    {
        public string? Reason { get; set; }
    }

    private sealed class Account(Guid id, string name, string files, bool requestable, bool granted, bool breakGlass, DateTimeOffset? until, RequestRules rules)
    {
        public Guid Id { get; } = id;
        public string Name { get; } = name;
        public string Files { get; } = files;
        public bool Requestable { get; } = requestable;
        public bool Granted { get; set; } = granted;
        public bool BreakGlass { get; } = breakGlass;
        public DateTimeOffset? Until { get; set; } = until;
        public RequestRules Rules { get; } = rules;

        /// <summary>How the account is open: "standing", or the grant that opened it.</summary>
        public string? Source { get; set; } = granted ? "standing" : null;
    }

    private sealed class Request(Guid id, long number, string login, Server server, string reason, int minutes, string? ticket, DateTimeOffset createdAt)
    {
        public Guid Id { get; } = id;
        public long Number { get; } = number;
        public string Login { get; } = login;
        public Server Server { get; } = server;
        public string Reason { get; } = reason;
        public int Minutes { get; } = minutes;
        public string? Ticket { get; } = ticket;
        public DateTimeOffset CreatedAt { get; } = createdAt;
        public DateTimeOffset ExpiresAt { get; } = createdAt.AddHours(1);
        public string Kind { get; init; } = "ticket";
        public string State { get; set; } = "pending";
        public int Approvals { get; set; }
        public string Etag { get; set; } = Guid.NewGuid().ToString("N")[..12];
        public (DateTimeOffset Starts, DateTimeOffset Ends)? Grant { get; set; }
    }
}
