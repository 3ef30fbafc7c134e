using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using Braromex.Pam.Contracts.Web;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// One live web session over the PAM relay: the certificate authority the gateway signs
/// the browser's connections with, the local proxy the WebView2 control points at, and
/// the control connection that keeps it all alive.
///
/// The access ticket travels in the Open frame. The session key from the gateway's answer
/// is only used to attach the local proxy's connections to this session.
///
/// The control connection is the only life line of the session: when it drops or falls
/// silent, the session ends and every outstanding credential request is cancelled.
/// </summary>
public sealed class PamWebSession : IAsyncDisposable
{
    /// <summary>The end reason for a session this client closed.</summary>
    public const string EndClosed = "closed";
    /// <summary>The end reason for a session whose control connection dropped or fell silent.</summary>
    public const string EndControlLost = "control_lost";
    /// <summary>The end reason for a session the gateway sent something this client does not speak.</summary>
    public const string EndClientProtocol = "client_protocol_error";

    /// <summary>The notice keys that refuse a destination. They carry the address as a
    /// <c>host:port</c> string.</summary>
    public static IReadOnlyList<string> RefusalNoticeKeys { get; } = new[]
    {
        "web.blocked", "denied", "path_ambiguous", "target_address_refused",
        "cert_mismatch", "upload_refused", "download_refused",
    };

    /// <summary>The username the local proxy authenticates; it is not a secret.</summary>
    public const string ProxyUserName = "braromex";

    /// <summary>How many per-site credential requests may be outstanding at once.</summary>
    public const int MaxPendingCredentials = 4;

    private const int MaxRefusalsKept = 64;
    private const string WebCredentialRefused = "web.credential_refused";

    private readonly PamWebTicket _ticket;
    private readonly PamWebTimings _timings;
    private readonly SslStream _control;
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly Queue<Pending> _pending = new();
    private readonly Dictionary<string, (string key, long at)> _refusals =
        new(StringComparer.Ordinal);
    private readonly Queue<string> _refusalOrder = new();
    private readonly byte[] _sessionKey = GC.AllocateArray<byte>(32, pinned: true);
    private readonly byte[] _proxySecret = GC.AllocateArray<byte>(32, pinned: true);
    private readonly TaskCompletionSource<PamWebEnd> _ended =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly long _openedAt = Stopwatch.GetTimestamp();

    private PamWebRelay? _relay;
    private long _lastHeard = Stopwatch.GetTimestamp();
    private int _finished;

    private PamWebSession(
        PamWebTicket ticket, PamWebTimings timings, SslStream control, OpenedFrame opened)
    {
        _ticket = ticket;
        _timings = timings;
        _control = control;
        SessionId = opened.SessionId;
        opened.SessionKey.AsSpan().CopyTo(_sessionKey);
        opened.ProxySecret.AsSpan().CopyTo(_proxySecret);
        CaDer = (byte[])opened.CaDer.Clone();
        CaSpkiSha256 = opened.CaSpkiSha256;
        Username = opened.Username;
        StartUrl = opened.StartUrl;
        // A notice that cleans to an empty string is shown as no notice.
        Notice = opened.Notice is null
            ? null
            : PamErrorText.CleanNotice(opened.Notice) is { Length: > 0 } notice ? notice : null;
        FilesHint = opened.Hints.Files;
        ClipboardHint = opened.Hints.Clipboard;
        IdleSeconds = opened.IdleS;
        MaxEnd = opened.MaxEnd;
        ServerTime = opened.ServerTime;
    }

    // ---- facts shown before the WebView2 starts -----------------------------------------

    public Guid SessionId { get; }
    public string ServerName => _ticket.ServerName;
    public string AccountName => _ticket.AccountName;
    public string Username { get; }
    public string StartUrl { get; }
    public byte[] CaDer { get; }
    public string CaSpkiSha256 { get; }
    public string? Notice { get; }
    public string FilesHint { get; }
    public string ClipboardHint { get; }
    public int IdleSeconds { get; }
    public DateTimeOffset? MaxEnd { get; }
    public DateTimeOffset ServerTime { get; }

    /// <summary>How long the session may still live, by the gateway's clock.</summary>
    public TimeSpan? MaxLength
    {
        get
        {
            if (MaxEnd is not DateTimeOffset end) return null;
            // The length is measured against ServerTime from the Opened frame, not the local
            // clock, and is never negative. For example, MaxEnd 10:30 with ServerTime 10:00 gives
            // 30 minutes, and an end already past gives zero.
            return end > ServerTime ? end - ServerTime : TimeSpan.Zero;
        }
    }

    /// <summary>How long the session has been up on this machine.</summary>
    public TimeSpan Elapsed => Stopwatch.GetElapsedTime(_openedAt);

    /// <summary>The local proxy the WebView2 control is pointed at.</summary>
    public IPEndPoint RelayEndPoint => _relay!.EndPoint;

    public int RelayPort => RelayEndPoint.Port;

    public bool HasEnded => Volatile.Read(ref _finished) == 1;

    public Task<PamWebEnd> Completion => _ended.Task;

    internal byte[] SessionKeyBuffer => _sessionKey;

    internal byte[] ProxySecretBuffer => _proxySecret;

    /// <summary>The local proxy password, base64-encoded. Not available once the session
    /// has ended.</summary>
    public string ProxyPassword()
    {
        lock (_gate)
        {
            // The secret is read under the gate so it cannot be read mid-zeroing by Finish.
            if (HasEnded) throw new InvalidOperationException("The web session has ended.");
            return Convert.ToBase64String(_proxySecret);
        }
    }

    /// <summary>The notice key that refused a destination, if one did within
    /// <paramref name="within"/>; otherwise null.</summary>
    public string? RefusalFor(string host, int port, TimeSpan within)
    {
        // A negative window never matches.
        if (within < TimeSpan.Zero) return null;
        lock (_gate)
        {
            return _refusals.TryGetValue(Authority(host, port), out var entry) &&
                   Stopwatch.GetElapsedTime(entry.at) <= within
                ? entry.key
                : null;
        }
    }

    public event Action<PamWebEnd>? Ended;

    /// <summary>A notice from the gateway that the session did not consume itself.</summary>
    public event Action<string, IReadOnlyList<string>>? NoticeReceived;

    /// <summary>Dials the gateway, sends the Open frame and starts the session on its
    /// answer. The session runs until <see cref="CloseAsync"/> or the loss of the control
    /// connection.</summary>
    public static Task<PamWebSession> OpenAsync(
        PamWebTicket ticket, string clientVersion, string uiLanguage,
        CancellationToken ct = default)
        => OpenAsync(ticket, clientVersion, uiLanguage, PamWebTimings.Default, ct);

    internal static async Task<PamWebSession> OpenAsync(
        PamWebTicket ticket, string clientVersion, string uiLanguage, PamWebTimings timings,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(timings);

        var control = await PamWebRelay.DialAsync(
            ticket.WebHost, ticket.WebPort, ticket.GatewayCertSpkiSha256,
            timings.DialTimeout, ct).ConfigureAwait(false);
        WebRelayFrame? answer = null;
        try
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                deadline.CancelAfter(timings.FrameTimeout);
                using (var open = new OpenFrame(ticket.Ticket, Version(clientVersion), Language(uiLanguage)))
                    await WebRelayFrames.WriteAsync(control, open, deadline.Token).ConfigureAwait(false);
                answer = await WebRelayFrames.ReadAsync(
                    control, WebRelaySender.Gateway, deadline.Token).ConfigureAwait(false);
            }

            if (answer is OpenedFrame opened)
            {
                var session = new PamWebSession(ticket, timings, control, opened);
                session.Start();
                return session;
            }

            if (answer is RefusedFrame refused)
                throw new PamApiException(refused.Code, 0, refused.Sentence);

            throw new PamApiException("web.bad_answer", 0, null);
        }
        catch (Exception ex)
        {
            // The control stream belongs to the session only after Start. On any failure before
            // that, it is disposed here.
            await control.DisposeAsync().ConfigureAwait(false);
            if (ex is PamApiException) throw;
            // Cancellation is rethrown as-is only when it came from the caller's token. A
            // FrameTimeout expiry reaches here as OperationCanceledException too and is reported
            // as "network".
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            if (ex is WebRelayFrameException)
                throw new PamApiException("web.bad_answer", 0, null, null, ex);
            throw new PamApiException("network", 0, null, null, ex);
        }
        finally
        {
            // The answer frame is disposed whether or not a session was built. The constructor
            // copies the key and the secret into its own pinned buffers, and clones the CA.
            answer?.Dispose();
        }
    }

    private static string Version(string version)
        => version is { Length: > 0 and <= 64 } &&
           version.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' or '+')
            ? version
            : "0";

    private static string Language(string language)
        => language is not null && WebRelayFrames.Languages.Contains(language)
            ? language
            : "en";

    private void Start()
    {
        // The relay is created before the loops start, so RelayEndPoint is set by the time
        // OpenAsync returns.
        _relay = new PamWebRelay(AttachAsync, _timings.FirstByteTimeout);
        // Both loops run unobserved. They report every failure through Finish, not through their
        // tasks.
        _ = ReadLoopAsync();
        _ = HeartbeatLoopAsync();
    }

    /// <summary>Dials a fresh connection to the gateway for the local proxy and attaches it
    /// to this session with the session key.</summary>
    private async Task<Stream> AttachAsync(CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        var control = await PamWebRelay.DialAsync(
            _ticket.WebHost, _ticket.WebPort, _ticket.GatewayCertSpkiSha256,
            _timings.DialTimeout, deadline.Token).ConfigureAwait(false);
        try
        {
            using (var deadlineControl = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token))
            {
                deadlineControl.CancelAfter(_timings.FrameTimeout);
                byte[] key = [];
                lock (_gate)
                {
                    if (HasEnded) throw new OperationCanceledException();
                    // The copy is taken under the gate, because Finish zeroes the session key
                    // under the same lock. Taken outside it, an attach racing the end could send a
                    // zeroed key.
                    _sessionKey.AsSpan().CopyTo(key = GC.AllocateArray<byte>(32, pinned: true));
                }
                using (var attach = new AttachFrame(SessionId, key))
                {
                    await WebRelayFrames.WriteAsync(control, attach, deadlineControl.Token).ConfigureAwait(false);
                }
                using var answer = await WebRelayFrames.ReadAsync(
                    control, WebRelaySender.Gateway, deadlineControl.Token).ConfigureAwait(false);
                if (answer is not OkFrame)
                    throw new IOException("The gateway did not accept the attach.");
            }
            return control;
        }
        catch
        {
            await control.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    // ---- the control connection -----------------------------------------------------------

    private async Task ReadLoopAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                using var frame = await WebRelayFrames.ReadAsync(
                    _control, WebRelaySender.Gateway, _stop.Token).ConfigureAwait(false);
                if (frame is null)
                {
                    Finish(new PamWebEnd(EndControlLost, PamErrorText.WebSessionLost()));
                    return;
                }
                Volatile.Write(ref _lastHeard, Stopwatch.GetTimestamp());

                if (!await HandleAsync(frame).ConfigureAwait(false)) return;
            }
        }
        catch (WebRelayFrameException)
        {
            Finish(new PamWebEnd(EndClientProtocol, PamErrorText.WebSessionProtocol()));
        }
        catch (Exception) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            Finish(new PamWebEnd(EndControlLost, PamErrorText.WebSessionLost()));
        }
    }

    /// <returns>false once the session has ended and the loop should stop.</returns>
    private async Task<bool> HandleAsync(WebRelayFrame frame)
    {
        switch (frame)
        {
            case PingFrame:
                await SendAsync(new PongFrame()).ConfigureAwait(false);
                return true;

            case PongFrame:
                return true;

            case EndFrame end:
                // An EndFrame is marked as ended by the gateway, and its sentence is cleaned
                // before it is shown.
                Finish(new PamWebEnd(end.Reason, PamErrorText.CleanSentence(end.Sentence), true));
                return false;

            case SecretFrame secret:
                return Deliver(secret);

            case NoticeFrame notice:
                OnNotice(notice);
                return true;

            default:
                // Any other frame is a gateway this client does not speak.
                Finish(new PamWebEnd(EndClientProtocol, PamErrorText.WebSessionProtocol()));
                return false;
        }
    }

    /// <summary>Pairs a secret with the next outstanding request - the gateway must return
    /// its requests in order, and echoes the action and the field back so a mismatch is a
    /// protocol error rather than a secret handed to the wrong window.</summary>
    private bool Deliver(SecretFrame secret)
    {
        Pending? pending;
        lock (_gate)
        {
            // Only the head of the queue can match, because the gateway answers in request order.
            // A secret whose action or field differs from the head is a protocol error, even when
            // a later entry would match.
            pending = _pending.Count > 0 && _pending.Peek() is var next &&
                      next.Action == secret.Action && next.Field == secret.Field
                ? _pending.Dequeue()
                : null;
        }
        if (pending is null)
        {
            Finish(new PamWebEnd(EndClientProtocol, PamErrorText.WebSessionProtocol()));
            return false;
        }

        var value = PamWebCredentialAnswer.Secret(
            secret.Action, secret.Field, secret.Value);
        // If the request was already cancelled, the answer never reaches a caller. It is disposed
        // here instead of being left holding the secret.
        if (!pending.Answer.TrySetResult(value))
            value.Dispose();

        return true;
    }

    private void OnNotice(NoticeFrame notice)
    {
        if (notice.Key == WebCredentialRefused)
        {
            // The gateway refused the oldest outstanding per-site credential request.
            Pending? pending;
            // A refusal carries no action or field, so it always goes to the oldest outstanding
            // request. With nothing outstanding, it falls through to NoticeReceived.
            lock (_gate) pending = _pending.Count > 0 ? _pending.Dequeue() : null;
            if (pending is not null)
            {
                pending.Answer.TrySetResult(PamWebCredentialAnswer.Refusal(
                    pending.Action, pending.Field,
                    PamErrorText.ForWebNotice(WebCredentialRefused)));
                return;
            }
        }
        else if (RefusalNoticeKeys.Contains(notice.Key) && notice.Args.Count > 0 &&
                 ParseAuthority(notice.Args[0]) is { } authority)
        {
            lock (_gate)
            {
                // Only a new authority is added to the eviction order. A repeat refusal just
                // updates the key and time in place, so the order holds each authority once, and
                // at most 64 are kept.
                if (!_refusals.ContainsKey(authority))
                {
                    _refusalOrder.Enqueue(authority);
                    // The oldest authority by first refusal is evicted, even if it was refused
                    // again more recently.
                    if (_refusalOrder.Count > MaxRefusalsKept)
                        _refusals.Remove(_refusalOrder.Dequeue());
                }
                _refusals[authority] = (notice.Key, Stopwatch.GetTimestamp());
            }
            return;
        }

        // Notices consumed above return early. Everything else reaches subscribers with a copied
        // argument array.
        NoticeReceived?.Invoke(notice.Key, notice.Args.ToArray());
    }

    /// <summary>A <c>host:port</c> notice argument - the host may be a bracketed address.</summary>
    private static string? ParseAuthority(string text)
    {
        // The last colon splits off the port, so a bracketed IPv6 address such as "[::1]:443"
        // parses as host "[::1]" and port 443.
        var colon = text.LastIndexOf(':');
        if (colon <= 0 ||
            !int.TryParse(text.AsSpan(colon + 1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var port) ||
            port is <= 0 or > 65535)
        {
            return null;
        }
        return Authority(text[..colon], port);
    }

    private static string Authority(string host, int port)
        => host.Trim('[', ']').TrimEnd('.').ToLowerInvariant() + ":" +
           port.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // ---- heartbeat and loss ---------------------------------------------------------------

    private async Task HeartbeatLoopAsync()
    {
        try
        {
            using var ticks = new PeriodicTimer(_timings.PingInterval);
            while (await ticks.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                // _lastHeard is refreshed by every frame the read loop gets, pongs included.
                // Silence longer than SilenceLimit between ticks ends the session even if writes
                // still succeed.
                if (Stopwatch.GetElapsedTime(Volatile.Read(ref _lastHeard)) > _timings.SilenceLimit)
                {
                    Finish(new PamWebEnd(EndControlLost, PamErrorText.WebSessionLost()));
                    return;
                }
                await SendAsync(new PingFrame()).ConfigureAwait(false);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            Finish(new PamWebEnd(EndControlLost, PamErrorText.WebSessionLost()));
        }
    }

    private async Task SendAsync(WebRelayFrame frame)
    {
        // One writer at a time. Pongs from the read loop and pings from the heartbeat share the
        // control stream.
        await _write.WaitAsync(_stop.Token).ConfigureAwait(false);
        try
        {
            await WebRelayFrames.WriteAsync(_control, frame, _stop.Token).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }

    /// <summary>Asks for one per-site credential. A queue past
    /// <see cref="MaxPendingCredentials"/> ends the session. Cancellation and the end of
    /// the session cancel the answer.</summary>
    public async Task<PamWebCredentialAnswer> RequestCredentialAsync(
        string action, string field, CancellationToken ct)
    {
        var pending = new Pending(action, field,
            new TaskCompletionSource<PamWebCredentialAnswer>(
                TaskCreationOptions.RunContinuationsAsynchronously));
        var queued = false;
        lock (_gate)
        {
            // A request past the limit, or one after the end, is cancelled and ends the whole
            // session. It does not wait, so a fifth caller with four outstanding tears everything
            // down.
            if (HasEnded || _pending.Count >= MaxPendingCredentials)
            {
                pending.Answer.TrySetCanceled();
                Finish(new PamWebEnd(EndClientProtocol, PamErrorText.WebSessionProtocol()));
            }
            else
            {
                _pending.Enqueue(pending);
                queued = true;
            }
        }
        if (queued)
        {
            // The request goes out after it is queued, so the secret that answers it always finds it.
            try { await SendAsync(new CredentialFrame(action, field)).ConfigureAwait(false); }
            catch (Exception) when (!_stop.IsCancellationRequested)
            {
                Finish(new PamWebEnd(EndControlLost, PamErrorText.WebSessionLost()));
            }
            catch (Exception)
            {
            }
        }

        // The cancel registration only completes the caller's task. The entry stays queued, so a
        // later secret or refusal still pairs with it in order, and TrySetResult then finds the
        // task done.
        await using var registration = ct.Register(() => pending.Answer.TrySetCanceled(ct)).ConfigureAwait(false);
        return await pending.Answer.Task.ConfigureAwait(false);
    }

    private sealed record Pending(
        string Action, string Field, TaskCompletionSource<PamWebCredentialAnswer> Answer);

    /// <summary>Tells the gateway the session is closed and ends it.</summary>
    public async Task CloseAsync()
    {
        if (HasEnded) return;
        try
        {
            // Closing is limited to 2 seconds and ignores every failure. The session ends locally
            // whether or not the gateway heard the Close frame.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _write.WaitAsync(deadline.Token).ConfigureAwait(false);
            try
            {
                await WebRelayFrames.WriteAsync(_control, new CloseFrame(), deadline.Token)
                    .ConfigureAwait(false);
            }
            finally
            {
                _write.Release();
            }
        }
        catch (Exception)
        {
        }
        Finish(new PamWebEnd(EndClosed, ""));
    }

    private void Finish(PamWebEnd end)
    {
        // Only the first caller runs the teardown. Later calls from the read loop, the heartbeat,
        // CloseAsync or a credential request return here, so the end reason is whichever came
        // first.
        if (Interlocked.Exchange(ref _finished, 1) == 1) return;

        PamWebSession.Pending[] pending;
        // Cancelling before the pending requests are taken stops both loops and any send in
        // progress. The catch filters on _stop then treat the errors that follow as expected, not
        // as a loss.
        _stop.Cancel();
        lock (_gate)
        {
            pending = _pending.ToArray();
            _pending.Clear();
            // The keys are zeroed under the gate, so ProxyPassword and AttachAsync either see a
            // live session or throw. They never read half-cleared bytes.
            CryptographicOperations.ZeroMemory(_sessionKey);
            CryptographicOperations.ZeroMemory(_proxySecret);
        }

        foreach (var abandoned in pending)
            abandoned.Answer.TrySetCanceled();
        _ = _relay?.StopAsync().AsTask();
        _control.Dispose();

        // A throwing subscriber must not stop _ended from completing, so exceptions from Ended are
        // swallowed.
        try { Ended?.Invoke(end); } catch (Exception) { }
        _ended.TrySetResult(end);
    }

    public async ValueTask DisposeAsync()
    {
        // When the session has already ended, disposal skips CloseAsync and only releases the
        // relay and the semaphore.
        if (!HasEnded) await CloseAsync().ConfigureAwait(false);
        if (_relay is not null) await _relay.DisposeAsync().ConfigureAwait(false);
        _write.Dispose();
        _stop.Dispose();
    }

    public override string ToString()
        => $"PamWebSession {{ SessionId = {SessionId}, ServerName = {ServerName}, " +
           $"AccountName = {AccountName}, Username = ***, SessionKey = ***, ProxySecret = ***, " +
           $"CaSpkiSha256 = {CaSpkiSha256}, StartUrl = {StartUrl}, " +
           $"RelayPort = {_relay?.EndPoint.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"}, " +
           $"Ended = {HasEnded} }}";
}
