/*
 * Handles SSH sign-in questions and the automatic reconnect of lost connection tabs for the main
 * window. A lost session goes through SessionLost into StartLossCountdown, which keeps one
 * AutoReconnectEntry per tab in _autoEntries. A single one-second timer ticks every entry's
 * machine and starts attempts when a machine asks for one. StartAutomaticAttempt runs ReconnectTab
 * under AutoReconnectGate, and a watchdog fails the attempt if no tab appears in time. Any tab
 * opened during that call comes to AdoptIntoAutomaticAttempt, which either swaps it in as the
 * replacement or closes it as a duplicate. Both paths defer their tab changes to the dispatcher
 * and use _quietTabSwap and _selectionPutBackPending to keep the user's selection and focus where
 * they were.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;
using TerminalManager.ViewModels;
using static TerminalManager.Localization.LocalizationService;

namespace TerminalManager.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared one-second reconnect timer; it is created lazily by EnsureAutoTimer and set back
        /// to null once no entry is counting or attempting.
        /// </summary>
        private DispatcherTimer? _autoTimer;
        /// <summary>
        /// True while a duplicate tab is closed and the old selection is put back, so the
        /// SelectionChanged handler does not report those changes as the user viewing a tab.
        /// </summary>
        private bool _quietTabSwap;
        /// <summary>
        /// Count of posted dispatcher callbacks that will still change the tab selection; each is
        /// incremented before BeginInvoke and decremented in that callback's finally, so it stays
        /// balanced even when the callback throws.
        /// </summary>
        private int _selectionPutBackPending;
        private bool _viewedTabPosted;
        private int? _winRmDialStartedFor;
        private Services.BraromexLink.LinkEndpointResolver? _linkResolver;
        private DateTime _linkInfoAttemptUtc;
        private bool _dialQuestionsWatched;
        private bool _windowClosed;
        private TabDrag? _drag;
        private bool _tabDragCapturing;
        private Window? _dragMarker;
        private Window? _dragGhost;
        private TextBlock? _dragGhostText;
        private const double MarkerThickness = 3, MarkerInset = 4;
        internal const double HomeListsTwoColumnMin = 640;
        private EventHandler? _leaveAfterModals;
        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();
        private bool _openMarksPending;
        private CommandPaletteWindow? _palette;
        [DllImport("user32.dll", EntryPoint = "ClipCursor")]
        private static extern bool ClipCursor(nint lpRect);
        private PamGatewaySession? _pamHooked;
        private Action<PamApiException>? _pamEndedHandler;
        private bool _pamRefreshing;
        private TaskCompletionSource? _pamRefreshDone;
        private bool _pamEndShown;
        private bool _pamLinkOpening;
        private DispatcherTimer? _pamGrantTimer;
        private int _pamLapsedReads;
        private string? _secretMoveNote;
        private IDisposable? _unavailableWait;
        internal const double SidebarDefaultWidth = 320, SidebarMinWidth = 240, SidebarMaxWidth = 600, SessionsMinWidth = 400;
        private double _sidebarWidth = SidebarLayout.Clamp(SidebarDefaultWidth);
        private SidebarTreeDrag? _connectionDrag, _credentialDrag;
        private readonly MainViewModel _vm = new();
        private bool _isFullscreen;
        private bool _isExtraFullscreen;
        private Rect _restoreBounds;
        private GridLength _restoreSidebarWidth;
        private WindowStyle _restoreWindowStyle;
        private WindowState _restoreWindowState;
        private ResizeMode _restoreResizeMode;
        private bool _restoreTopmost;
        private int _displayRefreshGeneration;
        private readonly bool _deferredAutoLogin;
        private DatabaseService? _warmDb;
        private bool _masterPasswordOffered;
        private bool _masterPasswordCreatedInEditor;
        private bool _workspaceReady;
        private bool _newTabButtonWired;
        private bool _canAddConnection;
        private DispatcherTimer? _updateCheckTimer;
        private UpdateService.UpdateInfo? _pendingUpdate;
        private string? _answeredUpdate;
        private string? _statusDbLabel;
        private TabItem? _homeTab;
        private bool _welcomeStale, _homeRefreshQueued;
        private bool _homePinned, _homeClosedThisSession;
        private int _ephemeralId;
        internal const string LockedVaultText =
            "This password can't be saved while the vault is locked — it would be stored only " +
            "on this computer (or, for a cloud database, dropped). Unlock the vault (enter your " +
            "master password), then save the password from the connection editor.";
        internal const string NoMasterPasswordText =
            "This database has no master password yet, so the password would have to be stored " +
            "unprotected. Set up the master password for this database (Settings) and save again.";
        internal const string AskOwnerForMasterPasswordText =
            "This database has no master password yet, so the password would have to be stored " +
            "unprotected. Ask the owner of this database to set the master password.";
        private bool _catalogRefreshing;
        private bool _sidebarCredentials;
        private const double DefaultAiPanelWidth = 380;
        private DateTime _webTabsRefusedAt = DateTime.MinValue;
        private WebTabRules.WebFullScreenHold? _webFullScreenHold;
        private DispatcherTimer? _sessionBarTimer;
        private TextBlock? _statusClockLabel;
        private string? _statusBarShape;
        private bool _broadcastInput;
        private TabItem? _tabDragItem;
        private Point _tabDragStart;
        private bool _tabDragActive;
        private int? _reopeningInPlace;
        private bool _fsBarPinned;
        private Window? _fsBarWin;
        private Window? _fsTriggerWin;
        private DispatcherTimer? _fsDwell;
        private bool _fsMenuOpen;
        private bool _fsBarShown;
        private Button? _fsPinBtn;
        private StackPanel? _fsTabsPanel;
        private ConnectionTabState? _fsDragState;
        private double _fsDragStartX;
        private bool _fsDragActive;
        public const int FsBarDwellMs = 240;
        /// <summary>
        /// Win32 message id 0x1C, sent when activation moves to or from another application.
        /// </summary>
        private const int WM_ACTIVATEAPP = 28;
        private object? _headerPressed;
        private InFlightHold _credentialWrites;
        private IInputElement? _focusBeforeCredentialWrite;
        private bool _rekeyPromptOpen;
        private bool _windowStateSaved;
        private bool _leavingSignedOut;
        private Action<SyncStatus>? _syncStatusHandler;
        private Action? _pulledHandler;
        private Action? _usageHandler;
        private EventHandler? _lastUsedLanguageHandler;
        private DispatcherTimer? _syncedHideTimer;
        private SyncState _lastSyncState;
        private DatabaseService? _pulledDb;
        private string? _sessionsDatabase;

        /// <summary>
        /// Returns the user's answers, or null when the question is dismissed, nobody is left to
        /// ask, or the window is being left. It is written to run off the UI thread. The gate is
        /// held from before the dialog opens until it closes, so at most one prompt among the
        /// callers sharing that gate is shown at a time.
        /// </summary>
        private string[]? AskSshAuth(
            SshAuthChallenge challenge,
            CancellationToken dismiss,
            object gate,
            string? jumpHost,
            Func<bool> dialOver, SessionWindow? dialWindow = null)
        {
            // gate is shared across every SSH client in the process, so wait
            // for it in short slices and give up as soon as the question is
            // dismissed.
            bool held = false;
            // The finally releases the gate only if this call actually took it.
            try
            {
                // TryEnter with a 200 ms timeout, so a dismissal is noticed within about 200 ms
                // while another prompt holds the gate; the loop only ends with held set to true.
                while (!(held = Monitor.TryEnter(gate, 200)))
                {
                    if (dismiss.IsCancellationRequested)
                    {
                        return null;
                    }
                }
                // A dismissal that lands during the final wait is caught here, before any UI work
                // is queued.
                if (dismiss.IsCancellationRequested)
                {
                    return null;
                }
                // Invoke blocks this thread until the dialog returns, which keeps the gate held
                // for the whole prompt and hands the answer straight back to the caller.
                return Dispatcher.Invoke(() =>
                {
                    // By the time the gate comes the dial may be over or the
                    // window being left; a dialog drawn then asks for no one.
                    if (dismiss.IsCancellationRequested || DialQuestion.NobodyToAsk(this, dialOver) || LeavingAfterModals)
                    {
                        return null;
                    }
                    // The dialog is anchored to the place this session stands in.
                    var ask = new SshAuthPromptDialog(challenge, jumpHost)
                    {
                        Owner = SessionQuestionOwner(dialWindow)
                    };
                    var answer = ask.RunModal(dismiss);
                    // A dialog that stayed open past leaving must not answer for a
                    // dial the session has walked away from.
                    return LeavingAfterModals ? null : answer;
                });
            }
            finally
            {
                // held stays false when the loop returned early; exiting a monitor that was never
                // entered would throw SynchronizationLockException.
                if (held)
                {
                    Monitor.Exit(gate);
                }
            }
        }

        // Was the user refusing to sign in rather than the session failing?
        private static bool SignInCancelled(Exception ex) =>
            SshConnectionFactory.AuthCancelIn(ex) != null;

        /// <summary>
        /// Only subscribes to tab selection; no timer is started here, because EnsureAutoTimer
        /// creates one on the first loss.
        /// </summary>
        private void InitAutoReconnect()
        {
            ConnectionTabsCtrl.SelectionChanged += (_, e) =>
            {
                // SelectionChanged bubbles up from child selectors too; only a
                // tab control's own event says which tab is showing.
                if (e.Source is not TabControl || _quietTabSwap)
                {
                    return;
                }
                // A replacement tab being swapped in reports the viewed tab
                // once its swap is done.
                if (ConnectionTabsCtrl.SelectedItem is TabItem selected &&
                    StateFor(selected) is { AutoReconnect: { } entry } state &&
                    ReferenceEquals(entry.NewTab, state))
                {
                    return;
                }
                UpdateViewedTab();
            };
        }

        /// <summary>
        /// Tears down all reconnect work: each machine is told its tab closed, and each watchdog
        /// and attempt is ended before the list is cleared. Watchdog and Attempt are null-checked
        /// because they exist only after an attempt has started.
        /// </summary>
        private void StopAutoReconnect()
        {
            _autoTimer?.Stop();
            _autoTimer = null;
            foreach (var entry in _autoEntries)
            {
                entry.Machine.TabClosed();
                entry.Watchdog?.Stop();
                entry.Attempt?.Finish();
            }
            _autoEntries.Clear();
        }

        private static string LabelOf(Client client) => client.NameOrHostShown;

        /// <summary>
        /// lost = true means the connection dropped; false means it ended for the given reason. The
        /// overlay is shown before the checks below, so even a tab already gone from _tabs gets it.
        /// PAM cases take their own path instead of a countdown, and PamLostAfterAccessEndedAsync
        /// is started without being awaited.
        /// </summary>
        private void SessionLost(ConnectionTabState state, bool lost = true, string reason = null)
        {
            state.Link?.Invalidate();
            // A plain loss clears any earlier reason; a reason is kept only for a session that
            // ended rather than dropped.
            state.EndedReason = lost ? null : reason;
            ShowReconnectOverlay(state);
            if (!_tabs.Contains(state))
            {
                return;
            }

            // The decision also depends on whether the session ever connected, which is read from
            // ConnectedAtUtc.
            if (!ConnectionLoss.StartsCountdown(lost, state.ConnectedAtUtc.HasValue))
            {
                return;
            }

            if (PamAccessEndedAtLoss(state))
            {
                PamLostAfterAccessEndedAsync(state, reason, knownEnded: true);
                return;
            }
            if (PamCatalogCheckAtLoss(state))
            {
                PamLostAfterAccessEndedAsync(state, reason, knownEnded: false);
                return;
            }

            StartLossCountdown(state, reason);
        }

        /// <summary>
        /// Reuses the entry already on the tab, so repeated losses of one tab never add a second
        /// entry to _autoEntries. Its flags are reset so leftovers from an earlier loss do not
        /// carry into this countdown.
        /// </summary>
        private void StartLossCountdown(ConnectionTabState state, string reason)
        {
            if (state.AutoReconnect is not { } entry)
            {
                entry = new AutoReconnectEntry
                {
                    Tab = state,
                    Label = LabelOf(state.Client)
                };
                state.AutoReconnect = entry;
                _autoEntries.Add(entry);
            }
            // Re-read on every loss, so a reused entry shows the client's current name.
            entry.Label = LabelOf(state.Client);
            entry.QuestionWaiting = false;
            entry.AskPending = false;
            entry.ParkedBesidePane = false;
            // The first countdown depends on the client type and on how long the session stood
            // (UpFor). For example, a session connected at 10:00 that ended at 10:45 passes 45
            // minutes; one with no EndedAtUtc is measured up to now.
            entry.Machine.Lost(
                ConnectionLoss.Reason(reason),
                AutoReconnectMachine.FirstCountdownFor(state.Client.Type, UpFor(state)));
            // A tab held beside a split pane is parked instead of counting down.
            if (PaneHoldsTheTab(state.Second))
            {
                ParkBesidePane(entry);
                RefreshLostCards();
                return;
            }

            AppLog.Write("reconnect", $"{entry.Label}: lost ({ConnectionLoss.Reason(reason)}) — phase {entry.Machine.Phase}, attempt {entry.Machine.Attempt} in {entry.Machine.SecondsLeft} s");
            // The viewed tab is reported before the timer starts, so the countdown begins with
            // current information about which tab is showing.
            UpdateViewedTab();
            EnsureAutoTimer();
        }

        /// <summary>
        /// How long the session stood, for the break-duration banner: up to the moment
        /// it ended, against its own clock.
        /// </summary>
        private static TimeSpan? UpFor(ConnectionTabState state)
            => state.ConnectedAtUtc is not { } up
                ? null
                : (state.EndedAtUtc ?? DateTime.UtcNow) - up;

        /// <summary>
        /// Idempotent. There is one timer for all entries, and it is bound to the window's
        /// Dispatcher so Tick runs on the UI thread where tabs may be touched.
        /// </summary>
        private void EnsureAutoTimer()
        {
            if (_autoTimer != null)
            {
                return;
            }
            _autoTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _autoTimer.Tick += (_, _) => AutoTick();
            _autoTimer.Start();
        }

        private void AutoTick()
        {
            // Iterates a snapshot because StartAutomaticAttempt can remove entries from
            // _autoEntries, which would break enumeration of the live list.
            foreach (var entry in _autoEntries.ToList())
            {
                if (entry.Machine.Tick() == AutoReconnectEffect.StartAttempt)
                {
                    StartAutomaticAttempt(entry);
                }
            }

            // Parked and other idle phases do not keep the timer alive. The next loss restarts it
            // through EnsureAutoTimer.
            if (!_autoEntries.Any(e => e.Machine.Phase is
                AutoReconnectPhase.Counting or AutoReconnectPhase.Attempting))
            {
                _autoTimer?.Stop();
                _autoTimer = null;
            }
            // Runs on every tick so the seconds shown on lost cards keep moving.
            RefreshLostCards();
        }

        private void StartAutomaticAttempt(AutoReconnectEntry entry)
        {
            if (entry.IsPane)
            {
                StartPaneAttempt(entry);
                return;
            }
            var state = entry.Tab;
            // The tab was closed during the countdown; its entry is dropped so nothing keeps
            // ticking for it.
            if (!_tabs.Contains(state))
            {
                entry.Machine.TabClosed();
                _autoEntries.Remove(entry);
                return;
            }
            if (PaneHoldsTheTab(state.Second))
            {
                // Gone beside a pane between the countdown and the attempt.
                ParkBesidePane(entry);
                state.AutoReplacing = false;
                RefreshLostCards();
                return;
            }
            AutoReconnectAttempt? attempt = null;
            // attempt is declared first so the lambda can capture it. The needs-user callback is
            // posted with BeginInvoke, so it runs on the UI thread after the attempt has been
            // assigned.
            attempt = new AutoReconnectAttempt(() => Dispatcher.BeginInvoke(() => AttemptNeedsUser(entry, attempt!)));
            entry.Attempt = attempt;
            // Cleared so adoption treats this attempt as not yet having a tab, even when the entry
            // held one from an earlier attempt.
            entry.NewTab = null;
            entry.AttemptOpenedTab = false;
            state.AutoReplacing = true;
            AppLog.Write("reconnect", $"{entry.Label}: attempt {entry.Machine.Attempt} of {entry.Machine.MaxAttempts}");
            RefreshLostCards();

            // End the attempt when it has not opened a tab in time.
            entry.Watchdog?.Stop();
            // Any earlier watchdog is stopped first. The ReferenceEquals test on tick also makes a
            // watchdog from an older attempt do nothing against a newer one.
            entry.Watchdog = new DispatcherTimer { Interval = AttemptWatchdog };
            entry.Watchdog.Tick += (_, _) =>
            {
                entry.Watchdog?.Stop();
                // Fails the attempt only while it is still the entry's current attempt,
                // unfinished, and without an opened tab. An attempt that adopted a tab is left to
                // finish on its own.
                if (ReferenceEquals(entry.Attempt, attempt) && !attempt.Finished && !entry.AttemptOpenedTab)
                {
                    ReportAttemptFailed(entry, attempt, T("The host did not answer."));
                }
            };
            entry.Watchdog.Start();

            try
            {
                // The gate is on only while ReconnectTab runs: ambient attempt
                // for the duration of the call, cleared even it throws.
                using (AutoReconnectGate.Enter(attempt))
                {
                    // Any tab this call opens reaches AdoptIntoAutomaticAttempt while the gate is
                    // in place, which is how AutoReconnectGate.Ambient finds this attempt.
                    ReconnectTab(state, automatic: true);
                }
            }
            catch (Exception ex)
            {
                // The using has already disposed the gate when this runs, and the exception
                // message becomes the failure reason.
                ReportAttemptFailed(entry, attempt, ex.Message);
            }
        }

        /// <summary>
        /// Takes a tab opened while an automatic attempt is running into that attempt,
        /// or closes it when the attempt already has its tab.
        /// </summary>
        private void AdoptIntoAutomaticAttempt(ConnectionTabState state)
        {
            // A null ambient attempt means the tab was opened outside an automatic attempt, so it
            // is left as an ordinary tab.
            var attempt = AutoReconnectGate.Ambient;
            if (attempt == null || attempt.Succeeded)
            {
                return;
            }

            // Pane entries are skipped; only a tab entry can own the adopted tab.
            var entry = _autoEntries.FirstOrDefault(e => !e.IsPane && ReferenceEquals(e.Attempt, attempt));
            // A tab for another connection is not this attempt's. SameConnection requires equal Id
            // and an ordinal Uid match with null treated as empty, so a null Uid and "" count as
            // the same account.
            if (entry is not null && !SameConnection(entry.Tab.Client, state.Client))
            {
                return;
            }
            // The attempt already has its tab: this one is a duplicate and is closed,
            // keeping the user's selection and focus.
            if (entry is null || attempt.Finished || entry.NewTab is not null)
            {
                // When another attempt is showing, its saved selection and focus are used instead
                // of what is current now, so the user's own choice is what gets restored.
                var shown = ShowingAttempt(entry);
                var keep = shown != null
                    ? shown.SelectionToRestore
                    : (object?)ConnectionTabsCtrl.SelectedItem;
                var focus = shown != null ? shown.FocusToRestore : System.Windows.Input.Keyboard.FocusedElement;
                _selectionPutBackPending++;
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
                {
                    try
                    {
                        // The tab may already have been closed by the time this posted callback
                        // runs.
                        if (!_tabs.Contains(state))
                        {
                            return;
                        }
                        // Suppresses the SelectionChanged handler for both the close and the
                        // reselect; the finally below always turns it off again.
                        _quietTabSwap = true;
                        try
                        {
                            CloseTab(state);
                            // The kept tab may have been removed meanwhile, so it is reselected
                            // only while it is still in the control.
                            if (keep != null && ConnectionTabsCtrl.Items.Contains(keep))
                            {
                                ConnectionTabsCtrl.SelectedItem = keep;
                            }
                        }
                        finally
                        {
                            _quietTabSwap = false;
                        }
                        // Repaint the status bar for the kept tab.
                        UpdateStatusBar();
                        if (_isExtraFullscreen)
                        {
                            RebuildFsBar();
                        }
                        RestoreUserFocus(focus);
                    }
                    finally
                    {
                        _selectionPutBackPending--;
                        // Runs after the counter drops, so the viewed tab is reported once this
                        // put-back is complete.
                        UpdateViewedTab();
                    }
                });
                return;
            }

            // AttemptOpenedTab stops the watchdog from failing an attempt that already produced
            // its tab.
            entry.NewTab = state;
            entry.AttemptOpenedTab = true;
            state.AutoReconnect = entry;
            state.AutoReplacing = true;

            // AtAdopt receives the current selection together with each other attempt's
            // replacement tab, paired with the selection that attempt saved.
            entry.SelectionToRestore = ReconnectSelection.AtAdopt(
                ConnectionTabsCtrl.SelectedItem,
                _autoEntries
                    .Where(e => !ReferenceEquals(e, entry) && e.NewTab is not null)
                    .Select(e => ((object)e.NewTab!.TabItem, e.SelectionToRestore))
                    .ToList());
            // Focus belongs to the user, not the automatic attempt.
            entry.FocusToRestore = ShowingAttempt(entry) is { } showing
                ? showing.FocusToRestore
                : System.Windows.Input.Keyboard.FocusedElement;

            _selectionPutBackPending++;
            // The swap is deferred to the dispatcher, like the close path above, so it happens
            // after the opening call returns.
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, () =>
            {
                try { SwapInReplacement(entry, state); }
                finally
                {
                    _selectionPutBackPending--;
                    UpdateViewedTab();
                }
            });
        }

        // Same host AND same account.
        private static bool SameConnection(Client a, Client b)
            => a.Id == b.Id &&
               string.Equals(a.Uid ?? "", b.Uid ?? "", StringComparison.Ordinal);
    }
}
