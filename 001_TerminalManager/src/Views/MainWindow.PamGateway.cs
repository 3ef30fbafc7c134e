using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Views
{
    public partial class MainWindow
    {
        private bool PamCatalogCheckAtLoss(ConnectionTabState state) =>
            PamLossRules.CatalogCheckApplies(
                state.PamAccountId,
                _vm.Db?.PamSession is { IsEnded: false },
                _pamEndShown);

        private async Task PamLostAfterAccessEndedAsync(ConnectionTabState state, string reason, bool knownEnded = true)
        {
            // The flag is set and cleared on the UI thread, so a second loss reported for the same
            // tab while this check awaits is dropped. The finally block always clears it.
            if (state.PamAccessCheck) return;
            state.PamAccessCheck = true;
            try
            {
                var label = LabelOf(state.Client);
                AppLog.Write("pam", knownEnded
                    ? "lost, and its access has ended: the catalogue is read again before any reconnect"
                    : "lost: the catalogue is read again before the countdown");
                // The catalogue is read again before the tab acts, so a
                // reconnect uses the account the administrator has just decided.
                var read = TerminalManager.Services.PamLossRules.CatalogAnsweredAsync(
                    ReadPamCatalogNowAsync(), knownEnded, PamLossRules.CatalogWait);
                if (!await read)
                    AppLog.Write("pam", "the catalogue did not answer in time: the ordinary reconnect (every attempt reads the last catalogue)");

                // The tab may have been closed, or a reconnect may have started, while the
                // catalogue was read. Acting then would start a second countdown or show a stale
                // dialog.
                if (!_tabs.Contains(state) || (state.AutoReconnect?.Machine is { Phase: AutoReconnectPhase.Counting or AutoReconnectPhase.Attempting or AutoReconnectPhase.Prompting })) return;
                // If the session ended during the wait, the session-end notice takes over, so no
                // loss dialog is shown on top of it.
                if (_vm.Db is not { PamSession: { IsEnded: false } } || _pamEndShown) return;
                var id = state.PamAccountId;
                // A tab with no account id is treated as access ended, because there is no account
                // to look up in the catalogue.
                var outcome = id is { } accountId ? PamLossRules.Decide(_vm.Db.PamRowFor(state.Client), accountId, DateTimeOffset.UtcNow) : PamLossOutcome.AccessEnded;
                if (outcome == PamLossOutcome.Reconnect)
                {
                    AppLog.Write("pam", "the access is still there: the ordinary reconnect");
                    StartLossCountdown(state, reason);
                    return;
                }
                if (outcome == PamLossOutcome.WayClosed)
                {
                    AppLog.Write("pam", "the way was closed: no reconnect");
                    AppDialog.Show(PamErrorText.ChannelOffSentence(), LocalizationService.T("PAM Gateway"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                AppLog.Write("pam", "the access has ended: no reconnect");
                var what = PamRequestText.AccessEnded(label, state.PamAccountName ?? "");
                // The server id is the client's Uid in "N" format (32 hex digits, no dashes). A
                // Uid in any other form skips the request offer and falls back to the plain
                // notice.
                if (Guid.TryParseExact(state.Client.Uid, "N", out var serverId)
                    && _vm.Db!.PamOnRequestEntryFor(serverId) is not null)
                {
                    // The access was asked for, and it ended: the way back is
                    // asking for it again.
                    if (AppDialog.ShowChoice(what, LocalizationService.T("PAM Gateway"),
                            MessageBoxImage.Information,
                            LocalizationService.T("Request access..."), LocalizationService.T("Close")) == MessageBoxResult.Yes)
                        OpenPamRequestFor(serverId);
                    // After the choice dialog closes, the plain notice is not shown as well.
                    return;
                }
                AppDialog.Show(what, LocalizationService.T("PAM Gateway"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Only the exception type is logged. Failures are swallowed so that a loss handler
                // never takes the window down.
                AppLog.Write("pam", $"access ended: {ex.GetType().Name}");
            }
            finally
            {
                state.PamAccessCheck = false;
            }
        }

        /// <summary>Toolbar caption: protocol, account and host:port (an IPv6
        /// host in brackets), or the server's name when no host or port is known.</summary>
        internal static string PamToolbarLabel(string account, string server,
            string? host = null, int port = 0, string protocol = "ssh")
        {
            // A host holding ':' is taken to be IPv6 and bracketed. Example: host "fe80::1", port
            // 22 gives "[fe80::1]:22". A missing host or a port of 0 or below shows the server
            // name instead.
            var hp = string.IsNullOrEmpty(host) || port <= 0 ? server
                : (host.Contains(':') ? $"[{host}]" : host) + ":" + port;
            return $"  {protocol}  {account}@{hp}";
        }

        /// <summary>In a gateway window the surfaces for adding, editing and
        /// importing servers are hidden: the gateway decides what the list holds.</summary>
        private void ApplyPamChrome()
        {
            if (_vm.Db?.IsPamGateway != true) return;
            QuickConnectBar.Visibility = Visibility.Collapsed;
            FilterSegment.Visibility = Visibility.Collapsed;
            HomeAllRecentText.Visibility = Visibility.Collapsed;
            UsersNavBtn.Visibility = Visibility.Collapsed;
            HomeImportExportBtn.Visibility = Visibility.Collapsed;
            AddClientBar.Visibility = Visibility.Collapsed;
            CredTabBtn.Visibility = Visibility.Collapsed;
            DetailEditBtn.Visibility = Visibility.Collapsed;
            DetailDeleteBtn.Visibility = Visibility.Collapsed;
            PortRow.Visibility = Visibility.Collapsed;
            HomeLastSessionCard.Visibility = Visibility.Collapsed;
            PamMyRequestsMenuItem.Visibility = Visibility.Visible;
        }

        /// <summary>Tree right-click, empty area: the refresh verb has
        /// nothing to refresh outside a PAM session.</summary>
        private void EmptyAreaMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu cm) return;
            var pam = _vm.Db?.IsPamGateway == true;
            foreach (var mi in cm.Items.OfType<MenuItem>())
                mi.Visibility = mi.Uid == "CtxPamRefreshEmpty" == pam
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        #region Pam Gateway catalogue refresh

        /// <summary>Keeps the catalogue the load started with fresh for as
        /// long as the session runs: the sidebar is built from this copy.
        /// On focus it re-reads only an old catalogue.</summary>
        private void HookPamCatalogRefresh()
        {
            var session = _vm.Db?.PamSession;
            // The reference check makes the hooks attach once per session object. Calling this
            // again for the same session adds no duplicate Activated or WayClosed handlers.
            if (session == null || ReferenceEquals(_pamHooked, session)) return;
            _pamHooked = session;
            Activated += (_, _) =>
            {
                RefreshPamCatalogAsync(onlyIfStale: true);
            };
            // A way closed while the session runs: the catalogue is read
            // again at once.
            session.WayClosed += () =>
                _ = Dispatcher.InvokeAsync(() => { if (!_windowClosed) ReadPamCatalogNowAsync(); });
            // The on-request list is read once the session is hooked, and a
            // link that was waiting is opened.
            RefreshPamOnRequestAsync(withCatalog: false);
            OpenPendingPamLinkAsync();
        }

        /// <param name="onlyIfStale">The window-focus path: a catalogue
        /// that is fresh enough says so without a round trip. A scheduled
        /// re-read asks always - the timer has already decided.</param>
        private async Task RefreshPamCatalogAsync(bool onlyIfStale)
        {
            if (_vm.Db is not { } db || db.PamSession is not { IsEnded: false } session) return;
            // Only one catalogue read runs at a time. A caller that needs a fresh answer goes
            // through ReadPamCatalogNowAsync, which waits for the running read first.
            if (_pamRefreshing) return;
            if (onlyIfStale && DateTimeOffset.UtcNow - session.TreeLoadedAt < PamGatewaySession.CatalogMaxAge)
                return;
            _pamRefreshing = true;
            // A new completion source is made for each read, so a caller waiting in
            // ReadPamCatalogNowAsync waits for this read only. RunContinuationsAsynchronously
            // keeps its continuation from running inside the finally block.
            _pamRefreshDone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                var before = PamTreeStamp(db, session);
                // The catalogue is fetched on a worker thread so the UI stays responsive. The
                // stamp is compared back on the UI thread after the await.
                await Task.Run(() => db.InvalidateCloudCatalog());
                // The list is rebuilt only when what the tree shows has changed.
                if (!session.IsEnded && PamTreeStamp(db, session) != before)
                    _vm.LoadClients();
                ArmPamGrantWarning();
            }
            catch (Exception ex)
            {
                AppLog.Write("pam", $"catalogue refresh: {ex.GetType().Name}");
                ArmPamGrantWarning();
            }
            finally
            {
                _pamRefreshing = false;
                _pamRefreshDone?.TrySetResult();
            }
        }

        /// <summary>Waits out a read in flight, then reads the catalogue
        /// again, so the answer is never one started before the caller asked.</summary>
        private async Task ReadPamCatalogNowAsync()
        {
            // A read already in flight may have started before the caller asked. Waiting for it
            // and then reading again means the answer reflects the state at the time of the call.
            while (_pamRefreshing && _pamRefreshDone is { } prior)
                await prior.Task;
            await RefreshPamCatalogAsync(onlyIfStale: false);
        }

        /// <summary>What the sidebar shows, as text: the list is rebuilt
        /// only when this changes. One record per row, its fields separated,
        /// so different trees never give the same text.</summary>
        private static string TreeSignature(TerminalManager.Services.PamGateway.PamTree tree) =>
            string.Join('\n', tree.FolderPaths) + "\x01" +
            string.Join('\n', tree.Rows.Select(r => r.Id + "|" + r.ServerId + "|" + r.Name + "|" +
                r.FolderPath + "|" + string.Join(",", r.Accounts.Select(a =>
                    $"{a.Id}={a.Name}@{a.Source}@{a.Until?.ToUnixTimeSeconds()}@{a.ChannelOff}"))));

        private void CtxPamRefresh_Click(object sender, RoutedEventArgs e) => RefreshPamCatalogAsync(onlyIfStale: false);

        #endregion

        #region Pam Gateway chrome

        /// <summary>The administrator has signed the window out: one notice,
        /// then the same return to the login window a manual sign-out makes.</summary>
        private void HookPamSessionEnd()
        {
            var session = _vm.Db?.PamSession;
            // A handler that is already set means the session is hooked. It is kept so
            // UnhookPamSessionEnd can remove the same delegate.
            if (session is null || _pamEndedHandler is not null) return;
            _pamEndedHandler = e => Dispatcher.InvokeAsync(() =>
            {
                // _pamEndShown makes the notice and the sign-out happen once, even if Ended is
                // raised again. It also stops PamLostAfterAccessEndedAsync from acting afterwards.
                if (_pamEndShown || _windowClosed) return;
                _pamEndShown = true;
                AppDialog.Show(e.Message, LocalizationService.T("PAM Gateway"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // The window may have sub-windows open (a password prompt
                // mid-connect): leaving waits until they are closed.
                LeaveWhenNoModalWindow(() => SignOutToLogin());
            });
            session.Ended += _pamEndedHandler;
        }

        private void UnhookPamSessionEnd()
        {
            if (_pamEndedHandler is not null && _vm.Db?.PamSession is { } session)
                session.Ended -= _pamEndedHandler;
            _pamEndedHandler = null;
        }

        /// <summary>Sign-out asks first, because it ends every session the
        /// window has opened. False leaves the window as it was.</summary>
        private bool ConfirmPamSignOut()
        {
            if (_vm.Db?.IsPamGateway != true) return true;
            // Only tabs opened through a gateway account count. With none open, sign-out goes
            // ahead without asking.
            var open = _tabs.Count(t => t.PamAccountId is not null);
            if (open == 0) return true;
            return AppDialog.Show(LocalizationService.N(
                    "Sign out of the gateway? It ends the {0} session opened with this sign-in.|" +
                    "Sign out of the gateway? It ends the {0} sessions opened with this sign-in.", open),
                LocalizationService.T("Sign out"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        #endregion

        /// <summary>A PAM link that arrives while the window runs is opened
        /// as it arrives.</summary>
        private void WirePamLinks()
        {
            Action arrived = () => Dispatcher.InvokeAsync(() => OpenPendingPamLinkAsync());
            PamLinkInbox.Arrived += arrived;
            // The handler is removed on Closed, because the static inbox would otherwise keep a
            // closed window alive and keep calling into it.
            Closed += (_, _) => PamLinkInbox.Arrived -= arrived;
        }

        /// <summary>Brings the main window forward enough to show a dialog
        /// over it.</summary>
        private void BringToFront()
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        #region Pam Gateway on-request pages

        /// <summary>True once the gateway is gone - what a dialog waiting on
        /// the network checks after it returns, instead of reading a dead
        /// session and calling it an error of its own.</summary>
        private bool PamSignInOver =>
            _windowClosed || _vm.Db?.PamSession is not { IsEnded: false };

        /// <summary>The gateway write-backs, or null when the window is not in
        /// a running PAM session.</summary>
        private IPamRequestApi? PamRequestApi()
        {
            var session = _vm.Db?.PamSession;
            return session is { IsEnded: false }
                ? new PamSessionRequestApi(session) : null;
        }

        /// <summary>The right-click verb for a server that carries a request:
        /// opens the request page for it.</summary>
        private void OpenPamRequestDialog(Client c)
        {
            if (c.PamRequestServerId is { } serverId)
                OpenPamRequestFor(serverId);
        }

        /// <summary>
        /// Only a client with no PamRequestServerId is looked up here. Clients that carry one go
        /// through OpenPamRequestDialog instead.
        /// </summary>
        private PamOnRequestEntry? PamRequestEntryFor(Client? c)
            => c is { PamRequestServerId: null }
               && _vm.Db is { IsPamGateway: true } db
               && Guid.TryParseExact(c.Uid, "N", out var sid)
                    ? db.PamOnRequestEntryFor(sid) : null;

        private void CtxPamRequest_Click(object sender, RoutedEventArgs e)
        {
            if (TagClient(sender) is { } c && PamRequestEntryFor(c) is { } entry)
                OpenPamRequestFor(entry.Server.Id);
        }

        private void OpenPamRequestFor(Guid serverId)
        {
            if (_vm.Db is not { IsPamGateway: true } db || PamRequestApi() is not { } api) return;
            if (db.PamOnRequestEntryFor(serverId) is not { } entry)
            {
                AppDialog.Show(
                    LocalizationService.T("No rule offers you access to this server account by request."),
                    LocalizationService.T("PAM Gateway"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                // The list may be out of date: it is read again.
                RefreshPamOnRequestAsync(withCatalog: true);
                return;
            }
            // A request already open is watched on the page; otherwise the
            // page asks for a new one.
            var canAnother = entry.CanRequestAnother;
            var window = new PamRequestAccessWindow(api,
                entry.WatchRequestId is null
                    ? entry.ServerForNewRequest : entry.Server,
                null, null, entry.WatchRequestId,
                canAnother ? entry.ServerForNewRequest : null)
                { Owner = AppQuestionOwner() };
            window.ConnectNow += (server, account) => _ = ConnectPamAfterGrantAsync(server, account);
            window.ShowDialog();
            // The dialog is modal, and the session can end while it is open. Nothing more is
            // opened after sign-out.
            if (PamSignInOver) return;
            var filed = window.Filed;
            // Another account asked for from the page: the next window opens
            // at once.
            while (window.AnotherAccountRequested && window.AnotherAccountServer is { } another)
            {
                window = new PamRequestAccessWindow(api, another, null, null, null, null)
                    { Owner = AppQuestionOwner() };
                window.ConnectNow += (server, account) => _ = ConnectPamAfterGrantAsync(server, account);
                window.ShowDialog();
                if (PamSignInOver) return;
                filed |= window.Filed;
            }
            if (filed) RefreshPamOnRequestAsync(withCatalog: true);
        }

        /// <summary>Connect now, after the grant: the catalogue is re-read
        /// before the connection, because the clients list is a snapshot,
        /// and the new access has to be there before the connection
        /// can be made with it.</summary>
        private async Task ConnectPamAfterGrantAsync(Guid serverId, Guid accountId)
        {
            if (PamSignInOver) return;
            try
            {
                await RefreshPamOnRequestAsync(withCatalog: true);
                var client = _vm.Clients.FirstOrDefault(k =>
                    k.PamMark == PamRequestMark.None && k.PamFavouriteRowId is null && k.Uid == serverId.ToString("N"));
                if (_windowClosed) return; // the window closed in the meantime
                if (client is null)
                {
                    AppDialog.Show(
                        LocalizationService.T("The server is not in your list yet. Refresh the list in a moment and connect again."),
                        LocalizationService.T("PAM Gateway"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // The granted account is stored first, so that ConnectPamAsync and any later
                // reconnect use it rather than another account on the server.
                _pamAccountForReconnect[client.Id] = accountId;
                _vm.SelectedClient = client;
                await ConnectPamAsync(client);
            }
            catch (Exception ex)
            {
                AppLog.Write("pam", $"connect now: {ex.GetType().Name}");
            }
        }

        private void PamMyRequests_Click(object sender, RoutedEventArgs e) => OpenPamMyRequests();

        private void OpenPamMyRequests()
        {
            if (PamRequestApi() is not { } api) return;
            var window = new PamMyRequestsWindow(api) { Owner = this };
            window.Touched += () => RefreshPamOnRequestAsync(withCatalog: true);
            window.ShowDialog();
            // Decisions made while the page was open are read back, with
            // the catalogue.
            RefreshPamOnRequestAsync(withCatalog: true);
        }

        /// <summary>The wide read, after a user has acted: with withCatalog
        /// the catalogue is read again too, otherwise only the on-request
        /// list. The clients list is rebuilt when what the tree shows has
        /// changed.</summary>
        private async Task RefreshPamOnRequestAsync(bool withCatalog)
        {
            if (_vm.Db is not { } db || db.PamSession is not { IsEnded: false } session) return;
            try
            {
                var before = PamTreeStamp(db, session);
                await Task.Run(() =>
                {
                    if (withCatalog) db.InvalidateCloudCatalog();
                    else db.RefreshPamOnRequest();
                });
                // The stamp covers the catalogue, the on-request list and favourites. The list is
                // rebuilt only when one of them changed and the session is still running.
                if (!session.IsEnded && PamTreeStamp(db, session) != before) _vm.LoadClients();
            }
            catch (Exception ex)
            {
                AppLog.Write("pam", $"on request refresh: {ex.GetType().Name}");
            }
            // This runs after the catch, so the grant warning is re-armed even when the read
            // failed.
            ArmPamGrantWarning();
        }

        /// <summary>What the tree can show: the catalogue, the on-request
        /// list and the favourites.</summary>
        private static string PamTreeStamp(DatabaseService db, PamGatewaySession session)
            => TreeSignature(session.Tree) + "\x02" + db.PamOnRequestSignature() + "\x02" + db.PamFavouritesSignature();

        #region Pam Gateway grant warning

        /// <summary>Arms a wake-up at the next moment the banner's picture
        /// changes - a grant about to end, or a warning of what started to
        /// run out - and fetches one round trip before the first of them.</summary>
        private void ArmPamGrantWarning()
        {
            _pamGrantTimer?.Stop();
            var tree = _vm.Db?.PamSession?.Tree;
            // With no tree or an ended session, the banner and both tracking sets are cleared and
            // no timer is armed.
            if (tree is null || _vm.Db?.PamSession is { IsEnded: true })
            {
                PamGrantBanner.Visibility = Visibility.Collapsed;
                _pamGrantShown.Clear();
                _pamStartsAhead.Clear();
                return;
            }
            var now = DateTimeOffset.UtcNow;
            var ends = PamGrantWarning.Ends(tree, now);
            // an end the catalogue no longer carries has happened - the next
            // one, or none, takes its place:
            _pamGrantShown.IntersectWith(ends);
            var (due, fetchAt) = PamGrantWarning.Next(ends, _pamGrantShown, now);
            // Marking the due ends as shown means the next arming does not announce them again.
            // The banner keeps its place until the last open end passes.
            _pamGrantShown.UnionWith(due);
            // what stays open carries on to its own end
            var stillOpen = _pamGrantShown
                .Where(e => e.Until > now).OrderBy(e => e.Until).ToList();
            if (due.Count > 0)
            {
                PamGrantBannerText.Text = string.Join("\n",
                    due.Select(d => PamRequestText.GrantEnding(d, null)));
                PamGrantBanner.Visibility = Visibility.Visible;
            }
            else if (stillOpen.Count == 0) PamGrantBanner.Visibility = Visibility.Collapsed;
            // a lapsed grant still in the tree is read again a few times
            var lapsed = PamGrantWarning.Lapsed(tree, now);
            // The count of lapsed re-reads only resets once the tree holds no lapsed grant. A
            // grant that stays lapsed therefore gets at most three extra reads.
            if (!lapsed) _pamLapsedReads = 0;
            // requests about to start are watched too
            _pamStartsAhead.UnionWith(
                PamGrantWarning.StartsAhead(_vm.Db?.PamMyRequests ?? [], now));
            var wakes = new DateTimeOffset?[]
            {
                fetchAt,
                stillOpen is { Count: > 0 } ? stillOpen[0].Until : null,
                // a tree that still holds a lapsed grant is read again every
                // few seconds, up to three reads
                lapsed && _pamLapsedReads < 3 ? now.AddSeconds(10) : null,
                // a start still ahead is read again just after its moment
                _pamStartsAhead.Count > 0
                    ? _pamStartsAhead.Min() + PamGrantWarning.StartReadDelay : null };
            var next = wakes.Where(t => t != null).Select(t => t!.Value).OrderBy(t => t).FirstOrDefault();
            // The nullable wakes are unwrapped before ordering, so default here means the list was
            // empty. With nothing to wake for, the timer stays stopped.
            if (next == default) return; // nothing pending: no busy work, no task to wait on
            _pamGrantTimer ??= new DispatcherTimer();
            // Waits one second past the wake-up moment so the check runs after the moment has
            // passed, and is held between one second and one day. Example: a wake 90 s ahead gives
            // 91 s; a wake already past gives 1 s; one three days ahead gives one day, and that
            // tick arms again.
            _pamGrantTimer.Interval = TimeSpan.FromTicks(Math.Clamp((next - now).Ticks + TimeSpan.TicksPerSecond, TimeSpan.TicksPerSecond, TimeSpan.TicksPerDay));
            // Removing before adding keeps exactly one handler on the reused timer, however often
            // this method arms it.
            _pamGrantTimer.Tick -= PamGrantTimer_Tick;
            _pamGrantTimer.Tick += PamGrantTimer_Tick;
            _pamGrantTimer.Start();
        }

        private void PamGrantTimer_Tick(object? s, EventArgs e)
        {
            // Each tick stops the timer. One of the three branches re-arms it: the two reads do so
            // through RefreshPamCatalogAsync, the last one directly.
            _pamGrantTimer?.Stop();
            // a start that was ahead has begun: the catalogue is read again
            var begun = PamGrantWarning.StartsBegun(_pamStartsAhead, DateTimeOffset.UtcNow);
            // Begun starts are removed before reading so they trigger one read only. The checks
            // are made in order: a begun start comes before the lapsed re-reads.
            if (begun.Count > 0 && _vm.Db?.PamSession is { IsEnded: false })
            {
                _pamStartsAhead.ExceptWith(begun);
                ReadPamCatalogNowAsync();
            }
            // a lapsed grant that stays in the tree: read again, counting
            // the reads
            else if (_vm.Db?.PamSession is { IsEnded: false } openSession
                     && PamGrantWarning.Lapsed(openSession.Tree, DateTimeOffset.UtcNow))
            {
                _pamLapsedReads++;
                RefreshPamCatalogAsync(onlyIfStale: false);
            }
            else ArmPamGrantWarning();
        }

        private void PamGrantBannerClose_Click(object sender, RoutedEventArgs e)
            => PamGrantBanner.Visibility = Visibility.Collapsed;

        #endregion

        #endregion
    }
}
