// Stands in for the BURSUcloud portal's account API (/api/...) on 127.0.0.1: sign-in with a second factor, databases, link agents and passes; and its download feed (/downloads/version.json).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Stubs.PamGateway;

namespace Stubs.BraromexCloud;

/// <summary>
/// A small portal: accounts with a password and an optional second-factor code, the hosted
/// databases each reaches, their members and program users, and link agents with passes. Bodies
/// are snake_case JSON; the session is a bearer token.
/// </summary>
public sealed partial class BraromexCloudStandIn : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly LoopbackHttp _http;
    private readonly LinkRelayStandIn _relay;
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Account Account, string Provider)> _tokens = new();
    private readonly List<Database> _databases = new();
    private readonly Dictionary<string, (string Provider, string? Email)> _providerPolls = new();
    private readonly List<(string Version, string[] Changes)> _releases = new();
    // Ids run across every portal of the run, as one portal's would: the program keys a
    // database's offline copy by its id.
    private static long s_ids;

    public BraromexCloudStandIn()
    {
        _http = new LoopbackHttp(null, HandleAsync);
        _relay = new LinkRelayStandIn((database, connection) => FindConnection(database, connection) is { } row
            ? ((string?)row["host"] ?? "", (int?)row["port"] ?? 0)
            : null);
    }

    public string Url => "http://127.0.0.1:" + _http.Port;

    /// <summary>The link nodes registered, by node id.</summary>
    public Dictionary<string, string> Nodes { get; } = new();

    public void AddAccount(string email, string password, string? twoFactorCode = null)
    {
        lock (_gate) _accounts[email] = new Account(Interlocked.Increment(ref s_ids), email, password, twoFactorCode);
    }

    /// <summary>A link agent as it was registered: its id, name, mode and status.</summary>
    public sealed record LinkAgent(string Id, string Name, string Mode, string Status);

    /// <summary>A database the account reaches with the given role; its link agents are listed with it.</summary>
    public long AddDatabase(string email, string label, string handle, string role, params LinkAgent[] agents)
    {
        lock (_gate)
        {
            var db = new Database(Interlocked.Increment(ref s_ids), label, handle, _accounts[email], role, agents);
            _databases.Add(db);
            return db.Id;
        }
    }

    /// <summary>The browser side of a provider sign-in finishing as the account.</summary>
    public void FinishProviderSignIn(string poll, string email)
    {
        lock (_gate) _providerPolls[poll] = (_providerPolls[poll].Provider, email);
    }

    /// <summary>Publishes a release on the download feed; the latest one is what version.json names.</summary>
    public void PublishRelease(string version, params string[] changes)
    {
        lock (_gate) _releases.Add((version, changes));
    }

    /// <summary>Whether a token is still a live session.</summary>
    public bool IsLive(string token)
    {
        lock (_gate) return _tokens.ContainsKey(token);
    }

    private Task<LoopbackResponse> HandleAsync(LoopbackRequest request, CancellationToken ct)
    {
        if (request.Path == "/relay") return _relay.HandleAsync(request, ct);
        var body = request.Body.Length > 0 ? JsonNode.Parse(request.Body) : null;
        lock (_gate) return Task.FromResult(Handle(request, body));
    }

    private LoopbackResponse Handle(LoopbackRequest request, JsonNode? body)
    {
        switch (request.Method, request.Path)
        {
            case ("GET", "/downloads/version.json"):
                if (_releases.Count == 0) return Error(404, "not_found", "Nothing is published.");
                return Ok(new
                {
                    version = _releases[^1].Version,
                    changelog = _releases.Select(r => new { version = r.Version, changes = r.Changes }).Reverse().ToArray(),
                });
            case ("POST", "/api/auth/login"):
            {
                var email = (string?)body?["email"] ?? "";
                if (!_accounts.TryGetValue(email, out var account) || account.Password != (string?)body?["password"])
                    return Error(401, "invalid_credentials", "Incorrect e-mail or password.");
                if (account.Code is not null)
                {
                    var code = (string?)body?["code"];
                    if (code is null) return Error(401, "two_factor_required", "Enter the code from your authenticator.");
                    if (code != account.Code) return Error(401, "invalid_two_factor_code", "The code is not correct.");
                }
                return Ok(Session(account, "password"));
            }
            case ("POST", "/api/auth/provider/start"):
            {
                var poll = Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
                _providerPolls[poll] = ((string?)body?["provider"] ?? "", null);
                return Ok(new { url = Url + "/auth/provider?poll=" + poll, poll });
            }
            case ("POST", "/api/auth/provider/poll"):
            {
                var poll = (string?)body?["poll"] ?? "";
                if (!_providerPolls.TryGetValue(poll, out var started)) return Error(404, "not_found", "No such sign-in.");
                if (started.Email is null) return Ok(new { login = (object?)null });
                _providerPolls.Remove(poll);
                return Ok(new { login = Session(_accounts[started.Email], started.Provider) });
            }
        }
        var auth = request.Header("Authorization");
        if (auth is null || !auth.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.TryGetValue(auth[7..], out var session))
            return Error(401, "sign_in_required", "Sign in to BURSUcloud first.");
        var me = session.Account;
        var parts = request.Path.Trim('/').Split('/');
        switch (request.Method, request.Path)
        {
            case ("POST", "/api/auth/logout"):
                _tokens.Remove(auth[7..]);
                return Ok(new { ok = true });
            case ("GET", "/api/me"):
                return Ok(new { user = new { id = me.Id, email = me.Email, auth_provider = "password", session_auth_provider = session.Provider } });
            case ("GET", "/api/databases"):
                return Ok(new
                {
                    databases = _databases.Where(d => d.Owner == me).Select(d => new
                    {
                        id = d.Id, label = d.Label, db_name = "db" + d.Id, handle = d.Handle, status = "active",
                        created_at = d.CreatedAt, role = d.Role, can_edit = d.Role != "viewer", can_reveal_passwords = d.IsAdmin,
                    }).ToArray(),
                    two_factor = me.Code is not null,
                });
            case ("POST", "/api/support/report"):
                return SupportReport(body, me);
            case ("POST", "/api/link/nodes"):
                Nodes[(string?)body?["node_id"] ?? ""] = (string?)body?["label"] ?? "";
                return Ok(new { ok = true });
        }
        if (parts.Length >= 3 && parts[1] == "databases" && long.TryParse(parts[2], out var id)
            && _databases.FirstOrDefault(d => d.Id == id && d.Owner == me) is { } db)
        {
            switch (request.Method, parts.Length > 3 ? parts[3] : "")
            {
                case ("PUT", "handle"):
                    db.Handle = (string?)body?["handle"] ?? db.Handle;
                    return Ok(new { ok = true });
                case ("GET", "link") when parts.Length == 5 && parts[4] == "agents":
                    return Ok(new
                    {
                        agents = db.Agents.Select(a => new { id = a.Id, name = a.Name, mode = a.Mode, status = a.Status, home_relay = Url + "/relay" }).ToArray(),
                        relay_urls = new[] { Url + "/relay" },
                    });
                case ("POST", "link") when parts.Length == 5 && parts[4] == "pass":
                    var agent = (string?)body?["agent_id"] ?? "";
                    if (!db.Agents.Any(a => a.Id == agent)) return Error(404, "agent_unknown", "No such agent.");
                    if (!Nodes.ContainsKey((string?)body?["node_id"] ?? "")) return Error(403, "node_unknown", "Register this node first.");
                    var (pass, expires) = _relay.Issue(db.Id, agent, (int?)body?["connection_id"] ?? 0);
                    return Ok(new { pass, expires_at = expires.ToString("O"), agent_id = agent, relay_urls = new[] { Url + "/relay" } });
            }
            return HandleData(request, body as JsonObject ?? new JsonObject(), me, db, parts[3..]);
        }
        return Error(404, "not_found", "No such route.");
    }

    private object Session(Account account, string provider)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        _tokens[token] = (account, provider);
        return new { user = new { id = account.Id, email = account.Email }, session = new { access_token = token, token_type = "bearer", expires_in_days = 30 } };
    }

    private static LoopbackResponse Ok(object value) => new(200, JsonSerializer.Serialize(value, Json));

    private static LoopbackResponse Error(int status, string error, string message) =>
        new(status, JsonSerializer.Serialize(new { message, error }, Json));

    public ValueTask DisposeAsync() => _http.DisposeAsync();

    private sealed record Account(long Id, string Email, string Password, string? Code);

    private sealed class Database(long id, string label, string handle, Account owner, string role, LinkAgent[] agents)
    {
        public long Id { get; } = id;
        public string Label { get; } = label;
        public string Handle { get; set; } = handle;
        public Account Owner { get; } = owner;
        public string Role { get; } = role;
        public LinkAgent[] Agents { get; } = agents;
        public string CreatedAt { get; } = DateTime.UtcNow.ToString("O");
        public bool IsAdmin => Role is "admin" or "owner";
        public DataRows Data { get; } = new();
    }
}
