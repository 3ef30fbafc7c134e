/*
 * Talks to a PAM gateway over HTTPS, with certificate pinning done by PamTls handlers. Each public
 * call builds a path under /api/v1/ and sends it through SendAsync. SendAsync adds the token
 * header and a JSON body, applies a 20-second linked deadline, and maps transport, TLS, rate-limit
 * and error answers to exceptions. It then reads a size-capped body and deserializes it. The
 * public methods check the shape of each answer and return copies whose display text has been
 * passed through PamCatalogMapper.Display or PamRequests.Plain. Kerberos sign-in first runs a
 * pre-check, then uses a second, lazily built HttpClient whose handler sends default credentials.
 * Several UI and ticket calls treat a 404 with code "request.invalid" as an empty result rather
 * than as an error.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// Klient bramy PAM przez HTTPS z przypiętymi certyfikatami: logowanie, MFA, Kerberos, katalog, bilety,
/// wnioski i ustawienia interfejsu.
/// </summary>
public sealed class PamGatewayClient : IDisposable
{
    /// <summary>
    /// Twardy limit na całą rozmowę — połączenie, wysłanie, odpowiedź bramy.
    /// </summary>
    internal static readonly TimeSpan CallDeadline = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Najdłuższe oczekiwanie na zmianę wniosku w jednym pytaniu — krócej niż <see cref="CallDeadline"/>.
    /// </summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Cap on a success body: 4096 × 1024 = 4,194,304 bytes. ReadBoundedAsync throws "protocol"
    /// once the declared or actually read length goes past it.
    /// </summary>
    private const int MaxAnswerBytes = 4096 * 1024;
    /// <summary>
    /// Error bodies get a smaller cap of 65,536 bytes before they are parsed into PamErrorBody.
    /// </summary>
    private const int MaxErrorBytes = 64 * 1024;

    private static readonly Regex CodeShape = new("^[a-z0-9._]{1,64}$",
        RegexOptions.CultureInvariant);
    private static readonly Regex LanguageShape =
        new(@"^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Built with an infinite HttpClient timeout, because the per-call limit comes from the linked
    /// token in SendAsync. It owns and disposes the handler passed to the constructor.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Filled in by the handler during the TLS handshake. SendAsync resets it before each call and
    /// reads it after a failed send. When it is null, a failed send is always reported as a network
    /// error and TrustedCertificateDer is null.
    /// </summary>
    private readonly PamTlsObservation? _tls;
    /// <summary>
    /// Read on every use through Language, so each request picks up the value current at that
    /// moment.
    /// </summary>
    private readonly Func<string> _language;
    /// <summary>
    /// Factory for the handler that sends default credentials. When it is null, KerberosHttp throws
    /// InvalidOperationException the first time Kerberos is used.
    /// </summary>
    private readonly Func<HttpMessageHandler>? _kerberosHandler;
    /// <summary>
    /// Yields a reason against Kerberos, or null when there is none. Only KerberosAsync calls it,
    /// and always before anything is sent.
    /// </summary>
    private readonly Func<PamGatewayAddress, CancellationToken, Task<string?>> _preCheck;
    /// <summary>
    /// Created on the first Kerberos call while holding _kerberosLock. Dispose detaches and
    /// disposes it.
    /// </summary>
    private HttpClient? _kerberosHttp;
    private readonly object _kerberosLock = new();
    /// <summary>
    /// Written under _kerberosLock, so KerberosHttp cannot build a new client once Dispose has run.
    /// </summary>
    private bool _disposed;

    // Rodzaje biletów do POST /api/v1/tickets.
    public const string AppTicketKind = "app";
    public const string VncTicketKind = "vnc";

    /// <summary>
    /// The user name that VncTicketAsync requires in the answer, compared ordinally.
    /// </summary>
    public const string VncTicketUser = "braromex-ticket";

    /// <summary>
    /// A VNC ticket must be from 1 to 1024 characters long, or the answer is rejected.
    /// </summary>
    public const int MaxVncTicketLength = 1024;

    public const string WebTicketKind = "web";

    /// <summary>
    /// Length cap passed to PamRequests.Plain for reasons and review comments. UiFavoritesAsync
    /// also uses it as the most pairs it accepts, so 1,001 pairs are rejected.
    /// </summary>
    private const int MaxRequestTextLength = 1000;
    /// <summary>
    /// CheckRequest demands an Etag of 1 to 64 characters and caps a request's ticket text at the
    /// same length.
    /// </summary>
    private const int MaxEtagLength = 64;
    /// <summary>
    /// DbPassAsync accepts a DbUser of 1 to 200 characters.
    /// </summary>
    private const int MaxDbUserLength = 200;
    /// <summary>
    /// DbPassAsync accepts a DbHost of 1 to 255 characters that is not just whitespace.
    /// </summary>
    private const int MaxDbHostLength = 255;
    /// <summary>
    /// The optional Database may be absent, but when present it may not exceed 256 characters.
    /// </summary>
    private const int MaxDatabaseLength = 256;

    public const string DbPassKind = "db_pass";

    /// <summary>
    /// SetUiTreeAsync posts folders in chunks of at most 500, so 1,200 distinct ids become three
    /// posts of 500, 500 and 200.
    /// </summary>
    public const int MaxUiFolders = 500;
    /// <summary>
    /// UiTreeAsync rejects a closed-folder list with more than 10,000 entries before parsing any of
    /// them.
    /// </summary>
    public const int MaxUiClosed = 10000;

    /// <summary>
    /// The only two states TicketEndAsync accepts; any other state is a protocol error.
    /// </summary>
    public const string TicketRunning = "running";
    public const string TicketEnded = "ended";

    /// <summary>
    /// The fixed language string is wrapped in a function that always returns it.
    /// </summary>
    public PamGatewayClient(PamGatewayAddress address, PamCertificatePins pins, string language)
        : this(address, pins, Fixed(language))
    {
    }

    /// <summary>
    /// Creates one PamTlsObservation, which the private constructor shares between the main handler
    /// and the Kerberos handler.
    /// </summary>
    public PamGatewayClient(PamGatewayAddress address, PamCertificatePins pins, Func<string> language)
        : this(address, pins, language, new PamTlsObservation())
    {
    }

    /// <summary>
    /// Builds the main pinned handler without default credentials, plus a factory for a pinned
    /// handler that sends them. Both report into the same observation, and the pre-check is
    /// PamKerberos.PreCheckAsync.
    /// </summary>
    private PamGatewayClient(PamGatewayAddress address, PamCertificatePins pins, Func<string> language,
        PamTlsObservation tls)
        : this(address, PamTls.CreateHandler(address, pins, tls, useDefaultCredentials: false), language, tls,
              () => PamTls.CreateHandler(address, pins, tls, useDefaultCredentials: true), PamKerberos.PreCheckAsync)
    {
    }

    /// <summary>
    /// This internal constructor and the next take a ready handler and give no Kerberos factory, so
    /// KerberosAsync fails with InvalidOperationException after the pre-check.
    /// </summary>
    internal PamGatewayClient(PamGatewayAddress address, HttpMessageHandler handler, string language,
        PamTlsObservation tls) : this(address, handler, Fixed(language), tls)
    {
    }

    internal PamGatewayClient(PamGatewayAddress address, HttpMessageHandler handler,
        Func<string> language, PamTlsObservation? tls)
        : this(address, handler, language, tls, kerberosHandler: null, PamKerberos.PreCheckAsync)
    {
    }

    /// <summary>
    /// Wraps a ready Kerberos handler in a factory and passes no TLS observation. KerberosHttp
    /// invokes the factory only once, so the handler is used by a single client.
    /// </summary>
    internal PamGatewayClient(PamGatewayAddress address, HttpMessageHandler handler,
        HttpMessageHandler kerberosHandler, string language,
        Func<PamGatewayAddress, CancellationToken, Task<string?>> preCheck)
        : this(address, handler, Fixed(language), null, () => kerberosHandler, preCheck)
    {
    }

    /// <summary>
    /// Every other constructor chains here. Both functions are required, while tls and the Kerberos
    /// factory may be null.
    /// </summary>
    internal PamGatewayClient(PamGatewayAddress address, HttpMessageHandler handler,
        Func<string> language, PamTlsObservation? tls,
        Func<HttpMessageHandler>? kerberosHandler,
        Func<PamGatewayAddress, CancellationToken, Task<string?>> preCheck)
    {
        ArgumentNullException.ThrowIfNull(language);
        ArgumentNullException.ThrowIfNull(preCheck);
        Address = address;
        _language = language;
        _tls = tls;
        _kerberosHandler = kerberosHandler;
        _preCheck = preCheck;
        // disposeHandler: true ties the handler's lifetime to _http, which Dispose releases.
        _http = new HttpClient(handler, disposeHandler: true)
        {
            // Limit rozmowy daje CallDeadline w SendAsync.
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    private static Func<string> Fixed(string language)
    {
        return () => language;
    }

    public PamGatewayAddress Address { get; }

    /// <summary>
    /// Certyfikat z ostatniego połączenia bramy; <c>null</c> przed pierwszym połączeniem.
    /// </summary>
    public byte[]? TrustedCertificateDer => _tls?.TrustedDer;

    /// <summary>
    /// A null from the language function becomes an empty string.
    /// </summary>
    public string Language => _language() ?? "";

    public async Task<PamLoginAnswer> LoginAsync(
        string login,
        string password,
        CancellationToken ct = default)
    {
        // The language is sent with the credentials. The answer comes back without any shape
        // check.
        var answer = await SendAsync<PamLoginAnswer>(HttpMethod.Post, "auth/login",
            new PamLoginRequest(login, password, Language), token: null, ct);
        return answer;
    }

    public async Task<PamTokenAnswer> MfaAsync(
        string challenge,
        string code,
        CancellationToken ct = default)
    {
        var answer = await SendAsync<PamTokenAnswer>(HttpMethod.Post, "auth/mfa",
            new PamMfaRequest(challenge, code), null, ct);
        // An answer with no token, or with a default expiry value, is turned into a protocol
        // error.
        if (string.IsNullOrEmpty(answer.Token) || answer.ExpiresAt == default)
        {
            throw Protocol(MaxDbUserLength);
        }
        return answer;
    }

    public async Task<PamKerberosAnswer> KerberosAsync(string device, CancellationToken ct = default)
    {
        // The pre-check must find no reason against Kerberos (null) before any Kerberos request is
        // sent. A reason fails with "kerberos.preauth_no" and makes no call to the gateway.
        if (await _preCheck(Address, ct).ConfigureAwait(false) is not null)
        {
            throw new PamApiException("kerberos.preauth_no", null, null);
        }
        // Sent through the separate client, so the main client never sends default credentials. As
        // with every call, the token header is absent here.
        var answer = await SendAsync<PamKerberosAnswer>(HttpMethod.Post, "auth/kerberos",
            new PamKerberosRequest(device), token: null, ct, http: KerberosHttp()).ConfigureAwait(false);
        // An answer that neither signs in nor asks for the second factor is no answer.
        if (string.IsNullOrEmpty(answer.Token) && !(answer.MfaRequired && !string.IsNullOrEmpty(answer.Challenge)))
        {
            throw new PamApiException("kerberos.no", null, null);
        }
        return answer;
    }

    /// <summary>
    /// Builds the Kerberos client on first use under the lock and reuses it afterwards. After
    /// Dispose it throws ObjectDisposedException instead of creating a new client.
    /// </summary>
    private HttpClient KerberosHttp()
    {
        lock (_kerberosLock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _kerberosHttp ??= new HttpClient(
                (_kerberosHandler ?? throw new InvalidOperationException("No Kerberos handler.")).Invoke(),
                disposeHandler: true)
            {
                Timeout = Timeout.InfiniteTimeSpan,
            };
        }
    }

    public async Task LogoutAsync(string token, CancellationToken ct = default)
    {
        // expectBody: false makes SendAsync return without reading the body, once the status code
        // has been checked.
        await SendAsync<object>(HttpMethod.Post, "auth/logout", null, token, ct,
            expectBody: false);
    }

    // ---- Katalog i bilety ----

    public async Task<PamCatalog> CatalogAsync(string token, CancellationToken ct = default)
    {
        var answer = await SendAsync<PamCatalog>(HttpMethod.Get, "catalog", null, token, ct);
        // A single null folder, server or account, a missing name, or an empty id rejects the
        // whole catalog; nothing is filtered out.
        if (answer.Folders is null || answer.Servers is null
            || !answer.Folders.All(f => f is not null && f.Name is not null && f.Id != Guid.Empty)
            || !answer.Servers.All(s => s is not null && s.Name is not null && s.Id != Guid.Empty
                && s.Accounts is not null && s.Accounts.All(a =>
                    a is not null && a.Name is not null && a.Id != Guid.Empty)))
        {
            throw Protocol(MaxDbUserLength);
        }
        return answer;
    }

    public async Task<PamTicket> TicketAsync(string token, Guid server, Guid account,
        CancellationToken ct = default)
    {
        // This request sends no kinds list, unlike the app, VNC, web and database ticket calls.
        var ticket = await SendAsync<PamTicket>(HttpMethod.Post, "tickets",
            new PamTicketRequest(server, account, null), token, ct);
        // Requires ticket text, an expiry, a non-blank SSH host, a port from 1 to 65535 and a host
        // key fingerprint, besides the user name check.
        if (string.IsNullOrEmpty(ticket.Ticket) || ticket.ExpiresAt == default
            || string.IsNullOrWhiteSpace(ticket.SshHost) || ticket.SshPort is < 1 or > 65535
            || !string.Equals(ticket.SshUser, VncTicketUser, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(ticket.HostKeyFingerprint))
        {
            throw Protocol(MaxDbUserLength);
        }
        return ticket;
    }

    public async Task<PamTicket> AppTicketAsync(string token, Guid server, Guid account,
        CancellationToken ct = default)
    {
        var ticket = await SendAsync<PamTicket>(HttpMethod.Post, "tickets",
            new PamTicketRequest(server, account, [AppTicketKind]), token, ct);
        // Only the App field is checked here, by PamRdpTarget.IsValidApp.
        if (!PamRdpTarget.IsValidApp(ticket.App))
        {
            throw Protocol(MaxDbUserLength);
        }
        return ticket;
    }

    public async Task<PamVncTicket> VncTicketAsync(string token, Guid server, Guid account,
        CancellationToken ct = default)
    {
        var ticket = await SendAsync<PamVncTicket>(HttpMethod.Post, "tickets",
            new PamTicketRequest(server, account, [VncTicketKind]), token, ct);
        // Every field is checked before use: ticket length, kind, a host that is both a plain host
        // and plain text, port, user, and a fingerprint of 64 lowercase hex digits. Any failure is
        // reported as "vnc.bad_answer".
        if (string.IsNullOrEmpty(ticket.Ticket) || ticket.Ticket.Length is <= 0 or > MaxVncTicketLength
            || ticket.ExpiresAt == default
            || !string.Equals(ticket.Kind, VncTicketKind, StringComparison.Ordinal)
            || ticket.VncHost is not { } vncHost
            || !PamGatewayAddress.IsPlainHost(vncHost) || !IsPlainText(vncHost)
            || ticket.VncPort is < 1 or > 65535
            || !string.Equals(ticket.VncUser, VncTicketUser, StringComparison.Ordinal)
            || ticket.GatewayCertSpkiSha256 is not { } cert
            || !LowerHexSha256.IsMatch(cert))
        {
            throw new PamApiException("vnc.bad_answer", MaxDbUserLength, null);
        }
        return ticket;
    }

    /// <summary>
    /// Allows 1 to 512 characters from letters, digits and ._~+/=-. \A and \z anchor the whole
    /// string, so a trailing newline does not match.
    /// </summary>
    private static readonly Regex WebTicketShape =
        new(@"\A[A-Za-z0-9._~+/=-]{1,512}\z", RegexOptions.CultureInvariant);

    public async Task<PamWebTicket> WebTicketAsync(string token, Guid server, Guid account,
        CancellationToken ct = default)
    {
        var ticket = await SendAsync<PamWebTicket>(HttpMethod.Post, "tickets",
            new PamTicketRequest(server, account, [WebTicketKind]), token, ct);
        if (ticket.Ticket is not { } payload || !WebTicketShape.IsMatch(payload)
            || ticket.ExpiresAt == default || !string.Equals(ticket.Kind, WebTicketKind, StringComparison.Ordinal)
            || ticket.WebHost is not { } web || !PamGatewayAddress.IsPlainHost(web) || !IsPlainText(web)
            || ticket.WebPort is < 1 or > 65535
            || ticket.GatewayCertSpkiSha256 is not { } cert || !LowerHexSha256.IsMatch(cert)
            || !IsStartUrl(ticket.StartUrl) || ticket.ServerName is null || ticket.AccountName is null)
        {
            throw new PamApiException("web.bad_answer", MaxDbUserLength, null);
        }
        // The returned copy carries names cleaned by Display and a notice cleaned by CleanNotice;
        // every other field is returned as checked.
        return ticket with
        {
            ServerName = PamCatalogMapper.Display(ticket.ServerName),
            AccountName = PamCatalogMapper.Display(ticket.AccountName),
            Notice = ticket.Notice is null ? null : PamErrorText.CleanNotice(ticket.Notice),
        };
    }

    /// <summary>Kontrola kształtu start_url: bezwzględny adres http(s) z hostem.</summary>
    private static bool IsStartUrl(string? url)
    {
        if (url is not { Length: > 0 and <= 2048 } || url.Any(c => c <= ' ' || c is >= '\u007F'))
        {
            return false;
        }
        return Uri.TryCreate(url, UriKind.Absolute, out var u)
            && u.Scheme is "https" or "http"
            && u.Host.Length > 0;
    }

    // ---- Wnioski ----

    public async Task<PamRequestable> RequestableAsync(string token, CancellationToken ct = default)
    {
        var answer = await SendAsync<PamRequestable>(HttpMethod.Get, "requestable", null, token, ct);
        // On top of the usual id and name checks, every account must have a positive MaxMinutes
        // and DefaultMinutes. Otherwise the whole list is rejected.
        if (answer.Servers is null || !answer.Servers.All(static s =>
                s is not null && s.Id != Guid.Empty && s.Name is not null && s.Accounts is not null
                && s.Accounts.All(static a => a is not null && a.Id != Guid.Empty && a.Name is not null
                    && a.MaxMinutes > 0 && a.DefaultMinutes > 0)))
        {
            throw Protocol(MaxDbUserLength);
        }
        // Returns fresh objects with cleaned names, the protocol capped at 32 characters and the
        // template at 128. Accounts cannot be null here because of the check above.
        return new PamRequestable(answer.Servers.Select(static s => s with
        {
            Name = PamCatalogMapper.Display(s.Name),
            Protocol = s.Protocol is null ? null : PamRequests.Plain(s.Protocol, 32),
            Accounts = s.Accounts!.Select(static a => a with
            {
                Name = PamCatalogMapper.Display(a.Name),
                Template = a.Template is null ? null : PamRequests.Plain(a.Template, 128),
            }).ToList(),
        }).ToList());
    }

    public async Task<PamCreatedRequest> CreateRequestAsync(string token, PamRequestDraft draft,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // StartAt is converted to UTC and sent with a literal Z. For example, 14:30:00 at offset
        // +02:00 goes out as 12:30:00Z on the matching date.
        var body = new PamCreateRequestBody(
            Server: draft.Server,
            Account: draft.Account,
            Reason: draft.Reason,
            DurationMinutes: draft.DurationMinutes,
            StartAt: draft.StartAt?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture),
            Ticket: draft.Ticket,
            Extends: draft.Extends);
        var answer = await SendAsync<PamCreatedRequest>(HttpMethod.Post, "requests",
            body, token, ct);
        // Because && binds tighter than ||, the grant's end-after-start check applies only when a
        // grant is present.
        if (answer.Id == Guid.Empty || string.IsNullOrEmpty(answer.State)
            || answer.ExpiresAt == default
            || answer.Grant is not null && answer.Grant.EndsAt <= answer.Grant.StartsAt)
        {
            throw Protocol(MaxDbUserLength);
        }
        return answer with { State = PamRequests.Plain(answer.State, 32) };
    }

    public async Task<PamBreakGlassResult> BreakGlassAsync(string token, PamBreakGlassDraft draft,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // These local checks throw ArgumentException before anything reaches the gateway.
        if (draft.Server == Guid.Empty || draft.Account == Guid.Empty)
        {
            throw new ArgumentException("A use names a server and an account.", nameof(draft));
        }
        if (!PamBreakGlass.IsCode(draft.Code))
        {
            throw new ArgumentException("The code is six digits.", nameof(draft));
        }
        // A null reason is sent as an empty string, and a blank ticket is sent as null.
        var body = new PamBreakGlassBody(draft.Server, draft.Account, draft.Reason ?? "",
            string.IsNullOrWhiteSpace(draft.Ticket) ? null : draft.Ticket, draft.Code);
        var answer = await SendAsync<PamBreakGlassResult>(HttpMethod.Post, "breakglass",
            body, token, ct);
        // The shape of the answer is judged entirely by PamBreakGlass.Valid.
        if (!PamBreakGlass.Valid(answer))
        {
            throw Protocol(201);
        }
        return answer with { State = PamRequests.Plain(answer.State, 32) };
    }

    public async Task<IReadOnlyList<PamRequestInfo>> RequestsAsync(string token,
        CancellationToken ct = default)
    {
        // Lists the caller's own requests. Each entry passes CheckRequest without an expected id,
        // and one bad entry fails the whole list.
        var answer = await SendAsync<PamRequestListAnswer>(HttpMethod.Get, "requests?scope=mine",
            null, token, ct);
        if (answer.Requests is null)
        {
            throw Protocol(MaxDbUserLength);
        }
        return answer.Requests.Select(r => CheckRequest(r, null)).ToList();
    }

    public async Task<PamRequestInfo> GetRequestAsync(string token, Guid id,
        TimeSpan? wait = null, string? since = null, CancellationToken ct = default)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A request has an id.", nameof(id));
        }
        var path = "requests/" + id.ToString("D");
        // The wait is rounded up and capped at MaxWait: 2.3 s sends wait=3, and 40 s sends
        // wait=15. A zero, negative or null wait, and with it any since value, makes a plain GET.
        if (wait is { } w && w > TimeSpan.Zero)
        {
            var seconds = (int)Math.Min(Math.Ceiling(w.TotalSeconds), MaxWait.TotalSeconds);
            path += "?wait=" + seconds.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(since))
            {
                path += "&since=" + Uri.EscapeDataString(since);
            }
        }
        // The 20-second CallDeadline in SendAsync stays above the longest wait of 15 s that can be
        // asked for.
        var answer = await SendAsync<PamRequestInfo>(HttpMethod.Get, path, null, token, ct);
        return CheckRequest(answer, id);
    }

    public Task<PamRequestStateAnswer> CancelAsync(string token, Guid id,
        CancellationToken ct = default) => RequestStepAsync(token, id, "cancel", ct);

    public Task<PamRequestStateAnswer> ReleaseAsync(string token, Guid id,
        CancellationToken ct = default) => RequestStepAsync(token, id, "release", ct);

    /// <summary>
    /// Posts to requests/{id}/{step}. The answer must name the same id and a non-empty state.
    /// </summary>
    private async Task<PamRequestStateAnswer> RequestStepAsync(string token, Guid id, string step,
        CancellationToken ct)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A request has an id.", nameof(id));
        }
        var answer = await SendAsync<PamRequestStateAnswer>(HttpMethod.Post,
            "requests/" + id.ToString("D") + "/" + step, null, token, ct);
        if (answer.Id != id || string.IsNullOrEmpty(answer.State))
        {
            throw Protocol(MaxDbUserLength);
        }
        return answer with { State = PamRequests.Plain(answer.State, 32) };
    }

    /// <summary>
    /// When asked is null, as in the list call, any non-empty id is accepted; otherwise the id must
    /// equal asked. Returns a copy with every text field cleaned and capped.
    /// </summary>
    private static PamRequestInfo CheckRequest(PamRequestInfo r, Guid? asked)
    {
        if (r is null || r.Id == Guid.Empty || asked is { } a && r.Id != a
            || r.State is null || r.Kind is null || r.ServerName is null || r.AccountName is null
            || r.Template is null || r.Etag is not { Length: > 0 and <= MaxEtagLength }
            || r.Reason is null || r.Approvals < 0 || r.Minutes <= 0
            || r.Grant is not null && r.Grant.EndsAt <= r.Grant.StartsAt
            || r.Reviews is not null && !r.Reviews.All(static v =>
                v is not null && v.Decision is not null && v.Reviewer is not null))
        {
            throw Protocol(MaxDbUserLength);
        }
        return r with
        {
            Kind = PamRequests.Plain(r.Kind, 32),
            State = PamRequests.Plain(r.State, 32),
            ServerName = PamCatalogMapper.Display(r.ServerName),
            AccountName = PamCatalogMapper.Display(r.AccountName),
            Template = PamRequests.Plain(r.Template, 128),
            Ticket = r.Ticket is null ? null : PamRequests.Plain(r.Ticket, MaxEtagLength),
            Reason = PamRequests.Plain(r.Reason, MaxRequestTextLength),
            Reviews = r.Reviews?.Select(static v => v with
            {
                Decision = PamRequests.Plain(v.Decision, 16),
                Reviewer = PamCatalogMapper.Display(v.Reviewer),
                Comment = v.Comment is null ? null : PamRequests.Plain(v.Comment, MaxRequestTextLength),
            }).ToList(),
        };
    }

    public async Task<PamDbPass> DbPassAsync(string token, Guid server, Guid account,
        CancellationToken ct = default)
    {
        var pass = await SendAsync<PamDbPass>(HttpMethod.Post, "tickets",
            new PamTicketRequest(server, account, [DbPassKind]), token, ct);
        // DbUser must have three non-empty parts split by colons. The fingerprint here may use hex
        // digits in either case, unlike the VNC and web checks.
        if (pass.Id == Guid.Empty || string.IsNullOrEmpty(pass.Ticket) || pass.ExpiresAt == default
            || pass.ValidUntil == default
            || !string.Equals(pass.Kind, DbPassKind, StringComparison.Ordinal)
            || pass.DbHost is not { Length: > 0 and <= MaxDbHostLength } || string.IsNullOrWhiteSpace(pass.DbHost)
            || !IsPlainText(pass.DbHost)
            || pass.DbPort is < 1 or > 65535
            || pass.DbUser is not { Length: > 0 and <= MaxDbUserLength } || !IsPlainText(pass.DbUser)
            || !IsTriple(pass.DbUser)
            || pass.Database is { } db && (db.Length > MaxDatabaseLength || !IsPlainText(db))
            || pass.GatewayCertSpkiSha256 is not { } cert || !Sha256HexShape.IsMatch(cert))
        {
            throw Protocol(MaxDbUserLength);
        }
        return pass;
    }

    public async Task RevokeDbPassAsync(string token, Guid id, CancellationToken ct = default)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A pass has an id.", nameof(id));
        }
        // A 404 with code "request.invalid" is absorbed, so revoking an unknown pass ends quietly.
        // Every other failure propagates.
        try
        {
            await SendAsync<object>(HttpMethod.Post, "tickets/" + id.ToString("D") + "/revoke",
                null, token, ct, expectBody: false);
        }
        catch (PamApiException e) when (e.Status == 404 && e.Code == "request.invalid")
        {
        }
    }

    public async Task<IReadOnlySet<Guid>?> UiTreeAsync(string token, CancellationToken ct = default)
    {
        PamUiTree tree;
        // A 404 with code "request.invalid" returns null, which is distinct from an empty set.
        try
        {
            tree = await SendAsync<PamUiTree>(HttpMethod.Get, "ui/tree", null, token, ct);
        }
        catch (PamApiException e) when (e.Status == 404 && e.Code == "request.invalid")
        {
            return null;
        }
        if (tree.Closed is not { } closed || closed.Count > MaxUiClosed)
        {
            throw Protocol(MaxDbUserLength);
        }
        var result = new HashSet<Guid>();
        foreach (var entry in closed)
        {
            // Each entry must be a GUID in the hyphenated "D" form, or the whole tree is rejected.
            // Duplicate entries collapse into one in the set.
            if (entry is null || !Guid.TryParseExact(entry, "D", out var folder))
            {
                throw Protocol(MaxDbUserLength);
            }
            result.Add(folder);
        }
        return result;
    }

    public async Task SetUiTreeAsync(string token, IReadOnlyCollection<Guid> folders,
        bool open, CancellationToken ct = default)
    {
        // Duplicates are removed before chunking, and an empty collection sends nothing. A 404
        // "request.invalid" on any chunk stops the loop, leaving the later chunks unsent.
        foreach (var part in folders.Distinct().Chunk(MaxUiFolders))
        {
            try
            {
                await SendAsync<object>(HttpMethod.Post, "ui/tree",
                    new PamUiTreeChange(part, open), token, ct, expectBody: false);
            }
            catch (PamApiException e) when (e.Status == 404 && e.Code == "request.invalid")
            {
                return;
            }
        }
    }

    public async Task<IReadOnlySet<(Guid Server, Guid Account)>?> UiFavoritesAsync(string token,
        CancellationToken ct = default)
    {
        PamUiFavorites listed;
        try
        {
            listed = await SendAsync<PamUiFavorites>(HttpMethod.Get, "ui/favorites", null, token, ct);
        }
        catch (PamApiException e) when (e.Status == 404 && e.Code == "request.invalid")
        {
            return null;
        }
        if (listed.Favorites is not { } pairs || pairs.Count > MaxRequestTextLength)
        {
            throw Protocol(MaxDbUserLength);
        }
        var result = new HashSet<(Guid, Guid)>();
        foreach (var pair in pairs)
        {
            // Both ids must be present as "D"-form GUID strings. Repeated pairs collapse into one
            // in the set.
            if (pair?.Server is null || pair.Account is null
                || !Guid.TryParseExact(pair.Server, "D", out var server)
                || !Guid.TryParseExact(pair.Account, "D", out var account))
            {
                throw Protocol(MaxDbUserLength);
            }
            result.Add((server, account));
        }
        return result;
    }

    public async Task SetUiFavoriteAsync(string token, Guid server, Guid account, bool on,
        CancellationToken ct = default)
    {
        // A 404 with code "request.invalid" is absorbed, so the call ends without error.
        try
        {
            await SendAsync<object>(HttpMethod.Post, "ui/favorites",
                new PamUiFavoriteChange(server, account, on), token, ct, expectBody: false);
        }
        catch (PamApiException e) when (e.Status == 404 && e.Code == "request.invalid")
        {
        }
    }

    public async Task<PamTicketEnd?> TicketEndAsync(string token, Guid id,
        CancellationToken ct = default)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A ticket has an id.", nameof(id));
        }
        PamTicketEnd end;
        try
        {
            // A 404 with code "request.invalid" returns null instead of a state.
            end = await SendAsync<PamTicketEnd>(HttpMethod.Get, "tickets/" + id.ToString("D") + "/end",
                null, token, ct);
        }
        catch (PamApiException e) when (e.Status == 404 && e.Code == "request.invalid")
        {
            return null;
        }
        // "running" drops any reason. "ended" keeps a reason only when it is "closed" or listed in
        // AppEndReasons, so ended with "other" yields a null reason.
        return end.State switch
        {
            TicketRunning => new PamTicketEnd(TicketRunning, null),
            TicketEnded => new PamTicketEnd(TicketEnded,
                end.Reason is { } reason && (reason is "closed"
                        || PamErrorText.AppEndReasons.Contains(reason))
                    ? reason : null),
            _ => throw Protocol(MaxDbUserLength),
        };
    }

    private static bool IsPlainText(string text) => PamPlainText.IsPlain(text);

    private static bool IsTriple(string user)
    {
        // "a:b:c" passes, while "a::c", "a:b" and "a:b:c:d" fail.
        var parts = user.Split(':');
        return parts is { Length: 3 } && parts.All(p => p.Length > 0);
    }

    // ---- Transport ----

    private static readonly Regex LowerHexSha256 = new(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts both upper and lower case and is used only for database passes; LowerHexSha256
    /// serves VNC and web tickets.
    /// </summary>
    private static readonly Regex Sha256HexShape = new(@"^[0-9a-fA-F]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Every shape failure becomes code "protocol", with the given number as its status.
    /// </summary>
    private static PamApiException Protocol(int status, Exception? inner = null)
        => new("protocol", status, null, null, inner);

    /// <summary>
    /// Shared transport: build the request, reset the TLS observation, send, map failures to
    /// exceptions, then read and parse a bounded body. An optional client lets KerberosAsync reuse
    /// this path through its own connection pool.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, string? token,
        CancellationToken ct, bool expectBody = true, HttpClient? http = null) where T : class
    {
        // The path begins with a slash, so it replaces any path in Origin. A query such as
        // "requests?scope=mine" is carried along.
        using var request = new HttpRequestMessage(method, new Uri(Address.Origin, "/api/v1/" + path));
        if (token is not null)
        {
            // TryAddWithoutValidation adds the token as it stands, without header parsing.
            request.Headers.TryAddWithoutValidation(PamGatewayHttp.TokenHeader, token);
        }
        if (body is not null)
        {
            // The body is serialized with the shared PamJson.Options and sent as UTF-8 JSON.
            request.Content = new StringContent(JsonSerializer.Serialize(body, PamJson.Options), Encoding.UTF8,
                "application/json");
        }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The token reaches ReadBoundedAsync too, so the deadline covers connecting, sending, the
        // headers and reading the body.
        cts.CancelAfter(CallDeadline);
        HttpResponseMessage response;
        if (_tls is not null)
        {
            // A connection reused from the pool makes no handshake, so nothing stale may speak for it.
            _tls.Seen = null;
            _tls.Verdict = PamTlsVerdict.Refused;
        }
        try
        {
            // ResponseHeadersRead returns as soon as headers arrive, so the body is read only
            // through the bounded reader.
            response = await (http ?? _http).SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new PamApiException("timeout", null, null, null, e);
        }
        catch (HttpRequestException e)
        {
            // A handshake the pin refused is told as the certificate it presented; any other
            // failure to reach the gateway is "network".
            throw _tls?.Seen is { } seen && _tls.Verdict != PamTlsVerdict.Trusted
                ? new PamCertificateException(_tls.Verdict switch
                {
                    PamTlsVerdict.Changed => "tls.changed",
                    PamTlsVerdict.Unreadable => "tls.pins",
                    _ => "tls.unknown",
                }, seen, _tls.Pinned, e)
                : new PamApiException(PamErrorCodes.Network, null, null, null, e);
        }
        using (response)
        {
            // A 429 becomes RateLimited together with the Retry-After delay, and its body is never
            // read.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                throw new PamApiException(PamErrorCodes.RateLimited, (int)response.StatusCode, null,
                    RetryAfterOf(response));
            }
            if (!response.IsSuccessStatusCode)
            {
                // An error body is read under the smaller cap. If it is not valid JSON, the code
                // falls back to "protocol" and the parsed error is null.
                var bytes = await ReadBoundedAsync(response, MaxErrorBytes, (int)response.StatusCode, cts.Token)
                    .ConfigureAwait(false);
                PamErrorBody? error;
                try
                {
                    error = JsonSerializer.Deserialize<PamErrorBody>(bytes, PamJson.Options);
                }
                catch (Exception e) when (e is JsonException or NotSupportedException)
                {
                    error = null;
                }
                throw new PamApiException(error?.Code ?? "protocol", (int)response.StatusCode, error);
            }
            if (!expectBody)
            {
                // The body is left unread and the response is disposed on return. Callers pass
                // object and discard the null.
                return null!;
            }
            var answerBytes = await ReadBoundedAsync(response, MaxAnswerBytes, (int)response.StatusCode, cts.Token)
                .ConfigureAwait(false);
            try
            {
                // A JSON literal null turns into a JsonException, so it becomes a protocol error
                // with the HTTP status.
                return JsonSerializer.Deserialize<T>(answerBytes, PamJson.Options)
                    ?? throw new JsonException("No answer.");
            }
            catch (Exception e) when (e is JsonException or NotSupportedException)
            {
                throw Protocol((int)response.StatusCode, e);
            }
        }
    }

    /// <summary>
    /// A delta in seconds is used as given. A date is turned into the time left, or zero if it has
    /// passed, and an absent header gives null.
    /// </summary>
    private static TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header?.Delta is { } delta)
        {
            return delta;
        }
        return header?.Date is { } date
            ? date > DateTimeOffset.UtcNow ? date - DateTimeOffset.UtcNow : TimeSpan.Zero
            : null;
    }

    /// <summary>Czyta odpowiedź z limitem.</summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpResponseMessage response, int limit, int status, CancellationToken ct)
    {
        // A declared length over the limit fails before reading. An undeclared length is caught by
        // the loop below.
        if (response.Content.Headers.ContentLength is { } declared && declared > limit)
        {
            throw Protocol(status);
        }
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk.AsMemory(), ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so the buffer never exceeds the limit: with 65,536,
            // exactly 65,536 bytes pass and one byte more throws.
            if (buffer.Length + read > limit)
            {
                throw Protocol(status);
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// The Kerberos client is detached under the lock and disposed outside it. Later KerberosHttp
    /// calls throw ObjectDisposedException, and _http is disposed together with its handler.
    /// </summary>
    public void Dispose()
    {
        HttpClient? kerberosHttp;
        lock (_kerberosLock)
        {
            _disposed = true;
            kerberosHttp = _kerberosHttp;
            _kerberosHttp = null;
        }
        kerberosHttp?.Dispose();
        _http.Dispose();
    }
}
