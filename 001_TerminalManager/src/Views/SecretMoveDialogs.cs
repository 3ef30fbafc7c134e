namespace TerminalManager.Views;

using System.Windows;
using System.Windows.Threading;
using TerminalManager.Services;

/// <summary>
/// Carries the results of background secret moves to the main window: a note, a result window when one
/// is due, and a catalog reload when rows moved.
/// </summary>
public static class SecretMoveReporter
{
    public static void Start()
    {
        // Guards against a second subscription, which would report each move twice.
        if (_started) return;
        _started = true;
        // one subscription that lives for the process
        VaultService.LocalSecretsMoved += report => { Offer(SecretMoveView.From(report), report.Database); ReloadIfMoved(report.Migrated, report.Database); };
        VaultService.CloudSecretsSealed += report => { Offer(SecretMoveView.From(report), report.Database); ReloadIfMoved(report.Migrated, report.Database); };
    }

    /// <summary>
    /// Count of live Suppress handles; reporting stays off while it is above zero, so nested
    /// suppressions compose.
    /// </summary>
    private static int _suppressed;
    private static bool _started;

    // held moves, with the database each one was for -- a move raised while no main window is up belongs
    // to that catalog, and must be said for again when it is opened, and not when another one is
    private static readonly List<(SecretMoveView View, string Database)> _held = [];

    // which window a note is on, and which database it has said for. a new window -- a switched catalog,
    // or one opened again later -- is a new note, so the record of "already said" clears with it.
    private static readonly HashSet<string> _said = [];

    /// <summary>
    /// Default (null, null) means no window; MainWindowGone resets to it so a later window starts a
    /// fresh entry.
    /// </summary>
    private static (object? Window, string? Database) _entry;

    /// <summary>The main window currently shown, if any.</summary>
    internal static MainWindow? Main => _main;

    private static MainWindow? _main;

    /// <summary>Whether rows moved in the database the main window is showing, so its catalog must reload.</summary>
    internal static bool ReloadsCatalog(int moved, string? database, string? shown)
        => moved > 0 && shown != null && string.Equals(database, shown, StringComparison.Ordinal);

    private static void ReloadIfMoved(int moved, string database)
    {
        if (moved <= 0) return;
        Dispatch(() =>
        {
            // Checked again on the UI thread, because the main window or its database may have
            // changed since the move was reported.
            if (_main is { } main && ReloadsCatalog(moved, database, main.SecretMoveDatabase?.DatabasePath))
                main.ReloadAfterBackgroundMove();
        });
    }

    /// <summary>Records which window and database notes are now for, clearing what has been said when either
    /// changes. False when nothing changed.</summary>
    internal static bool BeginEntry(object window, string? database,
        ref (object? Window, string? Database) entry, ISet<string> said)
    {
        // Same window and same database keeps what has been said, so a repeat call does not reopen
        // result windows already shown.
        if (entry is { Window: var w, Database: var d } && ReferenceEquals(w, window) && d == database) return false;
        entry = (window, database);
        said.Clear();
        return true;
    }

    /// <summary>Whether the result window should open: failures and empty results open it once per database
    /// and signature, nothing never opens it, anything else always does.</summary>
    internal static bool ShouldSay(SecretMoveView view, string database, ISet<string> said)
        => view.Show switch
        {
            SecretMoveShow.Failed => said.Add(database + "|" + view.Signature),
            SecretMoveShow.Result when view.Migrated == 0 => said.Add(database + "|" + view.Signature),
            SecretMoveShow.Nothing => false,
            _ => true,
        };

    private static void Say(SecretMoveView view, string database)
    {
        // Drops the report when the shown database differs, since its note would describe another
        // catalog.
        if (_main is not { } main || main.SecretMoveDatabase is not { } main_database
            || !string.Equals(main_database.DatabasePath, database, StringComparison.Ordinal)) return;
        // The note is shown even when ShouldSay then declines the result window.
        main.ShowSecretMoveNote(SecretMoveText.Notice(view));
        if (!ShouldSay(view, database, _said)) return;
        try { SecretMoveFlow.ShowResult(main, main_database, view); }
        catch (Exception exc)
        {
            // the note above stands either way; only the window is given up.
            AppLog.Write("vault", "the migration window failed: " + exc.GetType().Name);
        }
    }

    internal static void MainWindowReady(MainWindow main)
    {
        _main = main;
        BeginEntry(main, main.SecretMoveDatabase?.DatabasePath, ref _entry, _said);
        // one page's moves for it, in order; a report raised for another database is gone, not queued here
        Dispatch(() =>
        {
            // Copied and cleared first, so a report added while these run is kept for a later
            // call, not lost or replayed.
            var held = _held.ToList();
            _held.Clear();
            foreach (var (view, database) in held)
                if (string.Equals(database, _entry.Database, StringComparison.Ordinal)) Say(view, database);
        });
    }

    internal static void MainWindowGone(MainWindow main)
    {
        if (ReferenceEquals(_main, main)) _main = null;
        if (ReferenceEquals(_entry.Window, main)) _entry = default;
    }

    /// <summary>Hands a move's result to the UI thread, unless reporting is suppressed.</summary>
    internal static void Offer(SecretMoveView view, string database)
    {
        // Read outside the dispatch, so a move reported while suppressed is dropped, not deferred
        // until release.
        if (Volatile.Read(ref _suppressed) > 0) return;
        Dispatch(() =>
        {
            // no main window yet, or one showing another database: keep the move for when its catalog is
            // shown, unless there is nothing to show
            if (_main is null || !string.Equals(database, _entry.Database, StringComparison.Ordinal))
            { if (view.Show != SecretMoveShow.Nothing) _held.Add((view, database)); }
            else Say(view, database);
        });
    }

    private static void Dispatch(Action action)
        => Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, action);

    /// <summary>While the returned handle is not disposed, moves report nothing at all.</summary>
    public static IDisposable Suppress()
    {
        Interlocked.Increment(ref _suppressed);
        return new Release();
    }

    private sealed class Release : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: disposing twice decrements the count only once.
            if (Interlocked.Exchange(ref _done, 1) == 0)
                Interlocked.Decrement(ref _suppressed);
        }
    }
}

/// <summary>
/// Wraps the refusal to read a stored AI key that can no longer be opened.
/// </summary>
internal sealed class DeadAiKeyKeptException(UnreadableCloudAiKeyException refusal)
    : Exception(refusal.Message, refusal);
