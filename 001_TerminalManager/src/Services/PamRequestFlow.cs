using TerminalManager.Localization;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// Outcome of a change to a request (cancel or release), as callers and the view share it.
/// </summary>
public sealed record PamActionResult(bool Done, string? Message = null, string? State = null, string? Code = null);

/// <summary>
/// Outcome of creating a request, with the wording the user sees on failure.
/// </summary>
public sealed record PamRequestSendResult(PamRequestSendOutcome Kind, string? Message = null, string? Code = null);

/// <summary>
/// Cancels or releases a request and reports the outcome as a <see cref="PamActionResult"/>.
/// </summary>
public static class PamRequestActions
{
    /// <summary>Cancels the request; the result carries the state the portal decided.</summary>
    public static async Task<PamActionResult> CancelAsync(IPamRequestApi api, Guid id, CancellationToken ct = default)
    {
        try
        {
            PamRequestStateAnswer answer = await api.CancelAsync(id, ct);
            return new(true, null, answer.State, null);
        }
        catch (PamApiException ex)
        {
            return new(false, ex.Message, null, ex.Code);
        }
    }

    /// <summary>Gives the access back; a request that is no longer running gets its own wording.</summary>
    public static async Task<PamActionResult> ReleaseAsync(IPamRequestApi api, Guid id, CancellationToken ct = default)
    {
        try
        {
            PamRequestStateAnswer answer = await api.ReleaseAsync(id, ct);
            return new(true, null, answer.State, null);
        }
        catch (PamApiException ex) when (ex.Code == "request.not_pending")
        {
            return new(false, LocalizationService.T("This access is no longer running; there is nothing to give back."), null, ex.Code);
        }
        catch (PamApiException ex)
        {
            return new(false, ex.Message, null, ex.Code);
        }
    }
}

/// <summary>
/// Follows one PAM request with long polls until it leaves the pending phase.
/// </summary>
public sealed class PamRequestFlow(
    IPamRequestApi api,
    TimeProvider? clock = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null)
{
    private readonly IPamRequestApi _api = api ?? throw new ArgumentNullException(nameof(api));
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
    private CancellationTokenSource? _watch;
    private CancellationToken _watchOuter;
    private readonly object _gate = new();
    
    /// <summary>A wait that returns faster than this counts as an immediate answer.</summary>
    private static readonly TimeSpan TooFast = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Pause after an immediately-returning, unchanged wait, so the next poll does not return
    /// just as fast.
    /// </summary>
    private static readonly TimeSpan FastAnswerPause = TimeSpan.FromSeconds(3);


    /// <summary>
    /// Raised whenever a new view is published; invoked on the thread that publishes it.
    /// </summary>
    public event Action<PamRequestView>? Changed;


    /// <summary>The current request, or <c>null</c> before the first result.</summary>
    public Guid? RequestId { get; private set; }

    /// <summary>The current view, or <c>null</c> before the answer.</summary>
    public PamRequestView? View { get; private set; }

    /// <summary>
    /// Watches the request until it is decided or the token is cancelled.
    /// </summary>
    public Task WatchAsync(Guid id, CancellationToken ct) => WatchAsync(id, ct, null);

    /// <summary>
    /// Files the request and watches it until it is decided. A refusal comes back with the
    /// gateway's wording, and the form stays; a filed request is followed from its answer.
    /// </summary>
    public async Task<PamRequestSendResult> SendAsync(PamRequestDraft draft, CancellationToken ct)
    {
        PamCreatedRequest created;
        try
        {
            created = await _api.CreateAsync(draft, ct).ConfigureAwait(false);
        }
        catch (PamApiException ex)
        {
            return new(PamRequestSendOutcome.Refused, ex.Message, ex.Code);
        }
        await WatchAsync(created.Id, ct, Filed(created)).ConfigureAwait(false);
        return new(PamRequestSendOutcome.Filed);
    }

    /// <summary>
    /// Stops the current watch, cancels the request and publishes the decided state. When the
    /// cancel fails, the request is read again and, if it is still pending, watched again.
    /// </summary>
    public async Task<PamActionResult> CancelAsync(CancellationToken ct = default)
    {
        if (RequestId is not { } id) return new(false);


        CancellationTokenSource? watch;
        lock (_gate) watch = this._watch;
        // The watch may finish and dispose its source between reading the field and cancelling it;
        // that race is absorbed here.
        try { watch?.Cancel(); } catch (ObjectDisposedException) { /* the wait tore itself down */ }


        PamActionResult result = await PamRequestActions.CancelAsync(_api, id, ct).ConfigureAwait(false);
        if (result.Done && View is { } view && result.State is { Length: > 0 } state)
        {
            // Only the state changes; the rest of the view keeps its last known values.
            Publish(new(view.Info with { State = state }, false, null));
        }
        else if (!result.Done)
        {
            // A failed cancel may mean the request was decided elsewhere, so it is read again
            // before deciding whether to resume watching.
            await RefreshAsync(id, ct).ConfigureAwait(false);
            CancellationToken outer;
            // The resumed watch reuses the caller's outer token, not the linked one just
            // cancelled, so it stays tied to the original watch's lifetime.
            lock (_gate) outer = _watchOuter;
            if (!outer.IsCancellationRequested && View is { } current
                && PamRequests.PhaseOf(current.Info, _clock.GetUtcNow()) == PamRequestPhase.Pending)
            {
                // Started without awaiting so the cancel result returns at once; the new watch
                // replaces the stored source.
                _ = WatchAsync(id, outer);
            }
        }
        return result;
    }
    private async Task WatchAsync(Guid id, CancellationToken ct, PamRequestInfo? filed)
    {
        RequestId = id;
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The source and the outer token are stored together under the lock so a concurrent cancel
        // reads a matching pair.
        lock (_gate)
        {
            _watch = cts;
            _watchOuter = ct;
        }


        try { await LoopAsync(id, filed, cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* the view keeps the last known position */ }
        finally { lock (_gate) { if (ReferenceEquals(_watch, cts)) _watch = null; } }
    }

    private async Task LoopAsync(Guid id, PamRequestInfo? filed, CancellationToken ct)
    {
        PamRequestInfo info;
        while (true)
        {
            try
            {
                info = await _api.GetAsync(id, ct).ConfigureAwait(false);
                break;
            }
            catch (PamApiException ex)
            {
                // Before the first read the view falls back to the filed row, then to a row
                // holding only the id, so a retrying or failed state can still be shown.
                PamRequestInfo prior = View?.Info ?? filed ?? Placeholder(id);
                if (PamRequests.PollDelay(ex) is not { } retry)
                {
                    // A failure without a retry delay ends the watch with its code shown; one with
                    // a delay is shown as retrying and read again after the pause.
                    Publish(new(prior, false, ex.Code), force: true);
                    return;
                }
                Publish(new(prior, true, null), force: true);
                await _delay(retry, ct).ConfigureAwait(false);
            }
        }
        Publish(new(info, false, null), force: true);


        string? etag = info.Etag;
        // The first wait uses the full long-poll length; it is cut to zero only after a throttle.
        TimeSpan wait = PamGatewayClient.MaxWait;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The phase is checked against the clock each round, so a request that leaves the
            // pending phase by time alone also ends the loop.
            if (PamRequests.PhaseOf(info, _clock.GetUtcNow()) != PamRequestPhase.Pending) return;


            long started = _clock.GetTimestamp();
            PamApiException? failure = null;
            try
            {
                info = await _api.WaitAsync(id, etag, wait, ct).ConfigureAwait(false);
            }
            catch (PamApiException ex)
            {
                failure = ex;
            }

            if (failure is not null)
            {
                if (PamRequests.PollDelay(failure) is { } delay)
                {
                    // Throttled: the last known position stays and is shown as retrying.
                    Publish(new(info, true, null));
                    await _delay(delay, ct).ConfigureAwait(false);
                    // After a throttle the next wait asks for an immediate answer instead of a
                    // full long poll, so the view catches up as soon as the pause ends; a
                    // successful answer restores MaxWait.
                    wait = TimeSpan.Zero;
                }
                else
                {
                    Publish(new(info, false, failure.Code));
                    return;
                }
            }
            else
            {
                bool unchanged = info.Etag == etag;
                // A wait that returns in under a second with the same etag would otherwise be
                // re-issued at once and spin; this measures that case.
                bool immediate = _clock.GetElapsedTime(started) < TooFast;
                etag = info.Etag;
                // An unchanged answer is only published again to clear a retrying view.
                Publish(new(info, false, null), force: !unchanged || View is { Retrying: true });
                wait = PamGatewayClient.MaxWait;
                // Non-short-circuit & is fine here as both sides are plain bools already computed;
                // the pause applies only when the answer was both unchanged and immediate.
                if (unchanged & immediate)
                {
                    await _delay(FastAnswerPause, ct).ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// A stand-in row that carries only the id, used until the real request has been read.
    /// </summary>
    private static PamRequestInfo Placeholder(Guid id) => new(
        Id: id,
        Number: 0,
        Kind: "access",
        State: "unknown",
        ServerId: Guid.Empty,
        ServerName: "",
        AccountId: Guid.Empty,
        AccountName: "",
        Template: "",
        Minutes: 0,
        Reason: "",
        CreatedAt: default,
        ExpiresAt: default,
        Approvals: 0,
        Etag: "");


    private void Publish(PamRequestView view, bool force = true)
    {
        // Callers passing force false get no update; only forced publishes change View and raise
        // Changed.
        if (!force) return;
        View = view;
        Changed?.Invoke(view);
    }

    /// <summary>Reads the request once and publishes it; a failure keeps the last known view.</summary>
    public async Task RefreshAsync(Guid id, CancellationToken ct = default)
    {
        try
        {
            PamRequestInfo info = await _api.GetAsync(id, ct).ConfigureAwait(false);
            Publish(new(info, false, null), force: true);
        }
        catch (PamApiException) { /* keep the last known position */ }
        catch (OperationCanceledException) { /* ignore */ }
    }

    /// <summary>
    /// The placeholder row for a freshly created pending request, or <c>null</c> for any other state.
    /// </summary>
    private static PamRequestInfo? Filed(PamCreatedRequest c) =>
        c.State == "pending" ? Placeholder(c.Id) with { Number = c.Number, State = c.State, ExpiresAt = c.ExpiresAt, Quorum = c.Quorum } : null;
}

/// <summary>
/// One row of the user's own requests, with its display texts and the actions it allows.
/// </summary>
public sealed record PamMyRequestRow(
    PamRequestInfo Info,
    PamRequestPhase Phase,
    string StateText,
    string WindowText,
    string AnswersText,
    bool CanCancel,
    bool CanRelease,
    bool CanExtend)
{
    public override string ToString() => $"{Info.ServerName}, {Info.AccountName}, {StateText}";

    /// <summary>Builds the row for a request as of <paramref name="now"/>.</summary>
    public static PamMyRequestRow From(PamRequestInfo info, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        PamRequestPhase phase = PamRequests.PhaseOf(info, now);
        return new(
            info,
            phase,
            PamRequestText.State(phase),
            PamRequestText.Window(info, now, zone),
            PamRequestText.Answers(info, phase),
            PamRequests.CanCancel(phase),
            PamRequests.CanRelease(phase),
            PamRequests.CanExtend(phase, info.Kind));
    }
}
