using System.Collections.Generic;
using System.Threading;

namespace TerminalManager.Services;

public static partial class UnreadableWarningGate
{
    /// <summary>
    /// Says the count once no report for the database is pending, or when the
    /// patience runs out. Every follow-up check is handed to <paramref name="post"/>.
    /// </summary>
    public static IDisposable Watch(
        DatabaseService db, Func<IReadOnlySet<(string Folder, int Item)>?, int> countOutside,
        Action<int> say, Action<Action> post, TimeSpan? patience = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(countOutside);
        ArgumentNullException.ThrowIfNull(say);
        ArgumentNullException.ThrowIfNull(post);

        var watcher = new Watcher(db, countOutside, say, post, patience ?? Patience);
        // The first check runs on the caller's thread; if nothing is pending, say is called before
        // Watch returns.
        watcher.Check();
        AfterFirstDecideForTests?.Invoke();
        return watcher;
    }

    /// <summary>
    /// Checks again on each move or seal report for its database, and answers at
    /// the latest when the patience runs out.
    /// </summary>
    private sealed class Watcher : IDisposable
    {
        private readonly DatabaseService _db;
        private readonly Func<IReadOnlySet<(string Folder, int Item)>?, int> _countOutside;
        private readonly Action<int> _say;
        private readonly Action<Action> _post;
        private readonly System.Threading.Timer _timer;
        private int _done;

        public Watcher(
            DatabaseService db, Func<IReadOnlySet<(string Folder, int Item)>?, int> countOutside,
            Action<int> say, Action<Action> post, TimeSpan patience)
        {
            _db = db;
            _countOutside = countOutside;
            _say = say;
            _post = post;
            VaultService.LocalSecretsMoved += OnLocal;
            VaultService.CloudSecretsSealed += OnCloud;
            // The timer fires once; the expiry goes through post, like every other check.
            _timer = new System.Threading.Timer(_ => Post(Expire), null, patience,
                System.Threading.Timeout.InfiniteTimeSpan);
        }

        private void OnLocal(LocalMoveReport report)
        {
            // Database paths must match exactly, case included.
            if (string.Equals(report.Database, _db.DatabasePath, StringComparison.Ordinal))
                Post(Check);
        }

        private void OnCloud(CloudSealReport report)
        {
            if (string.Equals(report.Database, _db.DatabasePath, StringComparison.Ordinal))
                Post(Check);
        }

        /// <summary>
        /// Falls silent once the answer has been given.
        /// </summary>
        private void Post(Action action)
        {
            // Nothing is posted after the answer; checks already queued return early through their
            // own test.
            if (Volatile.Read(ref _done) != 0)
                return;
            try { _post(action); }
            catch (Exception ex)
            {
                AppLog.Write("vault", "the wait for a move's report could not go on: " + ex.GetType().Name);
            }
        }

        public void Check()
        {
            if (Volatile.Read(ref _done) != 0)
                return;
            var (wait, outside) = Decide(_db, _countOutside);
            if (!wait)
                Finish(outside);
        }

        /// <summary>
        /// Stop waiting and answer, once. While a report is still pending, the count
        /// is taken as if no passwords had been reported.
        /// </summary>
        private void Expire()
        {
            if (Volatile.Read(ref _done) != 0)
                return;
            var (wait, outside) = Decide(_db, _countOutside);
            // Still pending at expiry: counted with no reported set, so every unreadable password
            // counts.
            Finish(wait ? _countOutside(null) : outside);
        }

        private void Finish(int count)
        {
            if (!Release())
                return;
            try { _say(count); }
            catch (Exception ex)
            {
                AppLog.Write("vault", "the wait for a move's report ended badly: " + ex.GetType().Name);
            }
        }

        /// <returns>True once, and for no other caller.</returns>
        private bool Release()
        {
            // Exchange makes timer, events and Dispose race to one winner, so say runs at most
            // once; after Dispose it never runs.
            if (System.Threading.Interlocked.Exchange(ref _done, 1) != 0)
                return false;

            VaultService.LocalSecretsMoved -= OnLocal;
            VaultService.CloudSecretsSealed -= OnCloud;
            _timer.Dispose();
            return true;
        }

        public void Dispose() => Release();
    }

    /// <summary>
    /// Calls <paramref name="onReport"/> once, when a move or seal report arrives
    /// for the database or when the patience runs out, whichever comes first.
    /// </summary>
    public static IDisposable WaitForReport(DatabaseService db, Action onReport, TimeSpan? patience = null)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(onReport);
        // Unlike Watch, this does not check first whether a report is pending; it waits for the
        // next report or the timeout.
        return new Waiter(db.DatabasePath, onReport, patience ?? Patience);
    }

    private sealed class Waiter : IDisposable
    {
        private readonly string _database;
        private readonly Action _onReport;
        private readonly System.Threading.Timer _timer;
        private int _done;

        public Waiter(string database, Action onReport, TimeSpan patience)
        {
            _database = database;
            _onReport = onReport;
            VaultService.LocalSecretsMoved += OnLocal;
            VaultService.CloudSecretsSealed += OnCloud;
            _timer = new System.Threading.Timer(_ => Fire(), null, patience, System.Threading.Timeout.InfiniteTimeSpan);
        }

        private void OnLocal(LocalMoveReport report)
        {
            if (string.Equals(report.Database, _database, StringComparison.Ordinal))
                Fire();
        }

        private void OnCloud(CloudSealReport report)
        {
            if (string.Equals(report.Database, _database, StringComparison.Ordinal))
                Fire();
        }

        private void Fire()
        {
            if (!Release())
                return;

            // The callback runs on whichever thread raised the event or ran the timer.
            try { _onReport(); }
            catch (Exception ex)
            {
                AppLog.Write("vault", "the wait for a move's report ended badly: " + ex.GetType().Name);
            }
        }

        /// <returns>True once, and for no other caller.</returns>
        private bool Release()
        {
            if (Interlocked.Exchange(ref _done, 1) != 0)
                return false;

            VaultService.LocalSecretsMoved -= OnLocal;
            VaultService.CloudSecretsSealed -= OnCloud;
            _timer.Dispose();
            return true;
        }

        public void Dispose() => Release();
    }
}
