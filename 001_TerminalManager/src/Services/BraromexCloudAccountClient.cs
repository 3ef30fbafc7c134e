using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// The BURSUcloud portal's account API: sign-in (password with its second factor, or an identity
/// provider through the browser), the hosted databases, their members and program users, and the
/// link agents, node and passes. JSON is snake_case; a refusal is a
/// <see cref="BraromexCloudApiException"/> built from the portal's error body.
/// </summary>
public sealed partial class BraromexCloudAccountClient
{
    /// <summary>The portal's decoded error body.</summary>
    public sealed record ApiError(
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("entity")] string? Entity,
        [property: JsonPropertyName("id")] int? Id,
        [property: JsonPropertyName("updated_at")] string? UpdatedAt,
        [property: JsonPropertyName("deleted")] bool? Deleted,
        [property: JsonPropertyName("retry_after")] JsonElement? RetryAfter);

    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);
    private static readonly Lazy<HttpClient> s_http = new(() =>
        new HttpClient(CloudCertPinning.CreateHandler(), disposeHandler: true) { Timeout = CallTimeout });

    private static volatile bool s_redirectSeen;

    private readonly Uri _portal;
    private string? _token;

    public BraromexCloudAccountClient(string portalUrl, string? token = null)
    {
        if (string.IsNullOrWhiteSpace(portalUrl) || !Uri.TryCreate(portalUrl.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var portal)
            || portal.Scheme is not ("https" or "http"))
            throw new ArgumentException("The portal address is not an http(s) address.", nameof(portalUrl));
        _portal = portal;
        _token = string.IsNullOrEmpty(token) ? null : token;
    }

    /// <summary>
    /// Whether the portal's last answer was a redirect; redirects are not followed, so this is
    /// what tells a captive network or a moved portal from an outage.
    /// </summary>
    public static bool RedirectSeen => s_redirectSeen;

    /// <summary>Whether the account has a second factor on, as the last database list said; null before it.</summary>
    public bool? AccountTwoFactor { get; private set; }

    /// <summary>Signs in with e-mail and password, and the second-factor code when the portal asked for one.</summary>
    public async Task<LoginResult> LoginAsync(string email, string password, string? code = null)
    {
        var login = await SendAsync<LoginResult>(HttpMethod.Post, "api/auth/login",
            new { email, password, code = string.IsNullOrWhiteSpace(code) ? null : code.Trim() },
            needsToken: false).ConfigureAwait(false);
        return Keep(login);
    }

    /// <summary>How the signed-in session was made ("password", "google", ...), else the account's own provider.</summary>
    public async Task<string> GetAuthProviderAsync()
    {
        var me = await SendAsync<MeResult>(HttpMethod.Get, "api/me", null).ConfigureAwait(false);
        return me.User?.SessionAuthProvider ?? me.User?.AuthProvider ?? "";
    }

    /// <summary>The hosted databases this account reaches, with its own role on each.</summary>
    public async Task<List<BraromexCloudDatabaseInfo>> DatabasesAsync()
    {
        var list = await SendAsync<BraromexCloudDatabaseList>(HttpMethod.Get, "api/databases", null).ConfigureAwait(false);
        AccountTwoFactor = list.TwoFactor;
        return list.Databases ?? [];
    }

    public Task SetDatabaseHandleAsync(long databaseId, string handle) =>
        SendAsync<JsonElement>(HttpMethod.Put, $"api/databases/{databaseId}/handle", new { handle });

    public Task UpsertMemberAsync(long databaseId, object member) =>
        SendAsync<JsonElement>(HttpMethod.Post, $"api/databases/{databaseId}/members", member);

    public Task DeleteMemberAsync(long databaseId, string username) =>
        SendAsync<JsonElement>(HttpMethod.Delete, $"api/databases/{databaseId}/members/{Uri.EscapeDataString(username)}", null);

    public Task UpsertProgramUserAsync(long databaseId, object user) =>
        SendAsync<JsonElement>(HttpMethod.Post, $"api/databases/{databaseId}/program-users", user);

    public Task DeleteProgramUserAsync(long databaseId, string username) =>
        SendAsync<JsonElement>(HttpMethod.Delete, $"api/databases/{databaseId}/program-users/{Uri.EscapeDataString(username)}", null);

    /// <summary>The link agents of a database and the relays to reach them.</summary>
    public Task<BraromexLinkAgentsBrief> GetAgentsBriefAsync(long databaseId, CancellationToken ct = default) =>
        SendAsync<BraromexLinkAgentsBrief>(HttpMethod.Get, $"api/databases/{databaseId}/link/agents", null, ct: ct);

    /// <summary>Registers this machine's link node under the account.</summary>
    public Task RegisterLinkNodeAsync(string nodeId, string label) =>
        SendAsync<JsonElement>(HttpMethod.Post, "api/link/nodes", new { node_id = nodeId, label });

    /// <summary>A one-time pass for this node to reach the agent for one connection.</summary>
    public Task<BraromexLinkPass> GetLinkPassAsync(long databaseId, string agentId, int connectionId, string nodeId) =>
        SendAsync<BraromexLinkPass>(HttpMethod.Post, $"api/databases/{databaseId}/link/pass",
            new { agent_id = agentId, connection_id = connectionId, node_id = nodeId });

    /// <summary>The portal asked for the second factor.</summary>
    public static bool IsTwoFactorRequired(Exception ex) =>
        ex is BraromexCloudApiException { ErrorCode: "two_factor_required" };

    /// <summary>The second-factor code was wrong.</summary>
    public static bool IsInvalidTwoFactorCode(Exception ex) =>
        ex is BraromexCloudApiException { ErrorCode: "invalid_two_factor_code" };

    /// <summary>The portal throttled the call.</summary>
    public static bool IsRateLimited(Exception ex) =>
        ex is BraromexCloudApiException { StatusCode: 429 };

    /// <summary>Throttled, and the portal's own answer said how long to wait.</summary>
    public static bool IsRateLimitedWithRetryAfter(Exception ex) =>
        ex is BraromexCloudApiException { StatusCode: 429, HasRetryAfter: true };

    /// <summary>Revokes a session token at the portal; a failure only means it lapses on its own.</summary>
    public static async Task TryRevokeTokenAsync(string portalUrl, string? token)
    {
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            await new BraromexCloudAccountClient(portalUrl, token)
                .SendAsync<JsonElement>(HttpMethod.Post, "api/auth/logout", null).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or BraromexCloudApiException or TaskCanceledException
                                      or ArgumentException or JsonException)
        {
        }
    }

    private LoginResult Keep(LoginResult login)
    {
        if (login.Session is null || string.IsNullOrEmpty(login.Session.AccessToken) || login.User is null)
            throw new JsonException("The portal answered the sign-in without a session.");
        _token = login.Session.AccessToken;
        return login;
    }

    /// <summary>
    /// One call: the body as snake_case JSON, the session as a bearer token, and the answer read
    /// back; a redirect or any non-2xx answer is the portal's refusal.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool needsToken = true,
        CancellationToken ct = default)
    {
        if (needsToken && _token is null) throw BraromexCloudApiException.SignInRequired();
        using var request = new HttpRequestMessage(method, new Uri(_portal, path));
        if (_token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        using var response = await s_http.Value.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        s_redirectSeen = (int)response.StatusCode is >= 300 and < 400;
        if (!response.IsSuccessStatusCode)
        {
            int? retryAfter = response.Headers.RetryAfter?.Delta is { } delta ? (int)Math.Ceiling(delta.TotalSeconds) : null;
            throw BraromexCloudApiException.From(text, response.StatusCode, retryAfter);
        }
        return JsonSerializer.Deserialize<T>(string.IsNullOrWhiteSpace(text) ? "{}" : text, Json)
               ?? throw new JsonException("The portal sent an empty answer.");
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
