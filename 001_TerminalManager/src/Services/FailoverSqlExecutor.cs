namespace TerminalManager.Services;

/// <summary>Cloud + SyncMode=IfDown: serve from the synced local SQLite mirror while the server is
/// unreachable; once a connection error is seen, flip everything to the mirror until a probe recovers.</summary>
internal sealed class FailoverSqlExecutor : ISqlExecutor
{
    /// <summary>
    /// All statements go here unless the thread is pinned, or the sync state or a write scope
    /// routes them to the mirror.
    /// </summary>
    private readonly ISqlExecutor _primary;
    /// <summary>
    /// Resolved on every statement; a null result means no mirror exists and the primary must
    /// answer.
    /// </summary>
    private readonly Func<ISqlExecutor> _mirror;
    private readonly Func<SyncEngine> _sync;
    // While set on a thread, every statement runs on the primary and never falls back to the mirror.
    [ThreadStatic] private static bool _primaryOnly;
    // The executor a transaction on this thread is pinned to, and the instance that pinned it.
    [ThreadStatic] private static FailoverSqlExecutor? _pinnedOwner;
    [ThreadStatic] private static ISqlExecutor? _pinned;
    // Invoked before a statement: with null before routing, then with whether the primary serves it.
    internal Action<string, bool?>? BeforeStatementForTests;
    // Invoked after a statement returned, with whether the primary served it.
    internal Action<string, bool>? AfterStatementForTests;
    /// <summary>
    /// The write scope open on this thread and the instance that opened it; scopes nest through
    /// Dispose restoring the outer pair.
    /// </summary>
    [ThreadStatic] private static FailoverSqlExecutor? _writeOwner;
    [ThreadStatic] private static WriteScope? _write;
    /// <summary>
    /// Set only while a statement runs on the mirror after a connection error, so a write scope
    /// begun inside it is marked as failed over.
    /// </summary>
    [ThreadStatic] private static bool _failingOver;
    [ThreadStatic] private static long _mirrorAnswers;

    public FailoverSqlExecutor(ISqlExecutor primary, Func<ISqlExecutor> mirror, Func<SyncEngine> sync)
    {
        _primary = primary; _mirror = mirror; _sync = sync;
    }

    // A scope in which every statement on this thread runs on the server only.
    internal static IDisposable PrimaryOnly()
    {
        // Saving the previous value lets nested scopes unwind correctly; disposing an inner scope
        // must not clear an outer one.
        bool previous = _primaryOnly;
        _primaryOnly = true;
        return new PrimaryOnlyScope(previous);
    }

    // True while no answer may come from the local mirror on this thread.
    internal static bool ServerOrNothing => _primaryOnly;

    // Always a cloud store.
    public bool IsCloud => true;

    public string? DisplayPath => _primary.DisplayPath;

    public SqlDialect Dialect
    {
        get
        {
            // Inside a transaction the dialect belongs to the executor the transaction is pinned to.
            if (_pinnedOwner != this || _pinned == null)
            {
                // Inside a PrimaryOnly scope the dialect is always the primary's.
                if (!_primaryOnly)
                {
                    // A write scope decides where its writes land; otherwise the sync state does.
                    WriteScope? w = CurrentWrite;
                    // With no write scope, the mirror's dialect applies only when the engine
                    // reports offline and a mirror exists, which matches how Run routes the
                    // statement.
                    if (w == null
                        ? (_sync()?.IsOffline ?? false) && _mirror() != null
                        : w.OnMirror && _mirror() != null)
                        return SqlDialect.SQLite;
                }
                return _primary.Dialect;
            }
            return _pinned.Dialect;
        }
    }

    // True while a transaction is pinned to THIS instance on the current thread.
    internal bool InTransactionOnThisThread => _pinnedOwner == this && _pinned != null;

    // True while that pinned transaction runs on the mirror rather than the primary.
    internal bool InTransactionOnTheMirror =>
        InTransactionOnThisThread && !ReferenceEquals(_pinned, _primary);

    /// <summary>
    /// The first hook fires before routing, so a test sees the statement even if routing throws.
    /// </summary>
    private T Statement<T>(string sql, Func<ISqlExecutor, T> op)
    {
        BeforeStatementForTests?.Invoke(sql, null);
        return Run(x =>
        {
            BeforeStatementForTests?.Invoke(sql, ReferenceEquals(x, _primary));
            T result = op(x);
            AfterStatementForTests?.Invoke(sql, ReferenceEquals(x, _primary));
            return result;
        });
    }

    internal WriteScope? CurrentWrite => _writeOwner == this ? _write : null;

    // Opens a write scope on this thread; returns null when one is already open for this instance.
    internal WriteScope? BeginWrite()
    {
        if (CurrentWrite != null) return null;
        // A scope inside a transaction inherits its executor; otherwise it starts on the mirror
        // only when offline, a mirror exists and no PrimaryOnly scope is active.
        bool onMirror = InTransactionOnThisThread
            ? !ReferenceEquals(_pinned, _primary)
            : !_primaryOnly && (_sync()?.IsOffline ?? false) && _mirror() != null;
        WriteScope scope = new WriteScope(_writeOwner, _write, onMirror, onMirror && _failingOver);
        _writeOwner = this;
        _write = scope;
        return scope;
    }

    // Number of statements the mirror has answered on this thread.
    internal static long MirrorAnswersOnThisThread => _mirrorAnswers;

    /// <summary>
    /// Routing order: pinned transaction, PrimaryOnly scope, write scope or offline state, then
    /// primary with fallback on a connection error.
    /// </summary>
    private T Run<T>(Func<ISqlExecutor, T> op)
    {
        if (_pinnedOwner == this && _pinned != null)
        {
            // Mirror answers inside a pinned transaction are counted here, because they never
            // reach the counting branches below.
            if (!ReferenceEquals(_pinned, _primary)) _mirrorAnswers++;
            return op(_pinned);
        }
        if (_primaryOnly)
        {
            try
            {
                return op(_primary);
            }
            catch (Exception ex) when (SyncEngine.IsNetworkError(ex))
            {
                // Marks the engine offline so later statements use the mirror, but rethrows
                // because this scope must never be answered by the mirror.
                _sync()?.NoteOffline();
                throw;
            }
        }
        SyncEngine? sync = _sync();
        WriteScope? write = CurrentWrite;
        if (write != null ? write.OnMirror : sync?.IsOffline ?? false)
        {
            ISqlExecutor? mirror = _mirror();
            if (mirror != null)
            {
                _mirrorAnswers++;
                return op(mirror);
            }
        }
        bool syncing = sync?.State == SyncState.Syncing;
        try
        {
            return op(_primary);
        }
        catch (Exception ex) when (SyncEngine.IsNetworkError(ex))
        {
            sync?.NoteOffline();
            // No fallback during a sync, so the statement fails instead of reading a mirror that
            // is being rewritten.
            ISqlExecutor? fallback = syncing ? null : _mirror();
            if (fallback == null) throw;
            if (write != null)
            {
                // Once one statement of a write scope lands on the mirror, the rest of the scope
                // follows it, so its writes are not split between the two stores.
                write.OnMirror = true;
                write.FailedOver = true;
            }
            bool previous = _failingOver;
            _failingOver = true;
            _mirrorAnswers++;
            try
            {
                return op(fallback);
            }
            finally
            {
                _failingOver = previous;
            }
        }
    }

    public List<SqlRow> Query(string sql, params SqlArg[] args) =>
        Statement(sql, x => x.Query(sql, args));

    public object? Scalar(string sql, params SqlArg[] args) =>
        Statement(sql, x => x.Scalar(sql, args));

    public int Execute(string sql, params SqlArg[] args) =>
        Statement(sql, x => x.Execute(sql, args));

    public void RunInTransaction(Action body)
    {
        // Run chooses the executor once; pinning it makes every statement in body use the same
        // store, even if the server fails midway.
        Run<object?>(x =>
        {
            FailoverSqlExecutor? previousOwner = _pinnedOwner;
            ISqlExecutor? previousPinned = _pinned;
            _pinnedOwner = this;
            _pinned = x;
            try
            {
                x.RunInTransaction(body);
            }
            finally
            {
                // Restoring the previous pin instead of clearing it keeps an outer transaction on
                // another instance pinned.
                _pinnedOwner = previousOwner;
                _pinned = previousPinned;
            }
            return null;
        });
    }

    public void RunInSerializableTransaction(Action body)
    {
        Run<object?>(x =>
        {
            FailoverSqlExecutor? previousOwner = _pinnedOwner;
            ISqlExecutor? previousPinned = _pinned;
            _pinnedOwner = this;
            _pinned = x;
            try
            {
                x.RunInSerializableTransaction(body);
            }
            finally
            {
                _pinnedOwner = previousOwner;
                _pinned = previousPinned;
            }
            return null;
        });
    }

    private sealed class PrimaryOnlyScope(bool previous) : IDisposable
    {
        public void Dispose() => _primaryOnly = previous;
    }

    // An outstanding write scope on the thread: once a statement of the scope reaches the mirror,
    // the rest of the scope's work goes to the mirror as well.
    internal sealed class WriteScope : IDisposable
    {
        private readonly FailoverSqlExecutor? _outerOwner;
        private readonly WriteScope? _outer;
        internal bool OnMirror;
        // Set when the scope moved to the mirror because of a connection error.
        internal bool FailedOver;

        internal WriteScope(FailoverSqlExecutor? outerOwner, WriteScope? outer, bool onMirror,
            bool failedOver)
        {
            _outerOwner = outerOwner; _outer = outer; OnMirror = onMirror; FailedOver = failedOver;
        }

        public void Dispose()
        {
            // Restores the outer scope and owner; scopes must be disposed in reverse order of
            // opening on the same thread.
            _writeOwner = _outerOwner;
            _write = _outer;
        }
    }
}
