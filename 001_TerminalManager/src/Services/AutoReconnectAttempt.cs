namespace TerminalManager.Services;

/// <summary>One auto-reconnect attempt's completion bookkeeping, shared by every recovery
/// path: whichever path settles it first wins, and later ones see <see cref="Finished"/>
/// and leave it alone.</summary>
public sealed class AutoReconnectAttempt
{
    private readonly Action _needsUser;
    /// <summary>
    /// Kept as an int rather than a bool so that Interlocked.Exchange can raise the ask exactly
    /// once across threads.
    /// </summary>
    private int _needsUserRaised;
    private volatile bool _finished;
    private volatile bool _succeeded;
    private readonly object _settleLock = new();

    public AutoReconnectAttempt(Action needsUser)
    {
        _needsUser = needsUser;
    }

    /// <summary>Set once the attempt has been settled. Once true, the attempt is over.</summary>
    public bool Finished
    {
        get
        {
            return _finished;
        }

        private set
        {
            _finished = value;
        }
    }

    /// <summary>Whether this attempt already raised the "needs your credentials" ask. It
    /// outlives the attempt, so a second drop still gets only ONE ask.</summary>
    public bool NeedsUserRaised => Volatile.Read(ref _needsUserRaised) != 0;

    /// <summary>Marks the attempt as settled.</summary>
    public void Finish()
    {
        Finished = true;
    }

    /// <summary>Settles the attempt as failed, unless it was already settled or the user was
    /// already asked. Returns true when THIS call settled the attempt.</summary>
    public bool TakeFailure()
    {
        lock (_settleLock)
        {
            // Once the user has been asked, a later failure must not also count as a retry.
            if (Finished || NeedsUserRaised)
                return false;
            Finish();
            return true;
        }
    }

    /// <summary>Settles the attempt as needing the user, unless it was already settled.
    /// Returns true when THIS call settled the attempt.</summary>
    public bool TakeNeedsUser()
    {
        lock (_settleLock)
        {
            if (Finished)
                return false;
            Finish();
            return true;
        }
    }

    /// <summary>Settles the attempt as stopped (the tab was closed), unless it was already
    /// settled. Returns true when THIS call settled the attempt.</summary>
    public bool TakeStop()
    {
        lock (_settleLock)
        {
            if (Finished)
                return false;
            Finish();
            return true;
        }
    }

    /// <summary>The attempt restored the connection. Backed by a volatile field, as it is
    /// written and read from different threads.</summary>
    public bool Succeeded
    {
        get
        {
            return _succeeded;
        }

        private set
        {
            _succeeded = value;
        }
    }

    /// <summary>
    /// Records that the reconnect restored the connection; the attempt is settled with it.
    /// </summary>
    public void MarkSucceeded()
    {
        Succeeded = true;
        // Succeeded is set before Finished, so a reader that sees Finished through RefusePrompt
        // also sees Succeeded.
        Finished = true;
    }

    /// <summary>The credentials-prompt route: refused once the attempt succeeded (returns
    /// false), absorbed silently when the attempt was already settled, and otherwise raises
    /// the ask at most once.</summary>
    internal bool RefusePrompt()
    {
        if (Succeeded)
            return false;
        if (Finished)
            return true;
        // Only the first caller to swap in 1 invokes the callback. Concurrent callers just return
        // true.
        if (Interlocked.Exchange(ref _needsUserRaised, 1) == 0)
            _needsUser();
        return true;
    }
}

/// <summary>Ambient-attempt accessor — the current attempt's own raiser instead of the
/// hard-wired prompt route.</summary>
public static class AutoReconnectGate
{
    // AsyncLocal + scoped regions: a scope entered on one flow can never leak its attempt
    // into another, and nested scopes restore their predecessor.
    private static readonly AsyncLocal<AutoReconnectAttempt?> Current = new();

    /// <summary>
    /// Null outside any Enter scope, or inside a Suppress scope.
    /// </summary>
    public static AutoReconnectAttempt? Ambient => Current.Value;

    /// <summary>Publish <paramref name="attempt"/> for the calling thread's async flow until
    /// the returned scope is disposed (nested scopes restore their predecessor).</summary>
    public static IDisposable Enter(AutoReconnectAttempt attempt) => new Scope(attempt);

    /// <summary>Publish no attempt for the calling flow until the returned scope is disposed.</summary>
    public static IDisposable Suppress() => new Scope(null);

    /// <returns>False when there is no ambient attempt or it has succeeded; otherwise true —
    /// see <see cref="AutoReconnectAttempt.RefusePrompt"/>.</returns>
    public static bool RefusePrompt() => Current.Value?.RefusePrompt() ?? false;

    private sealed class Scope : IDisposable
    {
        private readonly AutoReconnectAttempt? _previous;
        public Scope(AutoReconnectAttempt? attempt)
        {
            _previous = Current.Value;
            // The previous value is captured first so that Dispose restores it. Scopes must be
            // disposed in reverse order of entry.
            Current.Value = attempt;
        }
        public void Dispose() => Current.Value = _previous;
    }
}
