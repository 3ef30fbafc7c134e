using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using Timer = System.Threading.Timer;

namespace TerminalManager.Services;

public sealed class SyncEngine
{
    public static event Action<SyncStatus>? StatusChanged;

    private static readonly ConcurrentDictionary<string, SyncEngine> Registry
        = new(StringComparer.Ordinal);

    /// <summary>One engine per computer + database: two databases never share an
    /// outbox (`GetOrAdd` keeps the first instance). The key is an opaque
    /// identity handed in by the callers; the engine stays storage-agnostic, like
    /// OfflineCacheStore.</summary>
    public static SyncEngine For(string identity) => Registry.GetOrAdd(identity, static id => new SyncEngine(id));

    /// <summary>The engine already running for this database on this computer, or
    /// null when none exists: for callers who must not create one.</summary>
    public static SyncEngine? TryGet(string identity) => Registry.TryGetValue(identity, out var engine) ? engine : null;

    /// <summary>Drops every cached engine (on sign-out, so a second login as
    /// someone else on the same computer cannot reach the previous person's
    /// in-memory outbox). Each instance is disposed first, so the static network-
    /// change handler and the probe/heartbeat/grace timers are released; the
    /// on-disk outboxes are untouched.</summary>
    public static void ResetAll()
    {
        // Each engine is disposed by hand here rather than through a Dispose method: unsubscribing
        // first keeps the static NetworkChange event from calling back into an engine being torn
        // down, and the flags are set under its lock so a timer callback already running sees
        // _disposed.
        foreach (var e in Registry.Values)
        {
            NetworkChange.NetworkAvailabilityChanged -= e._networkChanged;
            lock (e._lock)
            {
                e._disposed = true;
                e._probeTimer?.Dispose();
                e._probeTimer = null;
                e._heartbeatTimer?.Dispose();
                e._heartbeatTimer = null;
                e._graceTimer?.Dispose();
                e._graceTimer = null;
                e._flushSoonTimer?.Dispose();
                e._flushSoonTimer = null;
            }
        }
        // Cleared only after every engine is disposed; a For call racing this loop can still add a
        // fresh engine that survives.
        Registry.Clear();
    }

    /// <summary>
    /// Probe delays after going offline, in seconds: 5, 10, 20, then 30 for every later attempt
    /// (the index is clamped to the last entry).
    /// </summary>
    private static readonly int[] BackoffSeconds = [5, 10, 20, 30];

    private readonly object _lock = new();
    private readonly string _identity;
    private readonly string _logName;
    private readonly OfflineCacheStore _store;
    private Timer? _probeTimer;
    private int _backoffIndex;
    private bool _flushing;
    private bool _disposed;
    /// <summary>Kept so ResetAll can unsubscribe this engine from network
    /// availability changes.</summary>
    private readonly System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler _networkChanged;

    /// <summary>
    /// Volatile because it is written and read from different threads without the lock.
    /// </summary>
    public volatile bool BulkWriteInProgress;

    public SyncState State { get; private set; }
    /// <summary>The server rejected this token (401): the probe timer is stopped.
    /// Cleared by NoteReauthenticated or a successful probe.</summary>
    public bool AuthRequired { get; private set; }
    private Func<Task>? _probe;
    private Func<OutboxOp, Task>? _replay;
    private Action<OutboxOp>? _discarded;
    private Func<Task>? _pull;
    internal Func<OutboxOp, Task>? BeforeReplayForTests;

    /// <summary>The startup probe (Attach's background task) - the flush for
    /// changes left over from last time. Exposed for the tests, which must
    /// await it.</summary>
    internal Task StartupProbe { get; private set; } = Task.CompletedTask;

    private SyncEngine(string identity)
    {
        _identity = identity;
        // The identity may hold a newline between its parts; for the log it is rendered as "A as
        // B" on one line.
        _logName = identity.Replace("\n", " as ", StringComparison.Ordinal);
        _store = OfflineCacheStore.For(identity);
        _networkChanged = (_, e) =>
        {
            // Read without the lock: a late event after ResetAll returns quietly, and a stale read
            // at worst starts one probe that itself checks _disposed.
            if (_disposed)
            {
                return;
            }
            // Only real transitions act: coming back from Offline probes at once, and losing the
            // adapter while Online starts the grace.
            if (e.IsAvailable && State == SyncState.Offline)
            {
                _ = ProbeNowAsync();
            }
            else if (!e.IsAvailable && State == SyncState.Online)
            {
                // Unplugging the cable must not wait for three failed requests:
                // the adapter's verdict is enough to stop pretending.
                NoteNetworkLost();
            }
        };
        NetworkChange.NetworkAvailabilityChanged += _networkChanged;
    }

    /// <summary>How long the adapter's "offline" verdict must hold steady before
    /// it is believed (see NoteNetworkLost). Internal and static so a
    /// test can use a short grace; production keeps the value.</summary>
    internal static TimeSpan OfflineGrace = TimeSpan.FromSeconds(15);

    /// <summary>The network adapter just went away - or says so while a call
    /// fails for another reason: wait a few seconds before trusting that
    /// verdict, and only then go offline.</summary>
    internal void NoteNetworkLost()
    {
        lock (_lock)
        {
            // Only from a healthy state: already resting, or the grace already
            // running, have nothing to add.
            if (_disposed || State != SyncState.Online || _graceTimer != null)
            {
                return;
            }
            // One-shot timer (infinite period); the static lambda plus state avoids capturing this
            // in a closure.
            _graceTimer = new Timer(static s => _ = ((SyncEngine)s!).ConfirmOfflineAsync(),
                state: this, dueTime: OfflineGrace, period: Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>The adapter's "offline" verdict outlived the grace: check now
    /// when the transport knows how to ask - a request that still answers means
    /// the verdict was wrong - and only when the check fails too, go offline.</summary>
    private async Task ConfirmOfflineAsync()
    {
        Func<Task>? probe;
        lock (_lock)
        {
            // The grace timer is single-use: disposed and cleared first, so a later
            // NoteNetworkLost can arm a new one.
            _graceTimer?.Dispose();
            _graceTimer = null;
            // A probe or flush that already moved the state off Online during the grace makes the
            // verdict moot.
            if (_disposed || State != SyncState.Online)
            {
                return;
            }
            probe = _probe;
        }
        // With no probe attached there is nothing to ask, so the adapter's verdict stands.
        if (probe == null)
        {
            NoteOffline();
            return;
        }
        try
        {
            await probe();
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            NoteOffline();
        }
        catch
        {
            // Not network (auth, a wrong answer): this grace is over.
        }
    }

    /// <summary>Every healthy sync engine polls the server, so a server death is
    /// caught without waiting for a write. The timer starts at Attach and stops
    /// with ResetAll.</summary>
    private const int HeartbeatSeconds = 30;
    private Timer? _heartbeatTimer;
    /// <summary>Every PullEveryNHeartbeats-th heartbeat that finds the outbox
    /// empty also refreshes the local catalog, so another computer's saves reach
    /// this one without a window being open.</summary>
    private const int PullEveryNHeartbeats = 4;
    private int _heartbeatsSincePull;

    private void EnsureHeartbeat()
    {
        lock (_lock)
        {
            if (_disposed || _heartbeatTimer != null)
            {
                return;
            }
            // First beat after one full interval, then every 30 seconds until ResetAll disposes
            // it.
            _heartbeatTimer = new Timer(static s => _ = ((SyncEngine)s!).HeartbeatAsync(),
                state: this, dueTime: TimeSpan.FromSeconds(HeartbeatSeconds), period: TimeSpan.FromSeconds(HeartbeatSeconds));
        }
    }

    private async Task HeartbeatAsync()
    {
        // Read outside our lock: it takes the crypto lock.
        bool keyHere = KeyLoadedForThisDatabase();
        Func<Task>? probe;
        Func<Task>? pull;
        lock (_lock)
        {
            // Only from a live connection, and never while something is already
            // being flushed.
            if (State != SyncState.Online || _flushing)
            {
                return;
            }
            // Work that is waiting and not held for a locked vault is delivered
            // by a full probe + flush.
            if (_store.PendingCount > 0 && !(_heldForLockedVault && !keyHere))
            {
                ProbeNowAsync();
                return;
            }
            // Marked as flushing so a probe, pull or another heartbeat cannot start alongside this
            // one.
            _flushing = true;
            probe = _probe;
            // A pull is only considered when nothing is owed, so the fetched server copy already
            // includes this machine's changes.
            pull = _store.PendingCount == 0 ? _pull : null;
        }
        if (probe == null)
        {
            lock (_lock) { _flushing = false; }
            return;
        }
        try
        {
            await probe();
            // Counted outside the lock: only one heartbeat runs at a time because _flushing guards
            // it. With 30-second beats and N=4, a pull runs about every two minutes.
            if (pull != null && ++_heartbeatsSincePull >= PullEveryNHeartbeats)
            {
                _heartbeatsSincePull = 0;
                // A pull requested just before this one is served by it.
                lock (_lock) { _pullRequested = false; }
                await pull();
            }
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // A failing heartbeat only starts the grace rather than going offline at once, so one
            // dropped request does not flip the state.
            NoteNetworkLost();
        }
        catch (Exception ex) when (DatabaseService.IsSignInRequired(ex))
        {
            NoteSignInRequired("heartbeat");
        }
        catch (Exception ex)
        {
            AppLog.Write("sync", "heartbeat: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            lock (_lock) { _flushing = false; }
        }
        // Runs after _flushing is released, so a pull requested during the beat is served now.
        _ = PullIfRequestedAsync();
    }

    /// <summary>
    /// Matches either the whole identity or its first line: an identity "db\nuser" answers to dbId
    /// "db". Null or empty never matches.
    /// </summary>
    private bool IsFor(string? dbId)
        => !string.IsNullOrEmpty(dbId) && (string.Equals(_identity, dbId, StringComparison.Ordinal)
            || _identity.StartsWith(dbId + "\n", StringComparison.Ordinal));

    /// <summary>The vault key loaded HERE belongs to this database on THIS
    /// computer. A key that serves another database reads as "not loaded".</summary>
    private bool KeyLoadedForThisDatabase()
    {
        if (!CryptoService.MasterKeyLoaded)
        {
            return false;
        }
        string? owner = VaultService.KeyOwnerDb;
        // A key with no recorded owner is taken as serving this database.
        return owner == null || IsFor(owner);
    }

    /// <summary>Unlock side: wakes every engine of the unlocked database whose
    /// work is held for the vault NOW instead of after a resting interval.
    /// A no-op for work that is not held.</summary>
    internal static void ResumeFlushesHeldForTheVault(string? dbId)
    {
        foreach (var engine in Registry.Values)
        {
            if (!engine.IsFor(dbId))
            {
                continue;
            }
            bool held;
            // Each engine's flag is read under its own lock; other engines' locks are never held
            // together.
            lock (engine._lock)
            {
                held = engine._heldForLockedVault && !engine._disposed;
            }
            if (held)
            {
                engine.RequestFlushSoon();
            }
        }
    }

    /// <summary>Arm the flush for roughly a second from now. The timer restarts
    /// on every call, and when it fires the ordinary flush path runs.</summary>
    private Timer? _flushSoonTimer;

    public void RequestFlushSoon()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            (_flushSoonTimer ??= new Timer(static s => _ = ((SyncEngine)s!).FlushSoonFireAsync(),
                state: this, dueTime: Timeout.InfiniteTimeSpan, period: Timeout.InfiniteTimeSpan))
                .Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
        }
    }

    private async Task FlushSoonFireAsync()
    {
        // False means a flush was running; re-arming makes the request retry rather than be lost.
        if (!await ProbeNowAsync())
        {
            // A flush was already running: try again shortly.
            RequestFlushSoon();
        }
    }

    private bool _pullRequested;

    /// <summary>A write just reached the server database: the counterpart pull
    /// runs right away, not on the heartbeat cadence.</summary>
    public void RequestPull()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _pullRequested = true;
        }
        // Run off the caller's thread so the write path does not wait for the pull.
        _ = Task.Run(PullIfRequestedAsync);
    }

    private async Task PullIfRequestedAsync()
    {
        Func<Task>? pull;
        lock (_lock)
        {
            // Deferred while a flush is running, or local changes are still
            // owed: the server copy the pull fetches must be the latest this
            // machine can send.
            if (_disposed || !_pullRequested || State != SyncState.Online || _flushing || _store.PendingCount > 0)
            {
                return;
            }
            pull = _pull;
            if (pull == null)
            {
                return;
            }
            // The request is consumed only once the pull is certain to start, so a deferred
            // request stays pending for the next chance.
            _pullRequested = false;
            _flushing = true;
        }
        try
        {
            await pull();
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // Unlike the heartbeat, a failed pull goes offline at once with no grace.
            NoteOffline();
        }
        catch (Exception ex) when (DatabaseService.IsSignInRequired(ex))
        {
            NoteSignInRequired("pull after a write");
        }
        catch (Exception ex)
        {
            AppLog.Write("sync", "pull after an online write failed: " + ex.Message);
        }
        finally
        {
            lock (_lock) { _flushing = false; }
        }
        // A write landing during the pull asked while this one ran: run again
        // for it.
        _ = PullIfRequestedAsync();
    }

    private bool _secretsHeldWithoutVault;
    private bool _secretsDroppedWithoutVault;
    private bool _layoutRefused;

    public SyncStatus Status
    {
        get
        {
            // The vault read stays OUTSIDE the lock (it takes the crypto lock,
            // and the order everywhere else is crypto lock → sync lock).
            bool keyHere = KeyLoadedForThisDatabase();
            lock (_lock)
            {
                // Read under the lock together with State so the snapshot is consistent.
                int held = _store.PendingUserOpCount;
                return new SyncStatus(State, held, _store.ConflictCount, _identity,
                    AuthRequired, _store.StorageProblem, _secretsHeldWithoutVault,
                    _secretsDroppedWithoutVault,
                    // Online, work held for the vault, key not readable on this
                    // computer.
                    WaitingForVault: _heldForLockedVault && !keyHere && held > 0
                        && State == SyncState.Online,
                    LayoutRefused: _layoutRefused,
                    State == SyncState.Offline && BraromexCloudAccountClient.RedirectSeen ? RedirectReason : null);
            }
        }
    }

    /// <summary>A change was sent to the server without its saved secrets because
    /// the database has no master password: the notice says why.</summary>
    internal void NoteSecretsDroppedWithoutVault(string kind, int entityId, int count)
    {
        lock (_lock)
        {
            _secretsDroppedWithoutVault = true;
        }
        AppLog.Write("sync", $"SENT {kind} #{entityId} without {count} saved secret(s): {_logName} has no master password");
        RaiseStatus();
    }

    /// <summary>The user dismissed the notice.</summary>
    internal void DismissSecretsDroppedNotice()
    {
        lock (_lock)
        {
            // Both notices share one flag reset: one dismissal clears the secrets notice and the
            // layout notice.
            _secretsDroppedWithoutVault = false;
            // A dismissal ends both notices the pill shares: the folder-layout
            // one too.
            _layoutRefused = false;
        }
        RaiseStatus();
    }

    /// <summary>A save whose folder layout the server refused: the user sees one
    /// notice and the refusal shows in the log.</summary>
    internal void NoteLayoutRefused(string kind, int status)
    {
        lock (_lock)
        {
            _layoutRefused = true;
        }
        AppLog.Write("sync", $"{kind} refused by the server ({status}) for {_logName}: not queued, the notice is up");
        RaiseStatus();
    }

    internal const string LayoutRefused = "The server did not accept the folder layout (which folders are folded and the order of items): it was not saved and goes back to the saved one at the next synchronization.";

    public const string RedirectReason = "The server answered with a redirect (a proxy or a network sign-in page?).";

    /// <summary>
    /// AsyncLocal: each flush's async flow sees its own memo, and concurrent flows never share one.
    /// </summary>
    private static readonly AsyncLocal<FlushMemo> _flushMemo = new();

    /// <summary>Per-flush memo of the current async flow, or null outside a flush.</summary>
    internal static FlushMemo? CurrentFlush => _flushMemo.Value;

    internal sealed class FlushMemo
    {
        internal bool? VaultEnabled;
        internal long VaultEpoch;
        internal ExceptionDispatchInfo? VaultReadError;
        internal BraromexCloudCatalog? FreshCatalog;
    }

    public event Action? CatalogChanged;

    public void NotifyCatalogChanged() => CatalogChanged?.Invoke();

    public event Action? UsageChanged;

    public void NotifyUsageChanged() => UsageChanged?.Invoke();

    /// <summary>The token was renewed: leave the auth-problem state and flush
    /// the preserved queue right away.</summary>
    public void NoteReauthenticated()
    {
        lock (_lock)
        {
            // Only the flag is cleared; the probe that follows decides the state.
            AuthRequired = false;
        }
        _ = ProbeNowAsync();
    }

    public bool IsOffline
    {
        get
        {
            lock (_lock)
            {
                return State == SyncState.Offline;
            }
        }
    }

    /// <summary>The server answered but says the token is no longer accepted:
    /// the probe timer stops - otherwise it keeps retrying forever and every
    /// retry logs OFFLINE.</summary>
    private void NoteSignInRequired(string where)
    {
        // The timer is dropped so no retry runs until NoteReauthenticated or a successful probe
        // restarts the cycle.
        lock (_lock)
        {
            AuthRequired = true;
            State = SyncState.Offline;
            _probeTimer?.Dispose();
            _probeTimer = null;
        }
        AppLog.Write("sync", $"AUTH REQUIRED {_logName} ({where}; outbox preserved: {_store.PendingCount})");
        RaiseStatus();
    }

    /// <summary>Work held because the vault was locked; cleared by a successful
    /// probe.</summary>
    private bool _heldForLockedVault;
    /// <summary>Seq of the held command.</summary>
    private long _heldAtSeq;
    /// <summary>Payload the held command was parked with.</summary>
    private string? _heldAtPayload;

    /// <summary>Grace before the adapter's "offline" verdict is believed.</summary>
    private Timer? _graceTimer;

    private bool _startupProbeDone;

    public void Attach(Func<Task> probe, Func<OutboxOp, Task> replay, Func<Task> pull,
        Action<OutboxOp>? discarded = null)
    {
        bool holding;
        lock (_lock)
        {
            // Handlers are replaced on every Attach; the latest window's callbacks win.
            _probe = probe;
            _replay = replay;
            _pull = pull;
            _discarded = discarded;
        }

        EnsureHeartbeat();
        // Machine fact: a cross-database key leftover is not resumable state
        // (see KeyLoadedForThisDatabase).
        bool keyLoadedHere = KeyLoadedForThisDatabase();
        lock (_lock)
        {
            holding = _heldForLockedVault && !keyLoadedHere;
        }
        // Not under the lock: concurrent first Attach calls could both start a startup probe.
        if (!_startupProbeDone)
        {
            // First Attach in this process: the flush for what the outbox
            // already holds.
            _startupProbeDone = true;
            StartupProbe = StartupProbeAsync();
            return;
        }
        if (_store.PendingCount > 0 && State == SyncState.Online && !holding)
        {
            // Second life of an engine (a re-opened window): a flush is worth
            // more than waiting for a change.
            ProbeNowAsync();
        }
    }

    /// <summary>A probe against a hung server must not keep the engine online:
    /// when the probe has not answered in a few seconds, the engine declares
    /// itself offline while the probe keeps being watched - a late success
    /// still starts the flush.</summary>
    private async Task StartupProbeAsync()
    {
        Func<Task>? probe;
        lock (_lock)
        {
            probe = _probe;
        }
        if (probe == null)
        {
            return;
        }
        // Run on the pool so a probe that blocks synchronously still respects the three-second
        // limit.
        Task task = Task.Run(probe);
        Task timeout = Task.Delay(TimeSpan.FromSeconds(3));
        // Past three seconds the engine goes offline but keeps awaiting the same probe.
        if (await Task.WhenAny(task, timeout) != task)
        {
            NoteOffline();
            try
            {
                await task; // the late answer
                // A late success starts the full probe-and-flush path, which also leaves the
                // offline state.
                _ = ProbeNowAsync();
            }
            catch
            {
            }
            return;
        }
        try
        {
            await task;
            if (_store.PendingCount > 0)
            {
                _ = ProbeNowAsync();
            }
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            NoteOffline();
        }
        catch {}
    }

    /// <summary>A network call failed: the server is unreachable (wi-fi off).
    /// Manual sync and auto-save keep working - changes queue up until the
    /// server comes back.</summary>
    public void NoteOffline()
    {
        lock (_lock)
        {
            // Repeat calls while offline must not reset the back-off or replace the running probe
            // timer.
            if (State == SyncState.Offline)
            {
                return;
            }
            State = SyncState.Offline;
            // Back-off restarts so the first retry after a fresh outage comes in 5 seconds.
            _backoffIndex = 0;
            ScheduleProbeLocked();
        }
        AppLog.Write("sync", $"OFFLINE {_logName}");
        RaiseStatus();
    }

    public void NotifyChanged()
    {
        RaiseStatus();
        long seq;
        string? payload;
        lock (_lock)
        {
            // Only held work is compared; otherwise raising the status is all this call does.
            if (!_heldForLockedVault || _disposed)
            {
                return;
            }
            seq = _heldAtSeq;
            payload = _heldAtPayload;
        }
        // The held command is gone or was rewritten since it was parked: try
        // again.
        var op = _store.TryGetOp(seq);
        // The payload is compared by ordinal text: any edit to the parked command, or its removal,
        // releases the hold.
        if (op == null || !string.Equals(op.PayloadJson, payload, StringComparison.Ordinal))
        {
            RequestFlushSoon();
        }
    }

    /// <summary>Forces an immediate probe + flush attempt (only if no flush is
    /// already running). Used by the manual "Sync now" button.</summary>
    public Task ForceProbeAsync()
    {
        // Manual "Sync now" is an explicit override by the user.
        return ProbeNowAsync();
    }

    /// <summary>Resolves one conflict. keepMine=true queues that op again;
    /// keepMine=false discards it.</summary>
    public void ResolveConflict(long seq, bool keepMine, Func<OutboxOp, string?>? currentStamp = null)
    {
        // Chosen before the store moves the item out: a discarded op must
        // release whatever waited on it.
        OutboxOp? discarded = keepMine
            ? null
            : _store.SnapshotConflicts().FirstOrDefault(c => c.Seq == seq)?.Op;

        _store.ResolveConflict(seq, keepMine, currentStamp);
        if (discarded != null)
        {
            Action<OutboxOp>? discardedCallback;
            lock (_lock)
            {
                discardedCallback = _discarded;
            }
            try
            {
                // A failing callback is logged but does not stop the status update or the probe
                // below.
                discardedCallback?.Invoke(discarded);
            }
            catch (Exception ex)
            {
                AppLog.Write("sync", $"releasing what waited on {discarded.Kind} #{discarded.EntityId} failed: {ex.Message}");
            }
        }
        RaiseStatus();
        // Probe soon instead of waiting up to 30s. Debounced: a burst of
        // resolutions rests behind one probe, and the re-arm loop catches a
        // resolution that landed mid-probe.
        Interlocked.Exchange(ref _resolveProbePending, 1);
        if (Interlocked.Exchange(ref _resolveProbeScheduled, 1) == 0)
        {
            _ = Task.Run(async () =>
            {
                do
                {
                    try
                    {
                        // Each pass consumes the pending flag, waits a second so a burst of
                        // resolutions share one probe, then probes.
                        while (Interlocked.Exchange(ref _resolveProbePending, 0) == 1)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(1));
                            if (!await ProbeNowAsync() && !_disposed)
                            {
                                // A flush was already running: re-arm.
                                Interlocked.Exchange(ref _resolveProbePending, 1);
                            }
                        }
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _resolveProbeScheduled, 0);
                    }
                    // After releasing Scheduled, a resolution that set Pending in the gap is
                    // rechecked here, so it is not lost.
                    if (Interlocked.CompareExchange(ref _resolveProbePending, 0, 0) == 0)
                    {
                        return;
                    }
                } while (Interlocked.Exchange(ref _resolveProbeScheduled, 1) != 1);
            });
        }
    }
    private int _resolveProbeScheduled;
    private int _resolveProbePending;

    /// <summary>True for a failure that means the server is unreachable - the
    /// transport, a timeout, a server error, throttling or a redirect (a proxy
    /// or a network sign-in page), or a lost database connection - not a bug
    /// in the request.</summary>
    public static bool IsNetworkError(Exception? ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // The cause chain is walked, so a wrapped transport failure still counts as a network
            // error.
            if (e is SocketException or HttpRequestException or TimeoutException or IOException or TaskCanceledException)
            {
                return true;
            }
            if (e is BraromexCloudApiException api)
            {
                int status = api.StatusCode;
                // 5xx, 429 (throttled), 408 (timeout) and any 3xx redirect count as unreachable;
                // other statuses such as 401 or 404 do not.
                return status >= 500 || status == 429 || status == 408 || (status >= 300 && status < 400);
            }
            string typeName = e.GetType().Name;
            // Compared by type name so this check needs no direct reference to Npgsql types.
            if (typeName == "PostgresException")
            {
                return IsConnectionLostSqlState((e as DbException)?.SqlState);
            }
            if (typeName == "NpgsqlException")
            {
                // Npgsql wraps its socket failures: a bare one means the
                // connection is broken.
                return e.InnerException == null || IsNetworkError(e.InnerException);
            }
        }
        return false;
    }

    /// <summary>PostgreSQL states for a connection that was lost or refused, or
    /// a server shutting down.</summary>
    internal static bool IsConnectionLostSqlState(string? sqlState)
    {
        switch (sqlState)
        {
            // Class 57P covers admin or crash shutdown and the server not accepting connections
            // yet; class 08 covers connection failures.
            case "57P01":
            case "57P02":
            case "57P03":
            case "08000":
            case "08001":
            case "08003":
            case "08004":
            case "08006":
            case "08007":
                return true;
            default:
                return false;
        }
    }

    private void ScheduleProbeLocked()
    {
        if (_disposed)
        {
            return;
        }
        // The index is clamped at the last entry: attempts 0,1,2,3,4... wait 5,10,20,30,30...
        // seconds.
        TimeSpan delay = TimeSpan.FromSeconds(BackoffSeconds[Math.Min(_backoffIndex, BackoffSeconds.Length - 1)]);
        _backoffIndex++;
        // Only one probe timer exists at a time; any earlier one is replaced.
        _probeTimer?.Dispose();
        _probeTimer = new Timer(static s => _ = ((SyncEngine)s!).ProbeNowAsync(),
            state: this, dueTime: delay, period: Timeout.InfiniteTimeSpan);
    }

    /// <summary>Probes the server and, when it answers, flushes the outbox and
    /// pulls. Returns false only when a flush was already running.</summary>
    private async Task<bool> ProbeNowAsync()
    {
        Func<Task>? probe = null;
        lock (_lock)
        {
            if (_disposed)
            {
                // True here means "nothing to retry", so callers never re-arm a disposed or
                // unattached engine.
                return true;
            }
            if (!_flushing)
            {
                probe = _probe;
                if (probe == null)
                {
                    return true;
                }
                _flushing = true;
            }
        }
        // A null probe with the engine live means a flush is already running; the request is
        // deferred by about a second.
        if (probe == null)
        {
            RequestFlushSoon();
            return false;
        }
        try
        {
            try
            {
                await probe();
            }
            catch (Exception ex)
            {
                // Only a 401 from the cloud API means the sign-in expired; anything else keeps the
                // back-off cycle going.
                bool unauthorized = ex is BraromexCloudApiException { StatusCode: 401 };
                lock (_lock)
                {
                    State = SyncState.Offline;
                    if (unauthorized)
                    {
                        AuthRequired = true;
                    }
                    // An auth problem raised earlier still stops the timer even when this failure
                    // was not a 401.
                    if (!AuthRequired)
                    {
                        ScheduleProbeLocked();
                    }
                    else
                    {
                        _probeTimer?.Dispose();
                        _probeTimer = null;
                    }
                }
                if (unauthorized)
                {
                    AppLog.Write("sync", $"AUTH REQUIRED {_logName} (probe; outbox preserved: {_store.PendingCount})");
                }
                RaiseStatus();
                return true;
            }
            lock (_lock)
            {
                // A successful probe resets every failure marker, including a vault hold; the
                // flush sets them again if needed.
                _probeTimer?.Dispose();
                _probeTimer = null;
                _backoffIndex = 0;
                AuthRequired = false;
                _heldForLockedVault = false;
                State = SyncState.Syncing;
            }
            RaiseStatus();
            await FlushAndPullAsync();
            return true;
        }
        finally
        {
            lock (_lock) { _flushing = false; }
            // Runs after _flushing is released, so pulls deferred during the flush can proceed.
            _ = PullIfRequestedAsync();
        }
    }

    /// <summary>
    /// Sends the outbox in queue order through the attached replay, then pulls the server's
    /// copy when nothing is left owed. A refused change moves to the conflicts and the rest go
    /// on; a lost connection, an expired sign-in, a locked or changed vault stop the flush with
    /// the change still queued.
    /// </summary>
    private async Task FlushAndPullAsync()
    {
        Func<OutboxOp, Task>? replay;
        Func<Task>? pull;
        lock (_lock)
        {
            replay = _replay;
            pull = _pull;
            _secretsHeldWithoutVault = false;
        }
        _flushMemo.Value = new FlushMemo();
        bool stopped = false;
        try
        {
            foreach (var queued in replay == null ? [] : _store.SnapshotOutbox())
            {
                if (_disposed || _store.IsDiscarded)
                {
                    stopped = true;
                    break;
                }
                // Read again: an earlier replay may have removed or rewritten this op.
                var op = _store.TryGetOp(queued.Seq);
                if (op == null)
                {
                    continue;
                }
                _store.BeginSending();
                try
                {
                    if (BeforeReplayForTests is { } hook)
                    {
                        await hook(op);
                    }
                    await replay!(op);
                    _store.Complete(op);
                }
                catch (SyncConflictException conflict)
                {
                    AppLog.Write("sync", $"CONFLICT {op.Kind} #{op.EntityId} (server {conflict.ServerUpdatedAt})");
                    _store.MoveToConflicts(op.Seq, conflict.DeletedOnServer, serverUpdatedAt: conflict.ServerUpdatedAt);
                }
                catch (VaultSecretUnreadableException unreadable)
                {
                    _store.MoveToConflicts(op.Seq, false, unreadable.Message);
                }
                catch (VaultLockedException)
                {
                    lock (_lock)
                    {
                        _heldForLockedVault = true;
                        _heldAtSeq = op.Seq;
                        _heldAtPayload = op.PayloadJson;
                    }
                    AppLog.Write("sync", $"HELD {op.Kind} #{op.EntityId}: the vault is locked");
                    stopped = true;
                    break;
                }
                catch (SecretHeldWithoutVaultException)
                {
                    lock (_lock)
                    {
                        _secretsHeldWithoutVault = true;
                    }
                    stopped = true;
                    break;
                }
                catch (Exception ex) when (ex is VaultKeyChangedException or OpNotReadyException)
                {
                    AppLog.Write("sync", $"{op.Kind} #{op.EntityId} stays queued: {ex.Message}");
                    stopped = true;
                    break;
                }
                catch (Exception ex) when (IsNetworkError(ex))
                {
                    NoteOffline();
                    stopped = true;
                    break;
                }
                catch (Exception ex) when (DatabaseService.IsSignInRequired(ex))
                {
                    NoteSignInRequired("flush");
                    stopped = true;
                    break;
                }
                catch (Exception ex)
                {
                    // The server answered and refused this change: it waits for a person's
                    // choice with the reason, and the changes after it go on.
                    AppLog.Write("sync", $"REJECTED {op.Kind} #{op.EntityId}: {ex.GetType().Name}: {ex.Message}");
                    _store.MoveToConflicts(op.Seq, false, ex.Message);
                }
                finally
                {
                    _store.EndSending();
                }
                RaiseStatus();
            }
            // A stop for the network or the sign-in has already left Syncing; any other stop
            // leaves the server reachable.
            lock (_lock)
            {
                if (State == SyncState.Syncing)
                {
                    State = SyncState.Online;
                }
            }
            if (!stopped)
            {
                RaiseStatus();
                if (pull != null && _store.PendingCount == 0)
                {
                    try
                    {
                        await pull();
                    }
                    catch (Exception ex) when (IsNetworkError(ex))
                    {
                        NoteOffline();
                    }
                    catch (Exception ex) when (DatabaseService.IsSignInRequired(ex))
                    {
                        NoteSignInRequired("pull after a flush");
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("sync", "pull after a flush failed: " + ex.Message);
                    }
                }
            }
        }
        finally
        {
            _flushMemo.Value = null!;
        }
        RaiseStatus();
    }

    private void RaiseStatus()
    {
        try
        {
            // Subscriber exceptions are swallowed so a failing UI handler cannot break the sync
            // paths that raise status.
            StatusChanged?.Invoke(Status);
        }
        catch
        {
        }
    }
}

public sealed class VaultLockedException : Exception
{
    public VaultLockedException() : base("The vault is locked; queued changes stay until it is unlocked.")
    {
    }
}

public sealed class VaultKeyChangedException : Exception
{
    public VaultKeyChangedException() : base("The master key changed while this change was being sent; it stays queued.")
    {
    }
}

public sealed class SecretHeldWithoutVaultException : Exception
{
    public SecretHeldWithoutVaultException() : base("This change carries a password encrypted with a master password, and whether this database still has one could not be read; it stays queued.")
    {
    }
}

public sealed class VaultSecretUnreadableException : Exception
{
    public VaultSecretUnreadableException() : base("A secret in this change was encrypted with a previous master password and cannot be sent.")
    {
    }
}

public sealed class OpNotReadyException : Exception
{
    public OpNotReadyException(string what) : base(what)
    {
    }
}

public sealed class SyncConflictException : Exception
{
    /// <summary>
    /// Kept as the server's own text, not parsed.
    /// </summary>
    public string ServerUpdatedAt { get; }
    public bool DeletedOnServer { get; }

    public SyncConflictException(string serverUpdatedAt, bool deletedOnServer) : base("Sync conflict")
    {
        ServerUpdatedAt = serverUpdatedAt;
        DeletedOnServer = deletedOnServer;
    }
}
