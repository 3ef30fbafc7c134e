namespace TerminalManager.Services.PamGateway;

/// <summary>
/// Whether the current web connection is about to be ended for a server policy limit, so a page can warn the
/// person before it happens. The notices announced on the connection are turned into presentable state the page
/// watches rather than parsing events itself.
/// <para>
/// A connection carries at most one notice per kind at a time: the idle limit and the maximum session length.
/// A cleared notice withdraws the limit it names; <see cref="End"/> drops whatever is left when the connection itself
/// ends, after which nothing applies again. Every change wakes the page waiting in <see cref="WhenChangedAsync"/>.
/// </para>
/// </summary>
public sealed class PamWebLimitNotices
{
    /// <summary>The key the server announces the idle timeout under.</summary>
    public const string IdleKey = "web.notice.idle";

    /// <summary>The key the server announces the maximum session length under.</summary>
    public const string MaxLengthKey = "web.notice.max_length";

    /// <summary>The key the server announces a limit to no longer apply under. The first argument names the limit's
    /// key; the notice living behind that limit, if it is showing one, is withdrawn.
    /// </summary>
    public const string ClearedKey = "web.notice.cleared";

    // Both slots arrive from the host on an arbitrary thread while the page polls from another; every access goes
    // through the lock, which is also what keeps the signal below pointed at the state the caller saw.
    private readonly object _gate = new();
    /// <summary>
    /// Null means no notice; an empty array is a notice announced without arguments.
    /// </summary>
    private string[]? _idle;
    private string[]? _maxLength;
    private bool _ended;
    private long _version;
    private TaskCompletionSource _next = NewSignal();

    /// <summary>A holder with nothing announced on it yet.</summary>
    public PamWebLimitNotices()
    {
    }

    /// <summary>
    /// A holder that reads the named session's announcements. The session's <see cref="PamWebSession.NoticeReceived"/>
    /// applies a notice and <see cref="PamWebSession.Ended"/> ends the holder. When the session has already ended,
    /// the holder starts, and stays, empty.
    /// </summary>
    public PamWebLimitNotices(PamWebSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.NoticeReceived += (key, args) => Apply(key, args);
        session.Ended += _ => End();
        // Checked after subscribing, so an end raised between subscription and this check is still
        // caught; End being idempotent makes the double call harmless.
        if (session.HasEnded) End();
    }

    /// <summary>A number that changes whenever the notices have changed.</summary>
    public long Version
    {
        get { lock (_gate) return _version; }
    }

    /// <summary>The words currently applying, or "" — each already filled with the connection's own limits, so the
    /// page needs no formatting of its own. When both limits apply, the maximum length notice comes first.
    /// </summary>
    public string Text
    {
        get
        {
            string[]? idle, maxLength;
            // Read both slots under the lock so the two texts belong to the same state.
            lock (_gate) { idle = _idle; maxLength = _maxLength; }
            string? a = maxLength is null ? null : PamErrorText.ForWebNotice(MaxLengthKey, maxLength);
            string? b = idle is null ? null : PamErrorText.ForWebNotice(IdleKey, idle);
            // For example, with both set the text is the max-length text, a space, then the idle
            // text.
            return a is not null && b is not null ? a + " " + b : a ?? b ?? "";
        }
    }

    /// <summary>The notices changed — including by being dropped at the connection's end; the page waiting in
    /// <see cref="WhenChangedAsync"/> wakes on the same occasions.</summary>
    public event Action? Changed;

    /// <summary>Announces a notice on this connection: <see cref="IdleKey"/> or <see cref="MaxLengthKey"/> with the
    /// limit's arguments, or <see cref="ClearedKey"/> whose first argument names the limit no longer in force. Anything
    /// else — an unknown key, or a clear of a limit that is not showing — changes nothing. Returns whether the
    /// announcement changed anything; after the connection has ended nothing does.
    /// </summary>
    public bool Apply(string key, IReadOnlyList<string>? args)
    {
        TaskCompletionSource signal;
        lock (_gate)
        {
            if (_ended) return false;
            switch (key)
            {
                // Copied so a caller reusing its list cannot change what is displayed later; a
                // repeated announcement replaces the arguments and still counts as a change.
                case IdleKey: _idle = args?.ToArray() ?? []; break;
                case MaxLengthKey: _maxLength = args?.ToArray() ?? []; break;
                // A clear withdraws the notice of the limit its first argument names, if one is showing.
                case ClearedKey when args is not null && args.Count > 0 && args[0] == IdleKey && _idle is not null:
                    _idle = null;
                    break;
                case ClearedKey when args is not null && args.Count > 0 && args[0] == MaxLengthKey && _maxLength is not null:
                    _maxLength = null;
                    break;
                default: return false;
            }
            // The signal is taken under the lock but completed outside it, so continuations and
            // Changed handlers never run while the lock is held.
            signal = Bump();
        }
        Raise(signal);
        return true;
    }

    /// <summary>
    /// The connection ended: its announcements stop applying, with no replacement. Idempotent, and the holder refuses
    /// announcements afterwards, so a page pointed at it cannot be told a limit applies on a connection that is gone.
    /// </summary>
    public void End()
    {
        TaskCompletionSource signal;
        lock (_gate)
        {
            if (_ended) return;
            _ended = true;
            _idle = _maxLength = null;
            signal = Bump();
        }
        Raise(signal);
    }

    /// <summary>
    /// Completes once <see cref="Version"/> has moved past <paramref name="since"/>, immediately when it already
    /// has.
    /// </summary>
    public Task WhenChangedAsync(long since)
    {
        // A caller passes the Version it last rendered; returning the current signal under the
        // lock means a change after this read still completes the returned task.
        lock (_gate)
            return _version != since ? Task.CompletedTask : _next.Task;
    }

    // Under the lock: a change is announced only once and everything a waiter compares it against has moved with it.
    private TaskCompletionSource Bump()
    {
        _version++;
        var signal = _next;
        _next = NewSignal();
        return signal;
    }

    private void Raise(TaskCompletionSource signal)
    {
        // Continuations run asynchronously, so a waiter's code never runs on the thread delivering
        // the notice.
        signal.TrySetResult();
        Changed?.Invoke();
    }

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
