using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using WelbeNo.Core;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// Raised when the Mac refused the request to share the screen or to open a
/// separate session.
///
/// It is distinct from <see cref="ArdSessionSelectDeclinedException"/> (the
/// request was cancelled), because the remedy differs.
/// </summary>
public sealed class ArdSessionSelectRefusedException : Exception
{
    public ArdSessionSelectRefusedException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Answers the Mac's question of what to do when someone is already using it.
///
/// One object is created per Connect and shared between its attempts: the
/// user is asked only the first time, and later attempts repeat that answer
/// rather than prompting again.
/// </summary>
public sealed class ArdSessionSelection
{
    private readonly ArdSessionSelectQuestion _ask;
    private readonly Action<string>? _waitingFor;
    private readonly string _username;
    private SessionSelectChoice? _choice;

    // What the Mac last said it had at the console. Recorded on every request,
    // so an error can name the account that was asked.
    private string _consoleUser = "";

    public ArdSessionSelection(string username, ArdSessionSelectQuestion ask, Action<string>? waitingFor = null)
    {
        ArgumentNullException.ThrowIfNull(ask);
        _username = username ?? "";
        _ask = ask;
        _waitingFor = waitingFor;
    }

    /// <summary>
    /// What the user answered, once they have — <see langword="null"/> until
    /// then.
    /// </summary>
    public SessionSelectChoice? Choice => _choice;

    /// <summary>
    /// A name fit for the workstation's own surfaces. Exposed so the signed-in
    /// account can be given the same treatment.
    /// </summary>
    public static string DisplayName(string consoleUser) => ConnectionRoutingPins.SafeForDisplay(consoleUser);

    /// <summary>
    /// Asks the user once and repeats that answer on every later request.
    /// </summary>
    public async Task<SessionSelectChoice> AnswerAsync(SessionSelectPrompt prompt, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        // Recorded before the cached-answer check, so Explain names the console user from the
        // latest request, not the first.
        _consoleUser = prompt.ConsoleUser;
        if (_choice is null)
        {
            // Only the first request reaches the user; later attempts of the same Connect reuse
            // this answer even when the prompt's flags differ.
            _choice = await _ask(prompt, cancellationToken).ConfigureAwait(false);
            // An answer the prompt does not allow is treated as a refusal.
            if (_choice != SessionSelectChoice.Cancel && !prompt.Allows(_choice.Value))
                _choice = SessionSelectChoice.Cancel;
            AppLog.Write("ard",
                $"SessionSelect: someone else is at the Mac (commands 0x{prompt.Flags:X}); "
                + $"answered {_choice}");
        }
        // Asking the user at the Mac means waiting for them to answer.
        if (_choice == SessionSelectChoice.AskToShare)
            _waitingFor?.Invoke(DisplayName(prompt.ConsoleUser));
        return _choice.Value;
    }

    /// <summary>
    /// Recognise the endings of the SessionSelect stage and name them
    /// truthfully; pass every other error through untouched so a wrong password
    /// or an unreachable host reads the same as before.
    /// </summary>
    public Exception Explain(AppleAuthenticationException error)
    {
        ArgumentNullException.ThrowIfNull(error);
        if (error.Stage != "SessionSelect") return error;

        var seconds = AppleSessionSelect.AnswerTimeout.TotalSeconds.ToString("0");
        // Rounded count for the plural form, while seconds is the formatted text; 30.4 s gives
        // limit 30 and "30".
        var limit = (long)Math.Round(AppleSessionSelect.AnswerTimeout.TotalSeconds);
        var account = DisplayName(_consoleUser);
        var asked = _choice == SessionSelectChoice.AskToShare;
        // Cancellation is checked first so a cancelled request never reads as a refusal. Order
        // matters: the NobodyAnswered case must precede the general refusal case.
        return error.InnerException switch
        {
            OperationCanceledException =>
                new ArdSessionSelectDeclinedException(error),
            SessionSelectRefusedException { NobodyAnswered: true } =>
                new ArdSessionSelectRefusedException(
                    asked
                        ? LocalizationService.P("{0} did not answer the request to share the screen within {1} second."
                            + "|{0} did not answer the request to share the screen within {1} seconds.", limit, account, seconds)
                        : LocalizationService.N("The Mac did not open the separate session within {0} second."
                            + "|The Mac did not open the separate session within {0} seconds.", limit),
                    error),
            SessionSelectRefusedException =>
                new ArdSessionSelectRefusedException(
                    asked
                        ? LocalizationService.T("{0} did not allow screen sharing.", account)
                        : LocalizationService.T("The Mac refused to open a separate session for {0}.", DisplayName(_username)),
                    error),
            ArgumentException =>
                new ArdSessionSelectRefusedException(
                    LocalizationService.T("The user name or the password is longer than the 64 bytes a separate session on the Mac accepts."),
                    error),
            _ => error
        };
    }
}

/// <summary>
/// The request to take over the Mac's screen was cancelled. Reported so the
/// workstation can say that rather than that the password was wrong.
/// </summary>
public sealed class ArdSessionSelectDeclinedException : Exception
{
    public ArdSessionSelectDeclinedException(Exception inner)
        : base(LocalizationService.T("Someone else is using this Mac, and the connection was not made."), inner) { }
}

/// <summary>
/// High Performance is already held by another connection, so no account is
/// wrong and falling back would not help.
/// </summary>
public sealed class ArdHighPerformanceBusyException : Exception
{
    public ArdHighPerformanceBusyException(string message) : base(message) { }
}

/// <summary>
/// One AppleRD connection, ready to drive: either the adaptive
/// high-performance transport (screen + audio + input on a negotiated port)
/// or the standard ARD framebuffer session. Owns and disposes whichever it is.
/// </summary>
public sealed class ArdSession : IAsyncDisposable
{
    /// <summary>How long to wait before asking a busy Mac once more.</summary>
    internal static readonly TimeSpan BusyRetryDelay = TimeSpan.FromMilliseconds(1500);

    private readonly AppleScreenShareClient _client = new();
    private readonly OwnedAsyncSlot<AppleAdaptiveConnection> _connection = new();
    private readonly OwnedAsyncSlot<AppleSession> _rfb = new();
    private readonly AsyncUseGate _mediaUse = new();

    public AppleAdaptiveConnection? Connection => _connection.Value;
    public AppleSession? Control => _connection.Value?.Control ?? _rfb.Value;
    public AppleAdaptiveMediaSession? Media => _connection.Value?.Media;

    // A lease on the media session, or null once the session is closing or
    // there is no media session to use.
    internal AsyncUseGate.Lease? TryUseMedia()
    {
        var lease = _mediaUse.TryEnter();
        // A lease is granted only while a media session exists; one taken on the standard route is
        // released at once so callers see null.
        if (lease is not null && Media is null)
        {
            lease.Dispose();
            return null;
        }
        return lease;
    }

    // Cancelled as soon as the session starts closing.
    public CancellationToken MediaClosing => _mediaUse.Closing;
    public AppleSession? Rfb => _rfb.Value;

    public async Task<ArdRoute> ConnectAsync(string host, int port, string username, string password,
        ArdOptions ard, int advertiseWidth, int advertiseHeight, ArdHostVerification? verifyHost = null,
        CancellationToken cancellationToken = default,
        IPEndPoint? mediaEndpoint = null, double hidpiScale = 1, ArdSessionSelection? sessionSelect = null)
    {
        try
        {
            return await ConnectRoutedAsync(host, port, username, password, ard, advertiseWidth, advertiseHeight,
                verifyHost, cancellationToken, mediaEndpoint, hidpiScale, sessionSelect).ConfigureAwait(false);
        }
        catch (AppleAuthenticationException error) when (sessionSelect is not null && error.Stage == "SessionSelect")
        {
            AppLog.Write("ard", $"SessionSelect ended the connect to {host}:{port} ({Describe(error)})");
            // Errors from other stages, and SessionSelect endings without a selection object,
            // propagate unchanged.
            throw sessionSelect.Explain(error);
        }
    }

    private async Task<ArdRoute> ConnectRoutedAsync(string host, int port, string username, string password,
        ArdOptions ard, int advertiseWidth, int advertiseHeight, ArdHostVerification? verifyHost,
        CancellationToken cancellationToken, IPEndPoint? mediaEndpoint, double hidpiScale,
        ArdSessionSelection? sessionSelect)
    {
        var options = BuildOptions(host, port, username, password, ard,
            advertiseWidth, advertiseHeight, mediaEndpoint, hidpiScale);
        if (sessionSelect is not null)
            options = options with { SessionSelect = sessionSelect.AnswerAsync };
        var probe = await _client.ProbeAsync(options, cancellationToken).ConfigureAwait(false);

        var route = ArdRouting.DecideRoute(probe.AppleSecurityTypes, ard.PreferHighPerformance);
        const string log = "ard";
        AppLog.Write(log, $"route: {route} — Mac offered [{string.Join(", ", probe.AppleSecurityTypes.Select(t => (int)t))}], prefer High Performance={ard.PreferHighPerformance}");
        // Without user/password authentication there is no key to verify and no password to
        // protect, so the route is returned without connecting.
        if (!probe.AppleSecurityTypes.Contains(AppleSecurityType.AppleAuthUserPass))
            return route;

        // Discovering the Mac's key sends nothing secret. The key is shown for
        // verification before the password is sent; without a verifier the
        // Mac is not trusted.
        var discovery = await _client.DiscoverRsaKeyAsync(options, cancellationToken).ConfigureAwait(false);

        var decision = verifyHost?.Invoke(host, port, discovery.ServerKey.Sha256Fingerprint,
            discovery.ServerKey.KeySizeBits) ?? ArdHostDecision.Refuse;
        if (decision == ArdHostDecision.Refuse)
        {
            AppLog.Write(log, $"refusing {host}:{port}: the Mac's host key was not trusted");
            throw new UnauthorizedAccessException(
                LocalizationService.T("This Mac's identity was not confirmed, so the password was not sent."));
        }

        // Pins the verified fingerprint, so a different key on the real login fails instead of
        // receiving the password.
        options = options with { ExpectedServerFingerprint = discovery.ServerKey.Sha256Fingerprint };

        if (route == ArdRoute.HighPerformance)
        {
            try
            {
                var connection = await ConnectAdaptiveAskingBusyTwiceAsync(options, host, port, sessionSelect,
                        cancellationToken)
                    .ConfigureAwait(false);
                // If DisposeAsync ran while connecting, the slot refuses the connection and the
                // connect reports a close.
                if (!await _connection.TryPublishAsync(connection).ConfigureAwait(false))
                    throw ClosedWhileConnecting(cancellationToken);
                FollowMediaStreamEvents(connection.Control);
                return ArdRoute.HighPerformance;
            }
            catch (SeparateSessionNeedsStandardRouteException)
            {
                // A separate session is served by the standard route.
                AppLog.Write(log, $"separate session at an Intel Mac ({host}:{port}): the standard route serves it");
            }
            catch (Exception error) when (ArdRouting.ShouldFallBackToRfb(
                cancellationToken.IsCancellationRequested,
                _connection.IsClosed,
                error is AppleAuthenticationException,
                error is AppleHostKeyMismatchException))
            {
                // Busy media ports are an ownership answer: falling back would
                // not help, so they end the connect instead.
                AppLog.Write(log, $"High Performance negotiation failed for {host}:{port} ({Describe(error)}); falling back to the RFB path.");
                // Busy media ports end the connect; other failures that pass the filter continue
                // to the framebuffer route below.
                if (MediaPortsBusy(error))
                    throw new ArdHighPerformanceBusyException(
                        LocalizationService.T("High Performance is already in use: a Mac gives it to one connection at a time, and one computer can hold one such session. Close the other AppleRD connection and connect again."));
            }
        }

        await StartFramebufferSessionAsync(options, cancellationToken).ConfigureAwait(false);
        return ArdRoute.RfbApple;
    }

    private static OperationCanceledException ClosedWhileConnecting(CancellationToken cancellationToken)
        => new("The AppleRD session was closed while it was still connecting.", cancellationToken);

    /// <summary>
    /// The innermost message, with a closed stream reported as the Mac having
    /// closed the connection.
    /// </summary>
    internal static string RootCause(Exception error)
    {
        while (error.InnerException is not null) error = error.InnerException;
        return error is System.IO.EndOfStreamException
            ? LocalizationService.T("The Mac closed the connection.")
            : error.Message;
    }

    // A busy answer is asked once more after a short wait, unless the caller
    // cancelled, the session closed, or the user at the Mac was already asked.
    private async Task<AppleAdaptiveConnection> ConnectAdaptiveAskingBusyTwiceAsync(
        ConnectionOptions options, string host, int port, ArdSessionSelection? sessionSelect,
        CancellationToken cancellationToken)
    {
        try
        {
            // Retried at most once; a second busy answer propagates to the route fallback.
            return await _client.ConnectAdaptiveAsync(options, 3, null, null, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception error) when (RetryBusy(error, cancellationToken.IsCancellationRequested,
            _connection.IsClosed, sessionSelect?.Choice == SessionSelectChoice.AskToShare))
        {
            AppLog.Write("ard", $"High Performance busy at {host}:{port} ({Describe(error)}); asking once more in {BusyRetryDelay.TotalSeconds:0.0} s");
            // Cancellation during the wait throws instead of retrying.
            await Task.Delay(BusyRetryDelay, cancellationToken).ConfigureAwait(false);
            return await _client.ConnectAdaptiveAsync(options, 3, null, null, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Not retried after AskToShare, because a second attempt would put the request in front of the
    /// person at the Mac again.
    /// </summary>
    internal static bool RetryBusy(Exception error, bool callerCancelled, bool sessionClosed, bool macUserAsked)
        => !callerCancelled && !sessionClosed && !macUserAsked && MediaPortsBusy(error);

    /// <summary>
    /// Whether anything in the error chain says the media ports are already
    /// taken: an address-in-use socket error or High Performance in use.
    /// </summary>
    internal static bool MediaPortsBusy(Exception error)
    {
        for (var e = error; e is not null; e = e.InnerException)
        {
            if (e is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse })
                return true;
            if (e is HighPerformanceInUseException)
                return true;
        }
        return false;
    }

    private static string Describe(Exception error)
    {
        var parts = new List<string>();
        // Capped at five levels so a deep chain cannot swamp one log line.
        for (var e = error; e is not null && parts.Count < 5; e = e.InnerException)
            parts.Add(e.GetType().Name + ": " + e.Message);
        return string.Join(" <- ", parts);
    }

    public FramebufferStartResult? FramebufferStart { get; private set; }

    private async Task StartFramebufferSessionAsync(ConnectionOptions options, CancellationToken cancellationToken)
    {
        var rfb = await _client.ConnectAsync(options, cancellationToken).ConfigureAwait(false);
        if (!await _rfb.TryPublishAsync(rfb).ConfigureAwait(false))
            throw ClosedWhileConnecting(cancellationToken);
        FollowMediaStreamEvents(rfb);
        // Linked so the caller's cancellation still applies, while the deadline adds a limit of
        // its own.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var limit = ArdRouting.TransportStartTimeoutFor(rfb);
        deadline.CancelAfter(limit);
        try
        {
            await rfb.StartSecureTransportAsync(false, deadline.Token, true, 0, 0, 1, false, 60)
                .ConfigureAwait(false);
            var start = await rfb.StartFramebufferAsync(deadline.Token, true).ConfigureAwait(false);
            FramebufferStart = start;
        }
        catch (OperationCanceledException) when (
            deadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested && !_rfb.IsClosed)
        {
            // Only the deadline ran out: the Mac accepted the login and then
            // never started the session.
            throw new TimeoutException(LocalizationService.T("The Mac accepted the login but did not start the encrypted session within {0} s.", limit.TotalSeconds.ToString("0")));
        }
        catch (Exception error) when (!(error is OperationCanceledException) && _rfb.IsClosed)
        {
            // A session closed underneath the start surfaces as whatever the
            // closed stream produced; report it as the close it is.
            throw ClosedWhileConnecting(cancellationToken);
        }
        // A close racing the end of a successful start is caught here and reported as a close too.
        if (_rfb.IsClosed) throw ClosedWhileConnecting(cancellationToken);
        AppLog.Write("ard", $"framebuffer session: {FramebufferStart?.FirstRectangleWidth}×{FramebufferStart?.FirstRectangleHeight}");
    }

    internal static void FollowMediaStreamEvents(AppleSession control)
    {
        // Writes the session's media stream events to the log, the earlier
        // ones included.
        FollowMediaStreamEvents(control.MediaStreamEvents,
            log => control.MediaStreamLog = log,
            line => AppLog.Write("ard", line));
    }

    /// <param name="write">
    /// Receives every line, prefixed; a failing write is ignored.
    /// </param>
    internal static void FollowMediaStreamEvents(
        IReadOnlyList<string> earlier, Action<Action<string>> follow, Action<string> write)
    {
        Action<string> forward = line =>
        {
            try { write("media: " + line); }
            catch (Exception) { }
        };
        // Subscribed before replaying earlier events, so none arriving in between are lost; an
        // event may therefore appear twice.
        follow(forward);
        foreach (var line in earlier) forward(line);
    }

    internal static ConnectionOptions BuildOptions(
        string host,
        int port,
        string username,
        string password,
        ArdOptions ard,
        int advertiseWidth,
        int advertiseHeight,
        IPEndPoint? mediaEndpoint = null,
        double hidpiScale = 1)
        => ConnectionOptions.Create(host, port, username, password) with
        {
            Curtain = ArdOptions.NormalizeScreenMode(ard.ScreenMode) == "private",
            AdvertiseWidth = advertiseWidth,
            AdvertiseHeight = advertiseHeight,
            HidpiScale = hidpiScale,
            VideoCodec = ArdOptions.NormalizeVideoCodec(ard.VideoCodec) == "hevc"
                ? AppleVideoCodec.Hevc444
                : AppleVideoCodec.Avc420,
            Audio = ard.Audio,
            RefreshRate = ArdOptions.NormalizeRefreshRate(ard.RefreshRate),
            MaxBitrateMbps = ArdOptions.NormalizeMaxBitrateMbps(ard.MaxBitrateMbps),
            MediaEndpoint = mediaEndpoint,
        };

    public async ValueTask DisposeAsync()
    {
        // Stop new media calls and wait for current ones while the control
        // connection remains open, then close the connections.
        await _mediaUse.CloseAsync().ConfigureAwait(false);

        // A failed close of the adaptive connection must not leave the
        // framebuffer session open.
        try { await _connection.CloseAsync().ConfigureAwait(false); }
        finally { await _rfb.CloseAsync().ConfigureAwait(false); }
    }
}
