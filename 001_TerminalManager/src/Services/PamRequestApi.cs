using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// The request and emergency operations over one authenticated session.
///
/// Every call links its cancellation with <see cref="PamCalls" />, so closing a window or a shutdown cancels a call in
/// flight through the same link.
/// </summary>
public sealed class PamSessionRequestApi : IPamRequestApi, IPamBreakGlassApi
{
    PamGatewaySession session;
    public PamSessionRequestApi(PamGatewaySession session) => this.session = session;

    /// <summary>
    /// The linked source is disposed after each call by the using in its caller, so no registration
    /// on the PamCalls token outlives the call.
    /// </summary>
    static CancellationTokenSource Link(CancellationToken ct) =>
        CancellationTokenSource.CreateLinkedTokenSource(ct, PamCalls.Token);

    // A certificate refusal must reach the screen as the same typed refusal the other failures use, with its own code.
    public static async Task<T> Call<T>(CancellationToken ct, Func<CancellationToken, Task<T>> call)
    {
        using var link = Link(ct);
        try
        {
            // The call must be awaited inside the try, or an asynchronous certificate failure
            // would escape the conversion.
            return await call(link.Token);
        }
        catch (PamCertificateException e)
        {
            // The status is 0 because no HTTP answer was read, and the original exception is kept
            // as the inner exception.
            throw new PamApiException(e.Code, 0, null, null, e);
        }
    }

    public Task<PamCreatedRequest> CreateAsync(PamRequestDraft draft, CancellationToken ct) =>
        Call(ct, t => session.CreateRequestAsync(draft, t));

    public Task<PamRequestInfo> GetAsync(Guid id, CancellationToken ct) =>
        Call(ct, t => session.GetRequestAsync(id, t));

    public Task<PamRequestInfo> WaitAsync(Guid id, string? since, TimeSpan wait, CancellationToken ct) =>
        Call(ct, t => session.WaitRequestAsync(id, since, wait, t));

    public Task<PamRequestStateAnswer> CancelAsync(Guid id, CancellationToken ct) =>
        Call(ct, t => session.CancelRequestAsync(id, t));

    public Task<PamRequestStateAnswer> ReleaseAsync(Guid id, CancellationToken ct) =>
        Call(ct, t => session.ReleaseRequestAsync(id, t));

    public Task<IReadOnlyList<PamRequestInfo>> ListAsync(CancellationToken ct) =>
        Call(ct, t => session.RequestsAsync(t));

    public Task<PamRequestable> RequestableAsync(CancellationToken ct) =>
        Call(ct, t => session.RequestableAsync(t));

    public async Task<PamBreakGlassResult> BreakGlassAsync(PamBreakGlassDraft draft, CancellationToken ct)
    {
        using var link = Link(ct);
        // This call does not go through Call, so it is awaited here to keep the linked source
        // alive until the call completes.
        try
        {
            return await session.BreakGlassAsync(draft, link.Token);
        }
        catch (PamCertificateException e)
        {
            throw new PamApiException(e.Code, 0, null, null, e);
        }
    }
}

/// <summary>
/// What the request screen shows for one request: the record the server gave and whether this process knows the
/// waiting stopped and is retrying.
///
/// <c>Retrying</c> and <c>LostCode</c> belong to the screen, not to the server's record.
/// </summary>
public sealed record PamRequestView(
    PamRequestInfo Info,
    bool Retrying = false,
    string? LostCode = null)
{
    /// <summary>Where the record is now; see <see cref="PamRequests.PhaseOf"/> for how the access clock decides "active".</summary>
    public PamRequestPhase PhaseAt(DateTimeOffset now) => PamRequests.PhaseOf(Info, now);

    /// <summary>Whether the engineer may still cancel in the current phase.</summary>
    public bool CanCancel(DateTimeOffset now) => PamRequests.CanCancel(PhaseAt(now));

    /// <summary>
    /// Whether Continue connects now: the local clock says the access is open. The server owns the clock; an open
    /// door that turns out to be closed is refused again at the moment of connection.
    /// </summary>
    public bool CanConnectNow(DateTimeOffset now) => PhaseAt(now) == PamRequestPhase.Active;
}
