using System.IO;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// One signed-in gateway token and what hangs on it: the catalogue tree, the folder and favourite
/// state, tickets and requests. A refusal that ends the token ends the session and raises
/// <see cref="Ended"/>; the process holds at most one current session.
/// </summary>
public sealed partial class PamGatewaySession : IDisposable
{
    /// <summary>How old the catalogue may be before a page that shows it reads it again.</summary>
    public static readonly TimeSpan CatalogMaxAge = TimeSpan.FromMinutes(5);

    private static PamGatewaySession? s_current;

    private readonly PamGatewayClient _client;
    private readonly TimeProvider _clock;
    private readonly string _token;
    private readonly string? _device;
    private readonly DateTimeOffset? _deviceExpiresAt;
    private readonly object _gate = new();
    private IPamTokenStore? _store;
    private int _ended;
    private bool _disposed;

    public PamGatewaySession(PamGatewayClient client, string login, string token, DateTimeOffset expiresAt,
        TimeProvider clock, string? device = null, DateTimeOffset? deviceExpiresAt = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentException.ThrowIfNullOrEmpty(token);
        _client = client;
        Login = login ?? "";
        _token = token;
        ExpiresAt = expiresAt;
        _clock = clock ?? TimeProvider.System;
        _device = device;
        _deviceExpiresAt = deviceExpiresAt;
    }

    /// <summary>The session the program works under, or null when none is signed in.</summary>
    public static PamGatewaySession? Current => Volatile.Read(ref s_current);

    /// <summary>Makes <paramref name="session"/> the current one; a different previous one is disposed.</summary>
    public static void SetCurrent(PamGatewaySession? session)
    {
        var previous = Interlocked.Exchange(ref s_current, session);
        if (previous is not null && !ReferenceEquals(previous, session)) previous.Dispose();
    }

    /// <summary>Signs the current session out at the gateway (best effort) and drops it.</summary>
    public static async Task EndCurrentAsync()
    {
        var session = Interlocked.Exchange(ref s_current, null);
        if (session is null) return;
        try
        {
            using var bound = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await session.LogoutAsync(bound.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is PamApiException or PamCertificateException or OperationCanceledException
                                      or ObjectDisposedException)
        {
            // The token is dropped here either way; the gateway lets it lapse.
        }
        finally
        {
            session.Dispose();
        }
    }

    /// <summary>
    /// A session over a token kept from an earlier run, or null when the token is blank or already
    /// past its expiry.
    /// </summary>
    public static PamGatewaySession? Resume(PamGatewayClient client, string? login, string? token,
        DateTimeOffset until, string? device)
    {
        ArgumentNullException.ThrowIfNull(client);
        if (string.IsNullOrEmpty(token) || until <= TimeProvider.System.GetUtcNow()) return null;
        return new PamGatewaySession(client, login ?? "", token, until, TimeProvider.System, device);
    }

    /// <summary>
    /// Signs in with a login and password. The result holds the session, or the challenge the
    /// second factor completes.
    /// </summary>
    public static async Task<PamSignIn> SignInAsync(PamGatewayClient client, string login, string password,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        var answer = await client.LoginAsync(login, password, ct).ConfigureAwait(false);
        return Begin(client, login, answer.MfaRequired, answer.Challenge, answer.Token, answer.ExpiresAt,
            viaKerberos: false);
    }

    /// <summary>
    /// Signs in with the Windows or Kerberos ticket of this account, presenting the device this
    /// gateway remembered so its second factor may be skipped.
    /// </summary>
    public static async Task<PamSignIn> SignInWithKerberosAsync(PamGatewayClient client, IPamTokenStore store,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(store);
        var answer = await client.KerberosAsync(store.Device(client.Address.PinKey) ?? "", ct).ConfigureAwait(false);
        return Begin(client, answer.Login ?? "", answer.MfaRequired, answer.Challenge, answer.Token, answer.ExpiresAt,
            viaKerberos: true);
    }

    private static PamSignIn Begin(PamGatewayClient client, string login, bool mfa, string? challenge,
        string? token, DateTimeOffset? expiresAt, bool viaKerberos)
    {
        if (mfa)
        {
            if (string.IsNullOrEmpty(challenge)) throw new PamApiException(PamErrorCodes.Protocol, null, null);
            return new PamSignIn(client, login, TimeProvider.System, challenge, null, viaKerberos);
        }
        if (string.IsNullOrEmpty(token) || expiresAt is not { } until)
            throw new PamApiException(PamErrorCodes.Protocol, null, null);
        var session = new PamGatewaySession(client, login, token, until, TimeProvider.System);
        return new PamSignIn(client, login, TimeProvider.System, null, session, viaKerberos);
    }

    /// <summary>
    /// Forgets the gateway's pinned certificate: the current session is signed out first, and the
    /// remembered device of that gateway goes with the pin.
    /// </summary>
    public static async Task ForgetCertificateAsync(PamCertificatePins pins, PamGatewayAddress address,
        IPamTokenStore? store = null)
    {
        ArgumentNullException.ThrowIfNull(pins);
        ArgumentNullException.ThrowIfNull(address);
        await EndCurrentAsync().ConfigureAwait(false);
        pins.Forget(address.PinKey);
        store?.ForgetDevice(address.PinKey);
    }

    public string Login { get; }

    public PamGatewayAddress Address => _client.Address;

    public DateTimeOffset ExpiresAt { get; }

    /// <summary>The token was signed out, refused or disposed; no call goes out any more.</summary>
    public bool IsEnded => Volatile.Read(ref _ended) != 0;

    /// <summary>Raised once, when the gateway refuses the token.</summary>
    public event Action<PamApiException>? Ended;

    /// <summary>Raised when the gateway refuses a ticket because the way to the server was closed after the catalogue was read.</summary>
    public event Action? WayClosed;

    public PamTree Tree { get; private set; } = PamTree.Empty;

    /// <summary>When the tree was last read; the minimum before the first read.</summary>
    public DateTimeOffset TreeLoadedAt { get; private set; } = DateTimeOffset.MinValue;

    public IReadOnlySet<Guid> ClosedFolders { get; private set; } = new HashSet<Guid>();

    public IReadOnlySet<(Guid Server, Guid Account)> Favourites { get; private set; } = new HashSet<(Guid, Guid)>();

    /// <summary>The certificate the gateway last presented under its pin.</summary>
    public byte[]? TrustedCertificateDer => _client.TrustedCertificateDer;

    /// <summary>Keeps the token (and a remembered device) in <paramref name="store"/>; the sign-out drops them.</summary>
    public void KeepTokenIn(IPamTokenStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        _store = store;
        store.Save(_token, ExpiresAt);
        if (!string.IsNullOrEmpty(_device) && _deviceExpiresAt is { } until)
            store.SaveDevice(Address.PinKey, _device, until);
    }

    /// <summary>Reads the catalogue, the closed folders and the favourites, and rebuilds the tree.</summary>
    public async Task RefreshCatalogAsync(CancellationToken ct = default)
    {
        var catalog = await CallAsync(t => _client.CatalogAsync(_token, t), ct).ConfigureAwait(false);
        var closed = await CallAsync(t => _client.UiTreeAsync(_token, t), ct).ConfigureAwait(false);
        var favourites = await CallAsync(t => _client.UiFavoritesAsync(_token, t), ct).ConfigureAwait(false);
        var tree = PamCatalogMapper.Map(catalog);
        lock (_gate)
        {
            Tree = tree;
            ClosedFolders = closed ?? ClosedFolders;
            Favourites = favourites ?? Favourites;
            TreeLoadedAt = _clock.GetUtcNow();
        }
    }

    /// <summary>
    /// Sends the folders folded (closed) and unfolded (opened) in the tree, in the order
    /// <see cref="PamTreeState.Changes"/> gives them, and keeps them as the new state.
    /// </summary>
    public async Task SetFoldsAsync(IReadOnlyCollection<Guid> folded, IReadOnlyCollection<Guid> unfolded,
        CancellationToken ct = default)
    {
        if (unfolded.Count > 0)
            await CallAsync(t => Done(_client.SetUiTreeAsync(_token, unfolded, true, t)), ct).ConfigureAwait(false);
        if (folded.Count > 0)
            await CallAsync(t => Done(_client.SetUiTreeAsync(_token, folded, false, t)), ct).ConfigureAwait(false);
        lock (_gate) ClosedFolders = PamTreeState.Apply(ClosedFolders, folded, unfolded);
    }

    /// <summary>Stars or unstars every account of the row, sending only the pairs that change.</summary>
    public async Task SetFavouriteAsync(PamTreeRow row, bool on, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        foreach (var (server, account) in PamFavourites.Changes(Favourites, row, on))
            await CallAsync(t => Done(_client.SetUiFavoriteAsync(_token, server, account, on, t)), ct).ConfigureAwait(false);
        lock (_gate) Favourites = PamFavourites.Apply(Favourites, row, on);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        if (IsEnded) return;
        try
        {
            await _client.LogoutAsync(_token, ct).ConfigureAwait(false);
        }
        finally
        {
            End();
        }
    }

    /// <summary>An RDP ticket; a published application asks for the app kind.</summary>
    public async Task<PamRdpTarget> OpenRdpTicketAsync(PamTreeRow row, Guid account, CancellationToken ct = default)
    {
        var server = Checked(row, account);
        var ticket = row.Protocol == PamCatalogMapper.ProtocolApp
            ? await CallAsync(t => _client.AppTicketAsync(_token, server, account, t), ct).ConfigureAwait(false)
            : await CallAsync(t => _client.TicketAsync(_token, server, account, t), ct).ConfigureAwait(false);
        return new PamRdpTarget(ticket);
    }

    public async Task<PamVncOpen> OpenVncTicketAsync(PamTreeRow row, Guid account, CancellationToken ct = default)
    {
        var ticket = await CallAsync(t => _client.VncTicketAsync(_token, Checked(row, account), account, t), ct)
            .ConfigureAwait(false);
        return new PamVncOpen(ticket.VncHost, ticket.VncPort, ticket.VncUser, ticket.Ticket,
            ticket.GatewayCertSpkiSha256, ticket.Notice is null ? null : PamErrorText.CleanNotice(ticket.Notice),
            ticket.Clipboard, ticket.RemoteInput ?? true);
    }

    public Task<PamWebTicket> OpenWebTicketAsync(PamTreeRow row, Guid account, CancellationToken ct = default) =>
        CallAsync(t => _client.WebTicketAsync(_token, Checked(row, account), account, t), ct);

    public Task<PamDbPass> OpenDbPassAsync(PamTreeRow row, Guid account, CancellationToken ct = default) =>
        CallAsync(t => _client.DbPassAsync(_token, Checked(row, account), account, t), ct);

    public Task RevokeDbPassAsync(Guid pass, CancellationToken ct = default) =>
        CallAsync(t => Done(_client.RevokeDbPassAsync(_token, pass, t)), ct);

    /// <summary>
    /// Why the gateway ended an application ticket, asking until it reports the end or
    /// <paramref name="wait"/> (ten seconds when null) has passed; null when it names no reason.
    /// </summary>
    public async Task<string?> WaitAppEndReasonAsync(Guid ticket, TimeSpan? wait, CancellationToken ct = default)
    {
        var deadline = _clock.GetUtcNow() + (wait ?? TimeSpan.FromSeconds(10));
        while (!IsEnded)
        {
            PamTicketEnd? end;
            try
            {
                end = await CallAsync(t => _client.TicketEndAsync(_token, ticket, t), ct).ConfigureAwait(false);
            }
            catch (PamApiException)
            {
                return null;
            }
            if (end is null) return null;
            if (end.State == PamGatewayClient.TicketEnded) return end.Reason;
            if (_clock.GetUtcNow() >= deadline) return null;
            await Task.Delay(TimeSpan.FromSeconds(1), _clock, ct).ConfigureAwait(false);
        }
        return null;
    }

    public Task<PamCreatedRequest> CreateRequestAsync(PamRequestDraft draft, CancellationToken ct = default) =>
        CallAsync(t => _client.CreateRequestAsync(_token, draft, t), ct);

    public Task<PamRequestInfo> GetRequestAsync(Guid id, CancellationToken ct = default) =>
        CallAsync(t => _client.GetRequestAsync(_token, id, null, null, t), ct);

    /// <summary>Asks for the request once it differs from the version <paramref name="since"/>, waiting up to <paramref name="wait"/>.</summary>
    public Task<PamRequestInfo> WaitRequestAsync(Guid id, string? since, TimeSpan wait, CancellationToken ct = default) =>
        CallAsync(t => _client.GetRequestAsync(_token, id, wait, since, t), ct);

    public Task<PamRequestStateAnswer> CancelRequestAsync(Guid id, CancellationToken ct = default) =>
        CallAsync(t => _client.CancelAsync(_token, id, t), ct);

    public Task<PamRequestStateAnswer> ReleaseRequestAsync(Guid id, CancellationToken ct = default) =>
        CallAsync(t => _client.ReleaseAsync(_token, id, t), ct);

    public Task<IReadOnlyList<PamRequestInfo>> RequestsAsync(CancellationToken ct = default) =>
        CallAsync(t => _client.RequestsAsync(_token, t), ct);

    public Task<PamRequestable> RequestableAsync(CancellationToken ct = default) =>
        CallAsync(t => _client.RequestableAsync(_token, t), ct);

    public Task<PamBreakGlassResult> BreakGlassAsync(PamBreakGlassDraft draft, CancellationToken ct = default) =>
        CallAsync(t => _client.BreakGlassAsync(_token, draft, t), ct);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        Interlocked.Exchange(ref _ended, 1);
        Interlocked.CompareExchange(ref s_current, null, this);
        _client.Dispose();
    }

    // The ticket is asked for the server the row stands for, and only for an account it lists.
    private static Guid Checked(PamTreeRow row, Guid account)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (!row.Accounts.Any(a => a.Id == account))
            throw new ArgumentException("The account is not one of the row's.", nameof(account));
        return row.ServerId;
    }

    private static async Task<object?> Done(Task call)
    {
        await call.ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// One call under this token: refused once the session has ended, and a refusal that ends the
    /// token ends the session.
    /// </summary>
    private async Task<T> CallAsync<T>(Func<CancellationToken, Task<T>> call, CancellationToken ct)
    {
        if (IsEnded) throw new PamApiException(PamErrorCodes.TokenInvalid, null, null);
        try
        {
            return await call(ct).ConfigureAwait(false);
        }
        catch (PamApiException e) when (e.EndsTheSession)
        {
            if (End()) Ended?.Invoke(e);
            throw;
        }
        catch (PamApiException e) when (e.Code == PamErrorCodes.TicketChannelOff)
        {
            WayClosed?.Invoke();
            throw;
        }
    }

    // Marks the session over once; the token leaves the store with it.
    private bool End()
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0) return false;
        try { _store?.Forget(_token); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The kept token is refused at its next use anyway.
        }
        return true;
    }
}
