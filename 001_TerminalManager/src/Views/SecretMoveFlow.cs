using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    /// <summary>
    /// Runs the master password changes on a thread of their own behind a wait window,
    /// and shows what they report: a survey before protection is turned on, and afterwards
    /// a note, a warning or a list of the passwords that were not moved, with actions for
    /// each of those rows.
    /// </summary>
    public static class SecretMoveFlow
    {
        /// <summary>
        /// The inventory taken before the master password is chosen, so the window can ask
        /// once instead of after the change. True when there is nothing to ask about, and
        /// also when the inventory cannot be taken; otherwise whether the user chose to go on.
        /// </summary>
        public static bool Survey(Window? owner, DatabaseService db)
        {
            ArgumentNullException.ThrowIfNull(db);
            SecretSurveyView view;
            try
            {
                // A null report means there is nothing to survey, so the flow goes on without
                // asking.
                var report = VaultService.SurveyOwnSecrets(db);
                if (report == null) return true;
                view = SecretMoveView.Survey(report);
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, so no message text that could hold secret
                // details ends up in the log.
                AppLog.Write("vault", "the inventory before the master password failed: " + ex.GetType().Name);
                // A failed inventory must not block turning protection on, so it counts as a
                // choice to go on.
                return true;
            }
            if (!view.Worth) return true;
            var rows = SecretMoveRows.Describe(db, AuthService.CurrentUser,
                view.Rows.Select(r => (r.Slot, r.Id)), null);
            var dialog = new SecretMoveSurveyDialog(view, rows);
            // An owner that is not loaded cannot be set as Owner, so the dialog is centred on the
            // screen instead.
            if (owner != null && owner.IsLoaded) dialog.Owner = owner;
            else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// Turns protection on on a thread of its own, behind the wait dialog. Returns what
        /// the enablement returned and hands back the inventory it produced.
        /// </summary>
        public static string Enable(Window? owner, DatabaseService db, string password, out LocalMoveReport? moved)
        {
            // Reporter output is held back for the length of the enablement, because the result is
            // shown later from the returned report.
            using var _ = SecretMoveReporter.Suppress();
            LocalMoveReport? report = null;
            var translated = Waiting(owner, LocalizationService.T("Moving passwords under the master password..."),
                () => VaultService.Enable(password, db, out report));
            moved = report;
            return translated;
        }

        /// <summary>
        /// Runs the work on a thread of its own and shows a window with a wait animation and
        /// a caption until it ends. The window is closed through its dispatcher, and a failure
        /// is rethrown here with its original stack so the caller's catch keeps what it had.
        /// </summary>
        internal static T Waiting<T>(Window? owner, string text, Func<T> work)
        {
            T result = default!;
            Exception? error = null;
            var progress = new TerminalManager.Views.SecretMoveProgressDialog(text);
            if (owner != null && owner.IsLoaded) progress.Owner = owner;
            else progress.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            var task = Task.Run(() =>
            {
                // The failure is captured instead of faulting the task, so the rethrow below keeps
                // the original exception.
                try { result = work(); }
                catch (Exception ex) { error = ex; }
            });
            // The window is closed through its own dispatcher, because Finish touches the window
            // and the continuation runs on a pool thread. Send priority puts the close ahead of
            // other queued work.
            task.ContinueWith(_ => progress.Dispatcher.BeginInvoke(
                DispatcherPriority.Send, new Action(progress.Finish)), TaskScheduler.Default);
            // ShowDialog runs a nested message loop and returns only after Finish closes the
            // window.
            progress.ShowDialog();
            // By this point the continuation has run, so the task has ended and this wait does not
            // block.
            task.GetAwaiter().GetResult();
            // ExceptionDispatchInfo rethrows the failure with the stack it had on the worker
            // thread.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
            return result;
        }

        /// <summary>
        /// Runs one master password change behind the wait window. When it stops on a cloud
        /// AI key that cannot be read, asks whether to delete that key and, if so, runs the
        /// change again with the key deleted first.
        /// </summary>
        internal static T RekeyBehindWait<T>(Window owner, DatabaseService db, string caption, Func<T> rekey)
        {
            return RekeyLoop(
                work => Waiting(owner, LocalizationService.T("Changing the master password..."), work),
                rekey,
                dead => OwnerDeletes(owner, dead, caption),
                dead => VaultService.DeleteUnreadableCloudAiKey(db, dead.KeyId, dead.Stamp));
        }

        internal static T RekeyLoop<T>(Func<Func<T>, T> wait, Func<T> rekey,
            Func<UnreadableCloudAiKeyException, bool> ownerDeletes,
            Func<UnreadableCloudAiKeyException, bool> delete)
        {
            // This holds the key the owner agreed to delete, so the next pass can delete it first.
            UnreadableCloudAiKeyException? published = null;
            while (true)
            {
                var deletePublished = published;
                // The key is cleared before each try, so an agreed deletion runs on one pass only.
                published = null;
                try
                {
                    return wait(() =>
                    {
                        // The deletion runs inside the wait, on the same thread and behind the
                        // same window as the rekey that follows.
                        if (deletePublished != null) delete(deletePublished);
                        return rekey();
                    });
                }
                catch (UnreadableCloudAiKeyException dead)
                {
                    // A refusal ends the loop with a DeadAiKeyKeptException. The loop has no other
                    // exit except success, so each pass either returns, throws or waits on another
                    // answer from the owner.
                    if (!ownerDeletes(dead))
                    {
                        throw new DeadAiKeyKeptException(dead);
                    }
                    published = dead;
                }
            }
        }

        /// <summary>
        /// Asks twice before deleting an unreadable key: once with the error itself and once
        /// with the question. Any answer but Yes keeps the key.
        /// </summary>
        internal static bool OwnerDeletes(Window owner, UnreadableCloudAiKeyException dead, string caption)
        {
            // The first prompt defaults to No, so dismissing it or pressing Enter keeps the key.
            if (AppDialog.ShowChoice(owner, dead.Message, caption, MessageBoxImage.Warning,
                    LocalizationService.T("Delete key"), LocalizationService.T("Close"),
                    MessageBoxResult.No) != MessageBoxResult.Yes) return false;
            return AppDialog.ShowChoice(owner, SecretMoveText.DeadAiKeyQuestion(dead), caption,
                MessageBoxImage.Warning, LocalizationService.T("Delete"), LocalizationService.T("Cancel"),
                MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The reading to show after protection was turned on. It comes from the enablement
        /// report, or, for a cloud database, from the last cloud seal taken on that same database.
        /// </summary>
        public static SecretMoveView? ViewAfterEnable(DatabaseService db, LocalMoveReport? moved)
        {
            // A local report takes precedence. A cloud seal is used only when it belongs to this
            // same database path, compared by ordinal.
            if (moved != null) return SecretMoveView.From(moved);
            if (db.IsBraromexCloud)
            {
                var cloud = VaultService.LastCloudSeal;
                if (cloud != null && string.Equals(cloud.Database, db.DatabasePath, StringComparison.Ordinal))
                    return SecretMoveView.From(cloud);
            }
            return null;
        }

        /// <summary>
        /// Shows the reading: nothing, a note on the main window, a warning, or the result
        /// dialog listing the passwords that were left unreadable or not covered.
        /// </summary>
        public static void ShowResult(Window? owner, DatabaseService db, SecretMoveView view)
        {
            ArgumentNullException.ThrowIfNull(db);
            ArgumentNullException.ThrowIfNull(view);
            switch (view.Show)
            {
                case SecretMoveShow.Nothing:
                    return;

                case SecretMoveShow.Notice:
                    MainOf(owner)?.ShowSecretMoveNote(SecretMoveText.Notice(view));
                    return;

                case SecretMoveShow.Failed:
                    AppDialog.Show(owner, SecretMoveText.Failed(view), LocalizationService.T("Master password"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;

                case SecretMoveShow.Result:
                    // Unreadable rows are listed before rows that were not covered. Each row is
                    // stamped so that a later Clear can match the state the user saw.
                    var rows = SecretMoveRows.Stamped(db, SecretMoveRows.Describe(db, AuthService.CurrentUser,
                        view.Unreadable.Concat(view.NotCovered).Select(r => (r.Slot, r.Id))));
                    var dialog = new SecretMoveResultDialog(view, rows, ActionsFor(db, MainOf(owner)));
                    if (owner != null && owner.IsLoaded) dialog.Owner = owner;
                    else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    dialog.ShowDialog();
                    return;
            }
        }

        /// <summary>
        /// What the result dialog's buttons do. Entering a password again needs the main
        /// window, so it is refused when there is none.
        /// </summary>
        internal static SecretMoveActions ActionsFor(DatabaseService db, MainWindow? main)
        {
            return new SecretMoveActions
            {
                EnterAgain = info => main != null ? main.EditSecretRowAsync(info) : Task.FromResult(false),
                Clear = info =>
                {
                    var outcome = SecretMoveRows.Clear(db, AuthService.CurrentUser, info.Slot, info.Id, info.Stamp);
                    // The main window is reloaded only after a real clear, since any other outcome
                    // changed nothing.
                    if (outcome == SecretClearOutcome.Cleared) main?.ReloadAfterSecretMove();
                    return outcome;
                },
                StillUnreadable = info => SecretMoveRows.StillUnreadable(db, info.Slot, info.Id),
                // None given: the dialog shows the copy in Explorer itself.
                ShowInFolder = null!
            };
        }

        /// <summary>
        /// The main window for the owner the caller was given, or else the one the reporter
        /// knows, the application's main window, or the only visible main window.
        /// </summary>
        internal static MainWindow? MainOf(Window? owner)
        {
            return FindMain(owner, SecretMoveReporter.Main,
                Application.Current?.MainWindow,
                Application.Current?.Windows.OfType<Window>() ?? Array.Empty<Window>());
        }

        /// <summary>
        /// Walks the owner chain first, then takes the known window, the loaded application
        /// main window, and finally the single visible window of the type. Testable apart
        /// from Application.Current.
        /// </summary>
        internal static T? FindMain<T>(Window? owner, T? known, Window? appMain,
            IEnumerable<Window> windows) where T : Window
        {
            // The owner chain is walked upward, so a dialog owned by another dialog still finds
            // its main window.
            for (var window = owner; window != null; window = window.Owner)
                if (window is T found) return found;

            if (known != null) return known;
            // The application's main window is used only once it is loaded.
            if (appMain is T main && main.IsLoaded) return main;
            // Taking two is enough to tell one visible window from several. More than one visible
            // window is ambiguous, so the result is null.
            var shown = windows.OfType<T>().Where(w => w.IsVisible).Take(2).ToList();
            return shown.Count == 1 ? shown[0] : null;
        }
    }
}
