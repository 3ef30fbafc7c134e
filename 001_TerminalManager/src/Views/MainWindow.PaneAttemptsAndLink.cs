using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalManager.ViewModels;
using TerminalManager.Controls;
using TerminalManager.Models;
using TerminalManager.Localization;
using TerminalManager.Services;
using Brushes = System.Windows.Media.Brushes;
using ColorConverter = System.Windows.Media.ColorConverter;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using Application = System.Windows.Application;

namespace TerminalManager.Views
{
    public partial class MainWindow : Window
    {
        // A split pane that ends: kept as a disconnected pane while its automatic attempt
        // is still dialing, closed otherwise.
        private void EndPaneOrClose(ConnectionTabState state, SecondPane pane)
        {
            // A pane already replaced or closed is ignored, so a late end never closes the tab's
            // current pane.
            if (state.Second != pane) return;
            if (PaneAttemptInFlight(pane))
            {
                // Ended is set so the running attempt can still find and report on this pane
                // instead of it being closed under it.
                pane.Ended = true;
                SetPaneStatus(pane, TabStatus.Disconnected);
                return;
            }
            CloseSecondPane(state, false, true);
        }

        // A pane opened by the running automatic attempt of this tab's pane entry belongs to that entry.
        private void AdoptPaneIntoAutomaticAttempt(ConnectionTabState state, SecondPane pane)
        {
            var attempt = TerminalManager.Services.AutoReconnectGate.Ambient;
            if (attempt == null || attempt.Succeeded) return;
            var entry = _autoEntries.FirstOrDefault(e => e.IsPane && e.Attempt == attempt);
            // Only the attempt of this tab's own pane entry adopts the pane; a pane opened by
            // another tab's attempt stays unowned.
            if (entry == null || entry.Tab != state) return;
            entry.Pane = pane;
            pane.AutoReconnect = entry;
            SetPaneStatus(pane, TabStatus.Connecting);
        }

        private static void MarkPaneDialing(SecondPane pane)
        {
            var entry = pane.AutoReconnect;
            if (entry == null) return;
            var attempt = TerminalManager.Services.AutoReconnectGate.Ambient;
            // The mark is only made for the entry's own running attempt that has not yet
            // succeeded.
            if (attempt != null && !attempt.Succeeded && entry.Attempt == attempt)
                entry.AttemptOpenedTab = true;
        }

        /// <summary>
        /// Uses the same test as PaneAttemptInFlight: the pane's entry runs the current attempt,
        /// which has not yet succeeded.
        /// </summary>
        private static bool PaneReplacedByItsAttempt(SecondPane pane)
        {
            var entry = pane.AutoReconnect;
            if (entry == null) return false;
            var attempt = TerminalManager.Services.AutoReconnectGate.Ambient;
            return attempt != null && !attempt.Succeeded && entry.Attempt == attempt;
        }

        // A failure of the pane's own running attempt is reported to its entry; any other is not ours.
        private bool PaneAttemptFailed(SecondPane pane, string reason)
        {
            // The link is invalidated before the ownership check, so a failure that belongs to no
            // running attempt still drops it.
            pane.Link?.Invalidate();
            var entry = pane.AutoReconnect;
            if (entry == null) return false;
            var attempt = TerminalManager.Services.AutoReconnectGate.Ambient;
            // Returning false for another attempt's failure leaves the caller to handle it as an
            // ordinary pane failure.
            if (attempt == null || attempt.Succeeded || entry.Attempt != attempt) return false;
            pane.Ended = true;
            SetPaneStatus(pane, TabStatus.Disconnected);
            ReportAttemptFailed(entry, attempt, reason);
            return true;
        }

        private bool PaneAttemptStopped(SecondPane pane, string reason)
        {
            pane.Link?.Invalidate();
            var entry = pane.AutoReconnect;
            if (entry == null) return false;
            var attempt = TerminalManager.Services.AutoReconnectGate.Ambient;
            if (attempt == null || attempt.Succeeded || entry.Attempt != attempt) return false;
            pane.Ended = true;
            SetPaneStatus(pane, TabStatus.Disconnected);
            // Unlike a failure, a stop halts the entry's automatic attempts instead of reporting
            // one failed try.
            StopAutomaticAttempts(entry, attempt, reason);
            return true;
        }

        /// <summary>
        /// True only while the pane's own automatic attempt is running and has not succeeded.
        /// </summary>
        private static bool PaneAttemptInFlight(SecondPane pane)
        {
            var entry = pane.AutoReconnect;
            if (entry == null) return false;
            var attempt = TerminalManager.Services.AutoReconnectGate.Ambient;
            return attempt != null && !attempt.Succeeded && entry.Attempt == attempt;
        }

        private void PaneAttemptSucceeded(SecondPane pane)
        {
            // WasUp is set before the checks, so even a pane with no entry, or with a stale
            // attempt, is recorded as having been up.
            pane.WasUp = true;
            var entry = pane.AutoReconnect;
            var attempt = entry?.Attempt;
            if (attempt == null || attempt.Finished) return;
            // A success reported outside this attempt's own flow, or after another attempt became
            // ambient, is not counted for the entry.
            if (TerminalManager.Services.AutoReconnectGate.Ambient != attempt) return;
            attempt.MarkSucceeded();
            entry.Watchdog?.Stop();
            entry.Machine.AttemptSucceeded();
            AppLog.Write("reconnect", entry.Label + " (split pane): reconnected");
            RefreshLostCards();
        }

        private void ForgetPaneEntry(AutoReconnectEntry entry)
        {
            // The machine is told first, then the watchdog and attempt stop, so no late tick or
            // result refers to a removed entry.
            entry.Machine.TabClosed();
            entry.Watchdog?.Stop();
            entry.Attempt?.Finish();
            var pane = entry.Pane;
            // The back reference is cleared only while it still points here; the pane may already
            // belong to another entry.
            if (pane != null && pane.AutoReconnect == entry) pane.AutoReconnect = null;
            _autoEntries.Remove(entry);
            RefreshLostCards();
        }

        // A lost pane's entry follows its tab into a new one: counting and given-up entries
        // retry now, a running attempt starts over, a waiting question stays.
        private void CarryPaneIntoNewTab(AutoReconnectEntry entry, ConnectionTabState fresh)
        {
            entry.Tab = fresh;
            // The new tab has no pane yet. The restarted attempt's pane is adopted by
            // AdoptPaneIntoAutomaticAttempt.
            entry.Pane = null;
            switch (entry.Machine.Phase)
            {
                case AutoReconnectPhase.Counting:
                case AutoReconnectPhase.GaveUp:
                    // When the machine does not ask for an attempt, nothing is started and the
                    // entry waits in its new phase.
                    if (entry.Machine.ReconnectNow() != AutoReconnectEffect.StartAttempt) return;
                    EnsureAutoTimer();
                    StartPaneAttempt(entry);
                    return;
                case AutoReconnectPhase.Attempting:
                    // The old attempt is finished before the new one starts. A late success from
                    // it then stops at the Finished check in PaneAttemptSucceeded.
                    entry.Attempt?.Finish();
                    entry.Watchdog?.Stop();
                    EnsureAutoTimer();
                    StartPaneAttempt(entry);
                    return;
                case AutoReconnectPhase.Prompting:
                    UpdateViewedTab();
                    return;
                // A stopped entry with an open question is kept for the user; every other stopped
                // or unknown phase is forgotten.
                case AutoReconnectPhase.Stopped when entry.QuestionWaiting:
                    UpdateViewedTab();
                    return;
                default:
                    ForgetPaneEntry(entry);
                    return;
            }
        }

        private void ParkBesidePane(AutoReconnectEntry entry)
        {
            entry.Machine.Park();
            entry.ParkedBesidePane = true;
            AppLog.Write("reconnect", entry.Label + ": parked beside a live split pane");
        }

        private void ResumeParkedTab(ConnectionTabState state)
        {
            var entry = state.AutoReconnect;
            // The flag is cleared before the checks, so a parked tab resumes at most once even
            // when it is gone or has moved on.
            if (entry == null || !entry.ParkedBesidePane) return;
            entry.ParkedBesidePane = false;
            if (!_tabs.Contains(state) || !_autoEntries.Contains(entry)) return;
            // Only a machine still stopped by the park is resumed; any other phase means something
            // else took over the entry.
            if (entry.Machine.Phase != AutoReconnectPhase.Stopped) return;
            entry.Machine.Resume();
            UpdateViewedTab();
            EnsureAutoTimer();
            AppLog.Write("reconnect", entry.Label + ": resumed — the split pane beside it was lost too");
        }

        // The user's own reopen of a lost pane, outside the automatic attempts.
        private void AskUserForPane(AutoReconnectEntry entry)
        {
            var tab = entry.Tab;
            if (!_tabs.Contains(tab)) return;
            var client = entry.PaneClient;
            if (client == null) return;
            // A different pane already in the tab is left alone; the reopen never opens over it.
            if (tab.Second != null && tab.Second != entry.Pane) return;
            // With no pane to return to, the entry is dropped before the user's open, so it cannot
            // catch the new pane.
            if (entry.Pane == null) ForgetPaneEntry(entry);
            using (TerminalManager.Services.AutoReconnectGate.Suppress())
            {
                OpenInSplitAsync(CurrentClient(client), tab, entry.PaneHorizontal);
            }
        }

        private void ReopenDeadPane(ConnectionTabState state, SecondPane pane)
        {
            if (!_tabs.Contains(state) || state.Second != pane) return;
            // The entry's client is preferred over the one the pane was opened with.
            var client = pane.AutoReconnect?.PaneClient ?? pane.Client;
            using (TerminalManager.Services.AutoReconnectGate.Suppress())
            {
                OpenInSplitAsync(CurrentClient(client), state, pane.Horizontal);
            }
        }

        private void CloseDeadPane(ConnectionTabState state, SecondPane pane)
        {
            if (!_tabs.Contains(state) || state.Second != pane) return;
            CloseSecondPane(state, false, true);
        }

        // The signed-in cloud account, keyed by its normalized portal and e-mail; none off the cloud.
        private static TerminalManager.Services.BraromexLink.BraromexLinkAccount CurrentLinkAccount()
        {
            var app = TerminalManager.Services.SettingsService.Load();
            var token = app.IsBraromexCloudMode ? app.GetBraromexCloudApiToken() : null;
            // Trimming, dropping a trailing slash and lowering case make "Portal/" with " User@X "
            // and "portal" with "user@x" give the same key, "portal|user@x".
            return token == null ? null
                : new TerminalManager.Services.BraromexLink.BraromexLinkAccount(
                    app.BraromexCloudPortalUrl.Trim().TrimEnd('/').ToLowerInvariant() + "|" + app.BraromexCloudAccountEmail.Trim().ToLowerInvariant(),
                    new TerminalManager.Services.BraromexCloudAccountClient(app.BraromexCloudPortalUrl, token));
        }
        // One resolver per session, its source kept across the client list's reloads; the
        // database id is read fresh per lookup.
        private TerminalManager.Services.BraromexLink.LinkEndpointResolver LinkResolver =>
            _linkResolver ??= new TerminalManager.Services.BraromexLink.LinkEndpointResolver(
                new TerminalManager.Services.BraromexLink.SessionTunnelSource(
                    AppLinkSession.Value,
                    () => TerminalManager.Services.SettingsService.Load().BraromexCloudDatabaseId),
                CatalogIdForLink, null);

        // The catalog id of the connection a client names — the client's own id, or for an
        // unsaved copy the id of the row it was duplicated from; 0 when there is none.
        private int CatalogIdForLink(TerminalManager.Models.Client c) =>
            c.Id > 0 ? c.Id : _vm.DuplicateSourceOf(c.Id).GetValueOrDefault();

        // The agent source the connection editor reads: the shared link session's agents
        // brief for the main window's cloud database; none off the cloud.
        private TerminalManager.Services.BraromexLink.BraromexLinkAgentSource LinkAgentSourceForEditor()
        {
            if (_vm.Db?.IsBraromexCloud != true) return null;
            // The database id is read once, when the source is made, so the agents brief keeps
            // asking for that database even if the settings change while the editor is open.
            var databaseId = TerminalManager.Services.SettingsService.Load().BraromexCloudDatabaseId;
            var session = AppLinkSession.Value;
            return new TerminalManager.Services.BraromexLink.BraromexLinkAgentSource(
                session.UnavailableReason,
                () => session.GetAgentsBriefAsync(databaseId, CancellationToken.None));
        }

        // Fetches the link agents' modes for the listed clients of a cloud database — at most
        // once a minute unless asked for the selected client — then refreshes the tab titles,
        // the welcome page and the search.
        private async System.Threading.Tasks.Task LoadLinkAgentInfoAsync(bool selected)
        {
            if (_vm.Db?.IsBraromexCloud != true) return;
            if (!_vm.Clients.Any(k => k.HasLinkAgent && k.LinkAgentMode == null)) return;
            // The minute is counted from the last attempt, not the last success. The stamp is set
            // before the session check and the fetch, so an unavailable session or a failed fetch
            // also waits a minute. A selected-client load skips the wait but still resets the
            // stamp.
            if (!selected && DateTime.UtcNow - _linkInfoAttemptUtc < TimeSpan.FromMinutes(1)) return;
            _linkInfoAttemptUtc = DateTime.UtcNow;
            var session = AppLinkSession.Value;
            if (session.UnavailableReason != null) return;
            try
            {
                await session.GetAgentsBriefAsync(
                    TerminalManager.Services.SettingsService.Load().BraromexCloudDatabaseId, CancellationToken.None);
                // The fetched brief is not used directly; each agent client is told its mode has
                // loaded.
                foreach (var k in _vm.Clients.Where(k => k.HasLinkAgent)) k.LinkModeLoaded();
                // The tab titles read the toolbar's label, which reads the option — a line
                // opened before its answer arrived must not keep the pending reading.
                foreach (var s in _tabs) if (s.ToolbarTitle != null) s.ToolbarTitle.Text = ToolbarLabelFor(s.Client);
                if (_homeTab != null && ConnectionTabsCtrl.SelectedItem == _homeTab) RefreshWelcome();
                else _welcomeStale = true;
                _vm.RefreshSearch();
            }
            catch (Exception ex) { AppLog.Write("bursulink", $"agent info for the views: {ex.GetType().Name}"); }
        }

        // The selected client's link agent mode, fetched when it is not known yet.
        private System.Threading.Tasks.Task LoadLinkModeOfSelectedAsync()
        {
            var c = _vm.SelectedClient;
            if (c == null || !c.HasLinkAgent || c.LinkAgentMode != null) return System.Threading.Tasks.Task.CompletedTask;
            return LoadLinkAgentInfoAsync(selected: true);
        }

        // Resolves the client's route and hands it to connect, unless the database changed meanwhile.
        private async System.Threading.Tasks.Task ResolveLinkThenAsync(TerminalManager.Models.Client c,
            Action<TerminalManager.Services.BraromexLink.LinkEndpoint> connect)
        {
            var startedIn = _vm.Db?.DatabasePath;
            var link = await ResolveLinkAsync(c);
            // With no route nothing connects and nothing is said here.
            if (link == null) return;
            // The route is disposed when the database was switched during the await, so it is
            // never handed to a connect for another database.
            if (_vm.Db?.DatabasePath != startedIn) { link.Dispose(); return; }  // the database changed meanwhile
            connect(link);
        }

        // A browser tab, proxied through the link tunnel and named after its agent when the
        // route has a tunnel.
        private TerminalManager.Controls.WebTabControl NewWebTab(TerminalManager.Models.Client c, string url,
            bool ignoreCertErrors, string user, string pass, TerminalManager.Services.BraromexLink.LinkEndpoint link) =>
            link?.Tunnel == null
                ? new WebTabControl(url, ignoreCertErrors, user, pass)
                : new WebTabControl(
                    url, ignoreCertErrors, user, pass,
                    TerminalManager.Services.BraromexLink.BraromexLinkWebProxy.For(link.Port,
                        TerminalManager.Controls.WebTabControl.NormalizeUrl(c.Host),
                        c.LinkAgentMode),
                    TerminalManager.Services.BraromexLink.BraromexLinkWebProxy.ProfileName(
                        CatalogIdForLink(c), TerminalManager.Services.BraromexLink.LinkEndpointResolver.AgentOf(c)),
                    TerminalManager.Services.BraromexLink.LinkEndpointResolver.AgentOf(c));

        // Checks the tunnel every two seconds while the tab holds its media link, and ends
        // the remote session once the agent says High Performance ended.
        private void WatchHighPerformancePair(TerminalManager.Views.MainWindow.ConnectionTabState state,
            TerminalManager.Controls.ArdControl ard)
        {
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2),
            };
            timer.Tick += (_, _) =>
            {
                var link = state.MediaLink;
                // The timer stops itself once the media link is gone or the tab has closed.
                if (link == null || !_tabs.Contains(state)) { timer.Stop(); return; }
                var ended = TerminalManager.Services.BraromexLink.BraromexLinkErrors.HighPerformanceEnded(link.Tunnel?.LastError);
                if (ended == null) return;
                // The timer stops before the session ends, so EndSession runs once for one ended
                // reading.
                timer.Stop();
                AppLog.Write("bursulink", $"High Performance ended by the agent: {TerminalManager.Services.BraromexLink.BraromexLinkText.Clean(link.Tunnel?.LastError)}");
                ard.EndSession(ended);
            };
            timer.Start();
        }

        // Ends with the tunnel's reason on its own paragraph when the route has one.
        private static string WithLinkReason(string message, TerminalManager.Services.BraromexLink.LinkEndpoint link)
        {
            var reason = TerminalManager.Services.BraromexLink.BraromexLinkErrors.TunnelReason(link?.Tunnel);
            // "Cannot connect." with reason "Agent offline" becomes "Cannot connect.\n\nAgent
            // offline"; with no reason the message is unchanged.
            return reason == null ? message : $"{message}\n\n{reason}";
        }

        /// <summary>
        /// Shows the message for the failing connection together with the route's reason.
        /// </summary>
        /// <param name="message">The message to show.</param>
        /// <param name="link">The link endpoint used to look up the route's reason, or <see langword="null"/>.</param>
        /// <param name="caption">The caption of the message box.</param>
        /// <param name="buttons">The buttons to show on the message box.</param>
        /// <param name="image">The image to show on the message box.</param>
        private void ShowWithLink(string message, TerminalManager.Services.BraromexLink.LinkEndpoint link,
            string caption, System.Windows.MessageBoxButton buttons, System.Windows.MessageBoxImage image) =>
            SayWithLinkLater(message, link, caption, buttons, image)();

        /// <summary>
        /// Logs the tunnel's failure and composes the message with the route's reason, returning the action that says it.
        /// </summary>
        /// <param name="message">The message to say, before the reason is appended.</param>
        /// <param name="link">The link endpoint whose reason is appended, if any.</param>
        /// <param name="caption">The message box's caption.</param>
        /// <param name="buttons">The message box's buttons.</param>
        /// <param name="image">The message box's image.</param>
        /// <param name="owner">A function that returns the message box's owner, if any.</param>
        /// <returns>An action that says the message, or offers to sign in again on a two-factor refusal.</returns>
        private System.Action SayWithLinkLater(string message, TerminalManager.Services.BraromexLink.LinkEndpoint link,
            string caption, System.Windows.MessageBoxButton buttons, System.Windows.MessageBoxImage image,
            System.Func<Window> owner = null)
        {
            if (link?.Tunnel is { } lineTrace)
                AppLog.Write("bursulink", $"connect through the tunnel failed: last error " +
                    $"{(TerminalManager.Services.BraromexLink.BraromexLinkText.Clean(lineTrace.LastError) is { Length: > 0 } e ? e : "none")}, " +
                    $"pass refusal {(lineTrace.LastPassRefusal is { } r ? $"{r.StatusCode} " + TerminalManager.Services.BraromexLink.BraromexLinkText.Clean(r.ErrorCode) : "none")}");
            // The text is composed now, while the link is at hand; it is said later by the
            // returned action.
            var text = WithLinkReason(message, link);
            // A two-factor refusal is answered by signing in again, not by a message.
            if (TerminalManager.Services.BraromexLink.BraromexLinkErrors.IsTwoFactor(link?.Tunnel))
                return () => OfferSignInAgain(text);
            // The owner is resolved only when the action runs, which in CloseFailedTabThenSay is
            // after the tab has closed.
            return () => AppDialog.Show(owner?.Invoke(), text, caption, buttons, image);
        }

        /// <summary>
        /// Says the given message to the user after ending the connecting placeholder of this dial.
        /// </summary>
        /// <param name="text">The message to say to the user.</param>
        /// <param name="link">The link endpoint whose two-factor refusal, if any, turns the message into a sign-in offer.</param>
        private void ShowCannotReach(string text, TerminalManager.Services.BraromexLink.LinkEndpoint link)
        {
            // The placeholder of this dial is removed first, so it does not stay on screen behind
            // the dialog.
            EndConnectingPlaceholderOfThisDial();
            if (TerminalManager.Services.BraromexLink.BraromexLinkErrors.IsTwoFactor(link?.Tunnel))
                OfferSignInAgain(text);
            else
                AppDialog.Show(text,
                    TerminalManager.Localization.LocalizationService.T("Connection Error"), MessageBoxButton.OK,
                    MessageBoxImage.Error);
        }

        /// <summary>
        /// Offers the user to sign in again after a two-factor refusal; behind a modal window it only says how.
        /// </summary>
        /// <param name="text">The message describing the refusal.</param>
        /// <param name="insideModal">Whether the connection is inside a modal dialog and is blocked.</param>
        private void OfferSignInAgain(string text, bool insideModal = false)
        {
            // Behind a modal dialog, signing out cannot go ahead, so the user is only told the
            // steps.
            if (insideModal || System.Windows.Interop.ComponentDispatcher.IsThreadModal)
            {
                AppDialog.Show(text + "\n\n" + TerminalManager.Localization.LocalizationService.T(
                    "Save or close the connection window first, then sign out and sign in again from the main window."),
                    TerminalManager.Localization.LocalizationService.T("BURSUlink"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (AppDialog.ShowChoice(text, TerminalManager.Localization.LocalizationService.T("BURSUlink"), MessageBoxImage.Warning,
                    TerminalManager.Localization.LocalizationService.T("Sign in again"), TerminalManager.Localization.LocalizationService.T("Close"), MessageBoxResult.No) == MessageBoxResult.Yes)
                Dispatcher.BeginInvoke(SignInAgainConfirmed);
        }

        // Asks the user whether to sign out and sign in again, then signs out once every check agrees.
        private async void SignInAgainConfirmed()
        {
            // The number of open tabs is given to the question as the open sessions.
            if (AppDialog.Show(SignInAgainQuestion(_tabs.Count), TerminalManager.Localization.LocalizationService.T("Sign in again"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Each check can refuse, and any refusal stops the sign-out.
            if (!ConfirmSignOutWhileOffline()) return;
            // Every open editor must agree before the sign-out.
            if (!await EditorsAgreeToSignOutAsync()) return;
            SignOutToLogin();
        }

        internal static string SignInAgainQuestion(int openSessions) =>
            SettingsWindow.LeavingDatabaseQuestion(
                TerminalManager.Localization.LocalizationService.T("Sign out and sign in again with the two-factor code?"),
                openSessions);
        // The window the next connecting placeholder belongs to: the dialing session window
        // while it is open and visible, otherwise the main window.
        private Window DialOwner => DialWindow.Value is { IsClosedForGood: false, IsVisible: true } w
            ? w : this;

        /// <summary>
        /// Starts the placeholder of a connect that is beginning; it shows as a tab once its delay passes while the dial still runs.
        /// </summary>
        /// <param name="c">The client whose connection the placeholder tab reports on.</param>
        /// <returns>The placeholder, also set as this dial's own.</returns>
        private ConnectingPlaceholder BeginConnectingPlaceholder(TerminalManager.Models.Client c)
        {
            WatchDialQuestions();
            var p = new ConnectingPlaceholder(c) { Automatic = TerminalManager.Services.AutoReconnectGate.Ambient != null };
            var window = DialWindow.Value;
            // A window is recorded only while it is waiting on dials; otherwise the placeholder
            // belongs to no window.
            p.Window = window != null && _waitingWindows.ContainsKey(window) ? window : null;
            _connectingPlaceholders.Add(p);
            var delay = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TerminalManager.Controls.ConnectingCardRules.PlaceholderDelay,
            };
            delay.Tick += (_, _) =>
            {
                // A modal dialog counts only when it is not a certificate question, so a
                // placeholder can still show beside one.
                var step = TerminalManager.Controls.ConnectingCardRules.OnDelay(p.Taken, p.Closed,
                    _connectingPlaceholders.Contains(p), modal: System.Windows.Interop.ComponentDispatcher.IsThreadModal && !CertificateQuestionUp());
                if (step == TerminalManager.Controls.PlaceholderStep.Wait) return;
                delay.Stop();
                if (step == TerminalManager.Controls.PlaceholderStep.Show) ShowConnectingPlaceholder(p);
            };
            p.Delay = delay;
            // An automatic attempt's delay is not started here, so its placeholder never shows as
            // a tab from this start.
            if (TerminalManager.Services.AutoReconnectGate.Ambient == null) delay.Start();
            if (p.Window != null) DialOfWindowStarted(p.Window);
            DialPlaceholder.Value = p;
            return p;
        }

        private void WatchConnectingPlaceholder(ConnectingPlaceholder p, System.Threading.Tasks.Task dial)
        {
            // The placeholder is no longer the current dial's; it ends with its dial.
            DialPlaceholder.Value = null;
            // A dial that is absent or already complete ends its placeholder right away.
            if (dial == null || dial.IsCompleted) { EndConnectingPlaceholder(p); return; }
            // The end runs on the UI thread's context; a failing watcher is only logged.
            TerminalManager.Services.DialWatch.After(dial, () => EndConnectingPlaceholder(p), TaskScheduler.FromCurrentSynchronizationContext(), e => AppLog.Write("detach", $"a connect's placeholder watcher: {e.Message}"));
        }

        /// <summary>
        /// Stops the delay and removes the tab of the current dial's placeholder, without opening a connection.
        /// </summary>
        private void EndConnectingPlaceholderOfThisDial()
        {
            var p = DialPlaceholder.Value;
            if (p == null || p.Taken || p.Closed) return;
            p.Delay?.Stop();
            // The placeholder stays in _connectingPlaceholders, so it still ends with its dial
            // through WatchConnectingPlaceholder.
            RemoveConnectingPlaceholderTab(p);
        }

        /// <summary>
        /// Holds the current dial's placeholder off screen while a question is asked; disposing the result releases it.
        /// </summary>
        /// <returns>The hold to dispose once the question is answered.</returns>
        private IDisposable HoldConnectingPlaceholder()
        {
            var p = DialPlaceholder.Value;
            // With no live placeholder of this dial, the hold releases nothing.
            if (p == null || p.Taken || p.Closed) return new PlaceholderHold(null);
            HoldPlaceholder(p);
            return new PlaceholderHold(() => ReleasePlaceholder(p));
        }

        // Whether the placeholder is showing or still waiting for its delay.
        private static bool PlaceholderPending(ConnectingPlaceholder p) =>
            p.TabItem != null || (p.Delay?.IsEnabled ?? false);

        private void HoldPlaceholder(ConnectingPlaceholder p)
        {
            // The placeholder is taken off screen only when the hold store says so; it records
            // whether the placeholder was pending.
            if (_placeholderHolds.Hold(p, PlaceholderPending(p))) TakePlaceholderOffScreen(p);
        }

        private void TakePlaceholderOffScreen(ConnectingPlaceholder p)
        {
            p.Delay?.Stop();
            RemoveConnectingPlaceholderTab(p);
        }

        private void ReleasePlaceholder(ConnectingPlaceholder p)
        {
            var pending = _placeholderHolds.Release(p);
            // A pending value comes back only when the release should bring the placeholder back.
            if (pending.HasValue) BringPlaceholderBack(p, pending.Value);
        }

        // A placeholder taken off screen starts its delay again once the question is gone
        // and its dial is still going.
        private void BringPlaceholderBack(ConnectingPlaceholder p, bool pending)
        {
            if (TerminalManager.Controls.ConnectingCardRules.AfterQuestion(pending, p.Taken, p.Closed,
                    _connectingPlaceholders.Contains(p), p.Automatic))
                p.Delay?.Start();
        }

        /// <summary>
        /// Subscribes once to the thread's modal entry and exit: placeholders go off screen while a modal dialog other than a certificate question is up, and come back after.
        /// </summary>
        private void WatchDialQuestions()
        {
            if (_dialQuestionsWatched) return;
            _dialQuestionsWatched = true;
            EventHandler enter = (_, _) =>
            {
                // A certificate question leaves the placeholders where they are.
                if (CertificateQuestionUp()) return;
                // The list is copied before the loop; only placeholders neither taken nor closed
                // are held.
                foreach (var p in _placeholderHolds.ModalEntered(_connectingPlaceholders
                    .Where(x => !x.Taken && !x.Closed).ToList(), PlaceholderPending))
                    TakePlaceholderOffScreen(p);
            };
            EventHandler leave = (_, _) =>
            {
                foreach (var (p, pending) in _placeholderHolds.ModalLeft()) BringPlaceholderBack(p, pending);
            };
            System.Windows.Interop.ComponentDispatcher.EnterThreadModal += enter;
            System.Windows.Interop.ComponentDispatcher.LeaveThreadModal += leave;
            // ComponentDispatcher's modal events are per thread and outlive the window, so the
            // handlers are removed when it closes.
            Closed += (_, _) =>
            {
                System.Windows.Interop.ComponentDispatcher.EnterThreadModal -= enter;
                System.Windows.Interop.ComponentDispatcher.LeaveThreadModal -= leave;
            };
        }

        // Whether a certificate question is open over this window or over any session window.
        private bool CertificateQuestionUp()
        {
            if (OwnedWindows.OfType<HostKeyPromptDialog>().Any(d => d.IsCertificateQuestion)) return true;
            return _sessionWindows.Any(w => w.OwnedWindows.OfType<HostKeyPromptDialog>().Any(d => d.IsCertificateQuestion));
        }

        /// <summary>
        /// Closes the failed connection tab, then says the message about it.
        /// </summary>
        /// <param name="state">The state of the connection tab that is closed.</param>
        /// <param name="message">The message to say after the tab closes.</param>
        /// <param name="link">The link endpoint whose reason is appended to the message, if any.</param>
        /// <param name="image">The image to show on the message box.</param>
        /// <param name="close">The close method to use for the tab.</param>
        private void CloseFailedTabThenSay(ConnectionTabState state, string message, TerminalManager.Services.BraromexLink.LinkEndpoint link = null,
            MessageBoxImage image = MessageBoxImage.Error, Action<ConnectionTabState> close = null)
        {
            // The tab's window is read before the tab closes and is used later to choose the
            // dialog's owner.
            var tabWindow = state.Window;
            var say = SayWithLinkLater(message, link,
                PromptOwner.FailureCaption(
                    TerminalManager.Localization.LocalizationService.T("Connection Error"), state.Client.Name), MessageBoxButton.OK, image,
                () => PromptOwner.Uncovered(PromptOwner.ForFailure(tabWindow, AppDialog.ActiveOwner(), this)));
            (close ?? CloseFailedTab)(state);
            say();
        }

        /// <summary>
        /// Returns whether a listed client's connection placeholder is shown, across all placeholders.
        /// </summary>
        /// <param name="c">The client to check whether its connection is still in flight.</param>
        /// <returns>Whether a placeholder tab of the same connection is on screen.</returns>
        private bool ConnectingPlaceholderShownFor(TerminalManager.Models.Client c) => _connectingPlaceholders
            .Any(p => p.TabItem != null && SameConnection(p.Client, c));

        /// <summary>
        /// Ends the given placeholder: stops its delay, forgets it, removes its tab and tells its window once that the dial ended.
        /// </summary>
        /// <param name="p">The connecting placeholder to end.</param>
        private void EndConnectingPlaceholder(ConnectingPlaceholder p)
        {
            p.Delay?.Stop();
            _connectingPlaceholders.Remove(p);
            RemoveConnectingPlaceholderTab(p);
            // WindowTold makes DialOfWindowEnded run at most once per placeholder, pairing it with
            // the one DialOfWindowStarted.
            if (p.Window != null && !p.WindowTold) { p.WindowTold = true; DialOfWindowEnded(p.Window); }
        }

        /// <summary>
        /// Marks the current dial's placeholder of the given client as taken by its opened tab and removes it.
        /// </summary>
        /// <param name="c">The client whose connection placeholder should be taken.</param>
        private void TakeConnectingPlaceholder(TerminalManager.Models.Client c)
        {
            var p = DialPlaceholder.Value;
            // Only the current dial's own placeholder for the same connection is taken; one
            // already taken or closed stays as it is.
            if (p == null || p.Taken || p.Closed || !SameConnection(p.Client, c)) return;
            p.Taken = true;
            p.Delay?.Stop();
            _connectingPlaceholders.Remove(p);
            // The window is not told here. The dial watcher's EndConnectingPlaceholder still tells
            // it once when the dial ends, because WindowTold is still false.
            RemoveConnectingPlaceholderTab(p);
        }

        /// <summary>
        /// Returns whether the window has closed or the current dial's placeholder for the client was closed.
        /// </summary>
        /// <param name="c">The client whose dial placeholder is checked.</param>
        /// <returns>Whether the connect should not go on.</returns>
        private bool ConnectingPlaceholderClosed(TerminalManager.Models.Client c)
        {
            // After the window has closed, every connect is told not to go on.
            if (_windowClosed) return true;
            var p = DialPlaceholder.Value;
            // Closed by the user but not taken by an opened tab means the user abandoned this
            // dial.
            return p != null && p.Closed && !p.Taken && SameConnection(p.Client, c);
        }
    }
}
