using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.WinRm;
using TerminalManager.ViewModels;

namespace TerminalManager.Views
{
    public partial class MainWindow : Window
    {
        protected override void OnClosed(EventArgs e)
        {
            SecretMoveReporter.MainWindowGone(this);
            StopWaitingToLeave();
            // Close any session windows so no stray dialog outlives the main window.
            CloseSessionWindows();
            EndDialsForGood();
            // Detach the local server card's handlers before disposal.
            LocalServersUi.RunningChanged -= OnLocalServersRunningChanged;
            LocalizationService.Instance.LanguageChanged -= OnLocalServersLanguageChanged;
            StopAutoReconnect();
            UnhookPamSessionEnd();
            ThemeManager.ThemeChanged -= OnThemeChanged;
            if (_lastUsedLanguageHandler != null)
            {
                LocalizationService.Instance.LanguageChanged -= _lastUsedLanguageHandler;
                _lastUsedLanguageHandler = null;
            }
            _vm.LastUsedShown -= RefreshHomeIfShown;
            CloseFsTrigger();
            // Stop the periodic update check so the timer can't fire after the window closed.
            if (_updateCheckTimer != null)
            {
                _updateCheckTimer.Stop();
                _updateCheckTimer.Tick -= UpdateCheckTimer_Tick;
                _updateCheckTimer = null;
            }
            _pendingUpdate = null;
            if (_fsBarWin != null) { try { _fsBarWin.Close(); } catch { } _fsBarWin = null; }
            // Clean up any still-open sessions (disposes their SSH/Serial handles).
            foreach (var state in _tabs.ToList())
            {
                // Each tab is torn down inside its own catch, so one failing disposal never stops
                // the remaining tabs from being cleaned up.
                try
                {
                    try
                    {
                        state.Second?.Ssh?.Dispose();
                    }
                    catch { }

                    if (state.Second is { } sec)
                    {
                        var sWinRm = sec.WinRm;
                        // A WinRM session takes the link with it into background disposal; only a
                        // link with no WinRM owner is disposed here directly.
                        DisposeWinRmInBackground(sWinRm, (sWinRm is not null) ? sec.Link : null);
                        if (sWinRm is null) sec.Link?.Dispose();
                        sec.Link = null;
                    }

                    var ssh = state.SshSession;
                    var aiPanel = state.AiPanel;
                    if (aiPanel is not null && ssh is not null)
                    {
                        // Deterministic order: AgentAbortAndWait → SshDetach
                        // → SshSessionDispose. Agent cannot read a detached/closed SSH.
                        DisposeAiPanelThenSshAsync(aiPanel, ssh);
                    }
                    else
                    {
                        aiPanel?.Dispose();
                        ssh?.Dispose();
                    }
                    // The panel and agents are dropped here whether they were disposed now or
                    // handed to the ordered background teardown.
                    state.AiPanel = null;
                    state.AiAgent = null;
                    state.RdpAiAgent = null;
                    state.SftpPanel?.Dispose();
                    state.TelnetSession?.Dispose();
                    state.SerialSession?.Dispose();
                    var win = state.WinRmSession;
                    // The WinRM session is passed with its Link so that session owns and disposes
                    // it; the Link is only disposed further down when no WinRM session exists.
                    DisposeWinRmInBackground(win, (win is not null) ? state.Link : null);
                    state.WinRmSession = null;
                    state.WebTab?.Dispose();
                    state.SftpFileTab?.Dispose();
                    // Disposing a VNC/ARD state also disposes its core and its owned Link.
                    state.VncTab?.Dispose();
                    state.ArdTab?.Dispose();
                    state.RdpSession?.Dispose();
                    state.SessionLog?.Dispose();
                    if (win is null) state.Link?.Dispose();   // WinRmTerminalService owns & disposes its own Link
                    state.Link = null;
                    // The separate media link is disposed here as well.
                    state.MediaLink?.Dispose();
                    state.MediaLink = null;
                    // Dispose the second pane's terminal too.
                    try { state.Second?.Terminal?.Dispose(); } catch { }
                    state.Terminal?.Dispose();
                }
                catch { }
            }
            // Cleared only after every tab has been disposed; the loop iterates a snapshot copy,
            // so disposal callbacks that touch _tabs cannot break enumeration.
            _tabs.Clear();

            // Base OnClosed runs last so every handler and timer is detached before the window
            // reports itself closed.
            base.OnClosed(e);
        }

        private ConnectionTabState ActiveTabState =>
            ConnectionTabsCtrl.SelectedItem is TabItem ti
                ? _tabs.FirstOrDefault(s => ReferenceEquals(s.TabItem, ti))
                : null;

        /// <summary>
        /// Decides which right-hand panel is visible based on what's selected.
        /// followTreeSelection=true (user picked a row in the left tree) may jump to an
        /// existing tab for that client; otherwise the current selection is left alone.
        /// </summary>
        private void UpdatePanels(bool followTreeSelection = false)
        {
            bool hasSessions = StripTabs.Any();
            var cred = _vm.SelectedCredential;
            var client = cred is not null ? null : _vm.SelectedClient;

            // Home is created when it is pinned or when there are no session tabs; EnsureHomeTab
            // still refuses once the user closed it this session.
            if (_showWelcome && (_homePinned || !hasSessions))
                EnsureHomeTab();

            // A client with an open/connecting session tab belongs to that tab; without
            // one, selecting it just shows its editor.
            ConnectionTabState openState = (client is not null && client.Id > 0) ? OpenSessionOf(client) : null;
            // A detached session is shown on a later Input-priority pass; the tab may be gone by
            // then, so it is checked again before showing.
            if (followTreeSelection && openState is not null && openState.IsDetached)
            {
                var shown = openState;
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (_tabs.Contains(shown)) ShowTab(shown);
                }));
            }
            else if (followTreeSelection && openState is not null && !ReferenceEquals(ConnectionTabsCtrl.SelectedItem, openState.TabItem))
            {
                var current = _tabs.FirstOrDefault(t => ReferenceEquals(t.TabItem, ConnectionTabsCtrl.SelectedItem));
                // Second guard: if the current active tab is for the SAME
                // client (a duplicate tab from the same server), don't hijack — the user
                // explicitly opened a second tab and should stay on it.
                if (current is null || current.Client.Id != client!.Id)
                    ConnectionTabsCtrl.SelectedItem = openState.TabItem;
            }

            // A selected client with no open tab shows its editor, unless a connecting placeholder
            // already covers it.
            bool connecting = client is not null && openState is null && !ConnectingPlaceholderShownFor(client);
            bool editingCred = cred is not null;
            // Count includes the Home tab, so an open Home tab alone is enough to show the tab
            // strip instead of the empty state.
            bool hasTab = !connecting && !editingCred && ConnectionTabsCtrl.Items.Count > 0;
            DetailPanel.Visibility = connecting ? Visibility.Visible : Visibility.Collapsed;
            CredentialDetailPanel.Visibility = editingCred ? Visibility.Visible : Visibility.Collapsed;
            ApplyRowWriteButtons(client, cred);
            ConnectionTabsCtrl.Visibility = hasTab ? Visibility.Visible : Visibility.Collapsed;
            EmptyState.Visibility = (!connecting && !editingCred && !hasTab)
                ? Visibility.Visible
                : Visibility.Collapsed;

            var detail = hasSessions ? Visibility.Visible : Visibility.Collapsed;
            BackToSessionsBtn.Visibility = detail;
            BackToSessionsBtnCred.Visibility = detail;
            RefreshHomeIfShown();
            UpdateStatusBar();
            UpdateViewedTab();   // Follow the selected tab for the shared viewer
        }

        /// <summary>
        /// UpdatePanels runs on every tab switch. Rebuilding the Home tab's lists on each
        /// switch causes focus flicker and scroll resets, so only refresh while it's
        /// actually on screen, and otherwise just mark it stale.
        /// </summary>
        private void RefreshHomeIfShown()
        {
            // Nothing is done while the tab strip is hidden; the stale flag is only set while the
            // strip is visible but Home is not selected.
            if (_homeTab is null || ConnectionTabsCtrl.Visibility != Visibility.Visible) return;
            if (ReferenceEquals(ConnectionTabsCtrl.SelectedItem, _homeTab))
                RefreshWelcome();
            else
                _welcomeStale = true;
        }

        /// <summary>
        /// Schedule, at most once per pass, a Home refresh AFTER the tab
        /// set changed. IsSelected flips while items are still being added, so a same-tick
        /// refresh only ever saw tab #1.
        /// </summary>
        private void QueueHomeRefreshAfterReload()
        {
            // The flag collapses several reloads in the same pass into one deferred refresh; it is
            // cleared before the refresh so a later reload can queue again.
            if (_homeRefreshQueued) return;
            _homeRefreshQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _homeRefreshQueued = false;
                // The window may close before the Background-priority callback runs, so the
                // refresh is skipped then.
                if (!_windowClosed) RefreshHomeIfShown();
            }));
        }

        /// <summary>
        /// Lazily creates the Home tab.
        /// The welcome content lives in one shared element that's moved between the empty state
        /// and the open Home tab so it only ever has a single parent.
        /// </summary>
        private void EnsureHomeTab()
        {
            // Returning early when Home already exists keeps it inserted at index 0 only once.
            if (_homeTab is not null || !_showWelcome || _homeClosedThisSession) return;
            // A WPF element can have only one logical parent, so the shared content is removed
            // from its old panel before becoming tab content.
            if (WelcomeContent.Parent is Panel oldParent)
                oldParent.Children.Remove(WelcomeContent);
            WelcomeContent.Visibility = Visibility.Visible;
            _homeTab = BuildHomeTab(WelcomeContent);
            ConnectionTabsCtrl.Items.Insert(0, _homeTab);
            // Home is only auto-selected when no session tab exists, so opening it never steals
            // focus from a running session.
            if (!StripTabs.Any())
                ConnectionTabsCtrl.SelectedItem = _homeTab;
        }

        /// <summary>
        /// Closes the Home tab. The global nav can reopen it later.
        /// </summary>
        private void CloseHomeTab()
        {
            if (_homeTab is null) return;
            ConnectionTabsCtrl.Items.Remove(_homeTab);
            // Clearing Content frees the shared welcome element so it can be reparented the next
            // time Home is built.
            _homeTab.Content = null;   // detach the shared welcome content
            _homeTab = null;
        }

        // ----- Empty-state navigation --------------------------------------

        private void BackToSessions_Click(object sender, RoutedEventArgs e)
        {
            // Clear the tree selection; if no tab is selected, select Home or the last
            // tab so the empty state is left.
            _vm.SelectedClient = null;
            _vm.SelectedCredential = null;
            if (ConnectionTabsCtrl.SelectedItem is null)
            {
                // Prefers Home; otherwise the rightmost tab, which is the last item in the strip.
                if (_homeTab is not null) ConnectionTabsCtrl.SelectedItem = _homeTab;
                else if (ConnectionTabsCtrl.Items.Count > 0)
                    ConnectionTabsCtrl.SelectedItem = ConnectionTabsCtrl.Items[^1];
            }

            UpdatePanels(followTreeSelection: false);
        }

        private void HomeNav_Click(object sender, RoutedEventArgs e)
        {
            _showWelcome = true;
            // The explicit nav clears the closed-this-session flag, which otherwise keeps
            // EnsureHomeTab from rebuilding Home.
            _homeClosedThisSession = false;
            _vm.SelectedClient = null;
            _vm.SelectedCredential = null;
            EnsureHomeTab();
            if (_homeTab is not null)
                ConnectionTabsCtrl.SelectedItem = _homeTab;
            UpdatePanels(followTreeSelection: false);
        }

        // ----- Welcome / Home screen ---------------------------------------

        /// <summary>
        /// Wraps the welcome content in a closable, pinnable tab that sits at index 0 of
        /// the strip. Closing it doesn't remove the welcome — the global nav's 🏠 button
        /// reopens it.
        /// </summary>
        private TabItem BuildHomeTab(UIElement content)
        {
            var homeIcon = Glyph("home", 13, "Brush.Primary");
            homeIcon.Margin = new Thickness(0, 0, 7, 0);

            var title = ThemeResource.Bind(new TextBlock
            {
                Text = LocalizationService.T("Home"),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            }, TextBlock.ForegroundProperty, "Brush.TextPrimary");

            // Pin: a pinned Home stays open while session tabs exist.
            var pinBtn = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Padding = new Thickness(3, 0, 3, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var closeBtn = new Button
            {
                Style = (Style)Application.Current.FindResource("TabCloseBtn"),
                ToolTip = LocalizationService.T("Close")
            };

            // Content and tooltip are rebuilt from _homePinned on each toggle, so the glyph colour
            // always matches the pin state.
            void RefreshPin()
            {
                pinBtn.Content = Glyph("pin", 12, _homePinned ? "Brush.Favorite" : "Brush.TextPrimary");
                pinBtn.ToolTip = _homePinned ? LocalizationService.T("Unpin") : LocalizationService.T("Pin");
            }
            RefreshPin();

            pinBtn.Click += (_, _) =>
            {
                ToggleHomePinned(pinBtn, closeBtn);
                RefreshPin();
            };
            closeBtn.Click += (_, _) => CloseHomeTabForSession();
            title.TextTrimming = TextTrimming.CharacterEllipsis;

            // Right-docked elements fold in from the edge, so the order here is
            // farthest-right → nearest.
            var row = new DockPanel { LastChildFill = true };
            // Both buttons are docked right before the icon and title are added, so the title
            // fills the space left over and trims with an ellipsis.
            DockPanel.SetDock(closeBtn, Dock.Right);
            DockPanel.SetDock(pinBtn, Dock.Right);
            row.Children.Add(closeBtn);
            row.Children.Add(pinBtn);
            row.Children.Add(homeIcon);
            row.Children.Add(title);

            var tab = new TabItem
            {
                Header = row,
                Content = content,
                Style = (Style)Application.Current.FindResource("TerminalTabItem"),
            };
            // Name the Home tab by its header so FlaUI/UIA consumers can
            // address it without coordinate clicks.
            TabAutomationName.FollowTitle(tab, title);
            OnMiddleClick(tab, () => CloseHomeTabForSession());
            return tab;
        }

        /// <summary>
        /// Middle-click runs the given action, the conventional shortcut for closing a tab.
        /// Tracks MouseDown so a press that started elsewhere doesn't trigger it.
        /// </summary>
        private static void OnMiddleClick(UIElement tab, Action click)
        {
            bool pressed = false;
            // Handling MouseDown marks the press as starting on this tab; MouseLeave cancels it,
            // so release after dragging off does nothing.
            tab.MouseDown += (_, e) => { if (e.ChangedButton == MouseButton.Middle) { pressed = true; e.Handled = true; } };
            tab.MouseLeave += (_, _) => pressed = false;
            tab.MouseUp += (_, e) =>
            {
                if (e.ChangedButton != MouseButton.Middle) return;
                e.Handled = true;   // without this MouseUp bubbles up to the TabControl header and activates the tab
                if (!pressed) return;
                pressed = false;
                click();
            };
        }

        /// <summary>What's still visible from the last session's ids, with each one's mode.</summary>
        private List<RestorableSession> ResolveLastSessions(AppSettings settings)
        {
            // Prefer the ordered list with per-client mode; fall back to
            // the legacy id-only list, read as "default".
            var entries = settings.LastOpenSessions is { Count: > 0 }
                ? settings.LastOpenSessions
                : (settings.LastOpenConnectionIds ?? [])
                  .Select(id => new LastOpenSessionEntry { ConnectionId = id, Mode = "default" }).ToList();

            // Ids the current user can no longer see are dropped; order follows the saved entries,
            // not the lookup.
            var visible = _vm.ResolveVisible(entries.Select(x => x.ConnectionId).Distinct().ToList()).ToDictionary(x => x.Id);
            return entries
                .Where(x => visible.ContainsKey(x.ConnectionId))
                .Select(x => new RestorableSession(
                    visible[x.ConnectionId],
                    string.Equals(x.Mode, "sftp", StringComparison.OrdinalIgnoreCase) ? "sftp" : "default"))
                // Distinct by client and mode, so an SFTP entry and a default entry for the
                // same client both survive.
                .DistinctBy(x => (x.Client.Id, x.Mode)).ToList();
        }

        private void RefreshWelcome()
        {
            // WelcomeUserText is null only once the named XAML elements are gone, so the whole
            // refresh is skipped then.
            if (WelcomeUserText is null) return;   // window already torn down
            _welcomeStale = false;
            var settings = SettingsService.Load();
            var username = AuthService.CurrentUser?.Username;
            WelcomeUserText.Text = string.IsNullOrWhiteSpace(username)
                ? LocalizationService.T("Welcome")
                : LocalizationService.T("Welcome back, {0}", username);
            WelcomeDbText.Text = settings.GetActiveDatabaseDisplayName();

            // PAM gateway sessions have no last session to restore.
            var lastSessions = (_vm.Db?.IsPamGateway ?? false) ? [] : ResolveLastSessions(settings);
            WelcomeRestoreCountText.Text = LocalizationService.T("Last session: {0}", lastSessions.Count);
            HomeLastSessionCard.Visibility = lastSessions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            RefreshWelcomeRestoreList(lastSessions);

            var recent = _vm.RecentConnections;
            RecentPanel.Children.Clear();
            // One timestamp is taken for all rows so their relative ages are computed against the
            // same instant.
            var now = DateTime.UtcNow;
            for (int i = 0; i < recent.Count; i++)
                RecentPanel.Children.Add(BuildRecentRow(recent[i], divider: i > 0, nowUtc: now));
            // Shows "shown / total" only when fewer rows are listed than exist, for example "5 /
            // 12"; a full list shows just the count, an empty one nothing.
            RecentCountText.Text = recent.Count == 0 ? "" : recent.Count < _vm.RecentClientCount
                ? $"{recent.Count} / {_vm.RecentClientCount}"
                : recent.Count.ToString();
            RecentEmpty.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var favorites = _vm.FavoriteConnections;
            FillConnectionList(FavoritesPanel, favorites, FavoritesCountText, _vm.FavoriteClientCount);
            FavoritesEmpty.Visibility = favorites.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            RefreshHomeTags();

            RefreshWelcomeStatus();

            // The Link agent's status line.
            LoadLinkAgentInfoAsync(false);
        }

        private bool VaultEnabledForCurrentDb()
        {
            try
            {
                if (_vm.Db is null) return false;
                if (VaultService.IsEnabledFor(_vm.Db)) return true;
                // The legacy settings-file flag only applies to non-cloud databases; any exception
                // is reported as not enabled.
                return !_vm.Db.IsCloud && VaultService.LegacySettingsVaultEnabled(SettingsService.Load());
            }
            catch { return false; }
        }

        private void RefreshWelcomeStatus()
        {
            // A PAM gateway session shows its own status instead of
            // the vault's, which would otherwise mislabel it as "locked".
            try
            {
                // A null Db throws here and lands in the catch, showing the status as unavailable.
                var pam = _vm.Db!.PamSession;
                if (pam is not null)
                {
                    WelcomeVaultText.Text = LocalizationService.T("PAM Gateway");
                    WelcomeVaultSubText.Text = LocalizationService.T("Signed in until {0}", pam.ExpiresAt.ToLocalTime().ToString("HH:mm"));
                    WelcomeVaultIcon.Foreground = ThemeResource.Brush("Brush.Primary");
                    WelcomeSecurityBtn.Tag = "settings";
                }
                else
                {
                    // Tag is reset so the security button loses the "settings" target set for PAM
                    // sessions.
                    WelcomeSecurityBtn.Tag = null;
                    bool enabled = VaultService.IsEnabledFor(_vm.Db);
                    WelcomeVaultText.Text = enabled
                        ? (VaultService.IsUnlocked ? LocalizationService.T("Vault unlocked") : LocalizationService.T("Vault locked"))
                        : LocalizationService.T("Master password not set");
                    WelcomeVaultSubText.Text = enabled
                        ? (VaultService.IsUnlocked
                            ? LocalizationService.T("Saved passwords are available on this device.")
                            : LocalizationService.T("Unlock in Settings to reveal saved passwords."))
                        : LocalizationService.T("Passwords are not saved in this database.");
                    WelcomeVaultIcon.Foreground = enabled && !VaultService.IsUnlocked
                        ? ThemeResource.Brush("Brush.Favorite") : ThemeResource.Brush("Brush.Primary");
                }
            }
            catch
            {
                WelcomeVaultText.Text = LocalizationService.T("Vault status unavailable");
                WelcomeVaultSubText.Text = "";
            }
            RefreshHomeStrip();

            var user = AuthService.CurrentUser;
            bool canManageUsers = CanManageUsers(user);
            // The role-management cell gates itself on the current user.
            HomeRoleCell.IsEnabled = canManageUsers;
            // The strip's + follows CanEdit: starting a new session is an
            // editor action, but tabs stay where they are.
            bool canEdit = user is null || user.EffectiveCanEdit;
            ApplyNewTabButton(canEdit);
            // Admin is tested before CanEdit, so an admin that also has CanEdit still gets the
            // administrator labels.
            if (user?.IsAdmin == true)
            {
                WelcomeAccessText.Text = LocalizationService.T("Administrator");
                WelcomeAccessSubText.Text = canManageUsers
                    ? LocalizationService.T("Manage users")
                    : LocalizationService.T("Full access to connections, credentials and settings.");
            }
            else if (user?.CanEdit == true)
            {
                WelcomeAccessText.Text = user.CanRevealPasswords ? LocalizationService.T("Editor + reveal") : LocalizationService.T("Editor");
                WelcomeAccessSubText.Text = user.CanRevealPasswords
                    ? LocalizationService.T("Can edit items and reveal permitted passwords.")
                    : LocalizationService.T("Can edit permitted folders; password reveal is restricted.");
            }
            else
            {
                WelcomeAccessText.Text = LocalizationService.T("View only");
                WelcomeAccessSubText.Text = LocalizationService.T("Can open permitted connections; editing is restricted.");
            }
        }

        private void RefreshWelcomeRestoreList(IReadOnlyList<RestorableSession> sessions)
        {
            WelcomeRestoreListPanel.Children.Clear();
            foreach (var cl in sessions)
                WelcomeRestoreListPanel.Children.Add(BuildRestoreSessionRow(cl));
        }
    }
}
