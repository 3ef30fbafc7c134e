/*
 * Sets up the main window and runs the first load of its workspace. The constructor reads the
 * settings once and uses them for tab placement, the sidebar and the window geometry. It then
 * wires keyboard, mouse, tab-strip, view-model and service events; handlers on service events are
 * removed again on Closed. Loaded runs StartupLoadAsync: an optional deferred sign-in, then the
 * view-model load, then the vault questions, which are asked only once _workspaceReady is true.
 * Closing saves the placement and the open connections. ConfirmTreeMove and its helpers build the
 * confirmation text for sidebar drag moves.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Npgsql;
using TerminalManager.Models;
using TerminalManager.Controls;
using TerminalManager.Converters;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.ViewModels;

namespace TerminalManager.Views
{
    public partial class MainWindow : Window
    {
        readonly List<AutoReconnectEntry> _autoEntries = new List<AutoReconnectEntry>();
        /// <summary>
        /// Keyed by an integer id. Each value pairs a list of auto-reconnect entries with a client.
        /// </summary>
        readonly Dictionary<int, (List<AutoReconnectEntry>, Client)> _panesAwaitingTab = new Dictionary<int, (List<AutoReconnectEntry>, Client)>();
        readonly List<ConnectingPlaceholder> _connectingPlaceholders = new List<ConnectingPlaceholder>();
        readonly PlaceholderHolds<ConnectingPlaceholder> _placeholderHolds = new PlaceholderHolds<ConnectingPlaceholder>();
        readonly List<SessionWindow> _sessionWindows = new List<SessionWindow>();
        readonly Dictionary<SessionWindow, WaitingWindow> _waitingWindows = new Dictionary<SessionWindow, WaitingWindow>();
        readonly HashSet<SessionWindow> _windowsKeptOnClose = new HashSet<SessionWindow>();
        readonly HashSet<SessionWindow> _pageFullScreenWindows = new HashSet<SessionWindow>();
        readonly Dictionary<int, Guid> _pamAccountForReconnect = new Dictionary<int, Guid>();
        readonly HashSet<PamGrantEnd> _pamGrantShown = new HashSet<PamGrantEnd>();
        readonly HashSet<DateTimeOffset> _pamStartsAhead = new HashSet<DateTimeOffset>();
        readonly List<ConnectionTabState> _tabs = new List<ConnectionTabState>();
        /// <summary>
        /// Starts true and is then overwritten from the saved settings in the constructor.
        /// </summary>
        bool _showWelcome = true;
        readonly HashSet<int> _quickConnectIds = new HashSet<int>();
        readonly Dictionary<int, (string, string)> _quickConnectLogins = new Dictionary<int, (string, string)>();
        readonly HighPerformanceNoticeGate _hpNotices = new HighPerformanceNoticeGate();
        /// <summary>
        /// Case-insensitive, so strings that differ only in letter case count as one entry.
        /// </summary>
        readonly HashSet<string> _intelScreenTold = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly List<ToggleButton> _broadcastButtons = new List<ToggleButton>();
        readonly Dictionary<int, string> _startupSkips = new Dictionary<int, string>();
        readonly Dictionary<int, string> _pendingCwd = new Dictionary<int, string>();
        readonly Dictionary<int, Action<TabItem>> _pendingTabPlacement = new Dictionary<int, Action<TabItem>>();
        /// <summary>
        /// Not readonly, so the whole list can be replaced rather than only edited.
        /// </summary>
        List<ConnectionTabState> _fsOrder = new List<ConnectionTabState>();
        readonly ImmersiveChrome _immersiveChrome = new ImmersiveChrome();

        public MainWindow(bool deferredAutoLogin = false)
        {
            _deferredAutoLogin = deferredAutoLogin;
            // When sign-in is deferred, the view model starts with no user, and ApplyUserChrome
            // below is skipped; StartupLoadAsync performs the sign-in later.
            _vm = new MainViewModel(deferredAutoLogin ? null : AuthService.CurrentUser);
            // Must run before any named element such as CaptionTitleText or ConnectionTabsCtrl is
            // used, because WPF creates those elements here.
            InitializeComponent();
            DataContext = _vm;
            CaptionTitleFit.Attach(CaptionTitleText, CaptionMenus, WindowButtons);
            WireOpenSessionMarks();
            WirePamLinks();
            PaletteChipText.Text = "Ctrl K";
            Icon = AppIcon.Default;
            // Keep transient popups (tooltips, menus) off the maximized window's caption band.
            MaximizedWindowInset.Attach(this, WindowRoot);

            // Loaded once; the same snapshot feeds every setting applied in the constructor.
            var s0 = SettingsService.Load();
            _homePinned = s0.HomeTabPinned;
            _showWelcome = s0.ShowWelcomeTab;
            ApplyConnectionMarksSetting(s0.ShowConnectionMarks);
            if (s0.SessionTabsOnLeft)
                ConnectionTabsCtrl.Style = (Style)FindResource("TerminalTabControlLeft");
            RestoreWindowPlacement(s0);

            // Recorded so that geometry reports can be checked against the DPI mode in use.
            AppLog.Write("settings", $"DPI awareness: {DpiAwareness.State}");

            // Both guards are passed a condition that is false while the window is being left
            // signed out, so that exit skips their checks.
            UnsavedEditors.GuardClose(this, () => !_leavingSignedOut, UnsavedEditors.All);
            ExitGuard.GuardTransfers(this, () => !_leavingSignedOut);

            // Save the window placement and flush the folder layout before the window goes away.
            Closing += (_, _) =>
            {
                // _windowStateSaved lets an earlier save stand, so the placement is not written
                // twice.
                if (!_windowStateSaved)
                    TrySaveWindowPlacement();
                // The wait for the folder layout to reach the server is bounded.
                _vm.FlushFolderState(TimeSpan.FromSeconds(2));
            };

            // Preview handlers run in the order they were added, so this one sees each key before
            // the reconnect-card handler checks CredentialWrites.Held.
            PreviewKeyDown += (_, e) => CredentialWrites.AbsorbKey(e);
            InitSyncBanner();
            LayoutSaveNotice.Shown += OnLayoutSaveRefused;
            Closed += (_, _) => LayoutSaveNotice.Shown -= OnLayoutSaveRefused;

            // Left-button only: a click that no one has captured ends any native input capture.
            PreviewMouseDown += (_, e) =>
            {
                if (e.ChangedButton == MouseButton.Left && Mouse.Captured is null)
                    ReleaseNativeInputCapture();
            };
            PreviewKeyDown += TabDrag_PreviewKeyDown;

            // Enter reconnects and Escape closes a dead tab while its reconnect card is showing.
            PreviewKeyDown += (_, e) =>
            {
                if (CredentialWrites.Held)
                    return;
                var state = ActiveTabState;
                var overlay = state?.ReconnectOverlay;
                if (overlay == null || overlay.Visibility != Visibility.Visible)
                    return;
                // OverlayOwnsKey decides whether the key belongs to the card; keys it does not own
                // fall through to the handlers added later.
                if (!OverlayOwnsKey(state, e))
                    return;
                // Only bare Enter and Escape act here; combinations such as Ctrl+Enter are left to
                // HandleGlobalHotkeys, which is added after this handler.
                if (Keyboard.Modifiers != ModifierKeys.None)
                    return;
                if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    // When ReconnectFromCard returns false, a manual reconnect of the tab is
                    // started instead.
                    if (!ReconnectFromCard(state.AutoReconnect))
                        ReconnectTab(state, false, true);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    // A running countdown is cancelled first; the tab is closed only when there
                    // was no countdown to cancel, so the first Escape stops the countdown and the
                    // second closes the tab.
                    if (!CancelCountdown(state.AutoReconnect))
                        CloseDeadTab(state);
                }
            };
            PreviewKeyDown += HandleGlobalHotkeys;

            // Showing the window is queued on the dispatcher instead of running inside the Started
            // event itself.
            Action showDownloads = () => Dispatcher.BeginInvoke(new Action(() => DownloadsWindow.ShowFor(this)));
            WebDownloads.Started += showDownloads;
            // The handlers are attached through type names, so these events outlive the window;
            // removing the handlers on Closed stops them from reaching a closed window.
            Closed += (_, _) =>
            {
                WebDownloads.Started -= showDownloads;
                WebDownloads.Reset();
            };

            Action<string> onVaultRelocked = _ => Dispatcher.BeginInvoke(new Action(PromptAfterRekeyElsewhere));
            VaultService.RelockedAfterRekeyElsewhere += onVaultRelocked;
            Closed += (_, _) =>
            {
                VaultService.RelockedAfterRekeyElsewhere -= onVaultRelocked;
            };

            PreviewMouseMove += (_, _) => CursorVisibility.RestoreIfHidden();
            InitAutoReconnect();
            Deactivated += (_, _) => ReleaseNativeInputCapture();

            ApplySidebarToolbarState(s0.SidebarToolbarCollapsed);
            _sidebarWidth = s0.SidebarWidth;
            // The width is clamped with an unlimited second bound here, while _sidebarWidth keeps
            // the unclamped saved value.
            SidebarColumn.Width = new GridLength(ClampSidebarWidth(s0.SidebarWidth, double.PositiveInfinity));
            WireSidebarResize();
            if (!deferredAutoLogin)
                ApplyUserChrome(AuthService.CurrentUser);

            // Routes each property change to its refresh. SelectedClient triggers both the panel
            // update and the link-mode load. A SearchQuery of only spaces trims to empty and loads
            // nothing. The async loads are started and not awaited.
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is "SelectedClient" or "SelectedCredential")
                    UpdatePanels(true);
                if (e.PropertyName == "SelectedClient")
                    _ = LoadLinkModeOfSelectedAsync();
                if (e.PropertyName == "SearchQuery" && _vm.SearchQuery.Trim().Length > 0)
                    _ = LoadLinkAgentInfoAsync(false);
                if (e.PropertyName == "ClientFilter")
                    ApplyFilterButtonVisuals();
                if (e.PropertyName is "TotalClientCount" or "OpenableCredentialCount")
                {
                    UpdateStatusBar();
                    ShowHomeStorageCount();
                }
                if (e.PropertyName == "CurrentUserRightsVersion")
                {
                    ApplyUserChrome(AuthService.CurrentUser);
                    RefreshWelcomeStatus();
                    _ = RefreshAiFeatureVisibilityAsync();
                }
            };
            UpdatePanels(false);
            ApplyFilterButtonVisuals();
            SetSidebarMode(false);
            ThemeManager.ThemeChanged += OnThemeChanged;

            _lastUsedLanguageHandler = (_, _) =>
            {
                _vm.RefreshLastUsedTexts();
                _vm.RefreshPamTexts();
                // Queued at Loaded priority, so the tabs are fitted after layout has measured the
                // texts in the new language.
                Dispatcher.BeginInvoke(new Action(FitSidebarTabs), DispatcherPriority.Loaded);
            };
            LocalizationService.Instance.LanguageChanged += _lastUsedLanguageHandler;
            _vm.LastUsedShown += RefreshHomeIfShown;

            SizeChanged += (_, _) => RefreshActiveSessionDisplay();
            StateChanged += (_, _) => RefreshActiveSessionDisplay();

            ConnectionTabsCtrl.SelectionChanged += (_, e) =>
            {
                // SelectionChanged bubbles up from selectors nested in the tab content, such as
                // lists and combo boxes; only changes raised by a TabControl are handled.
                if (e.Source is not TabControl)
                    return;
                // The full-screen bar is rebuilt even during a quiet swap, which skips only the
                // focus and status-bar work that follows.
                if (_isExtraFullscreen)
                    RebuildFsBar();
                if (_quietTabSwap)
                    return;
                CursorVisibility.RestoreIfHidden();
                var focusTarget = ActiveTabState;
                // Focus is queued at Input priority. The captured focusTarget drops the request
                // when the user has switched tabs again before it runs, or when a tab drag is in
                // progress.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (focusTarget == null || !ReferenceEquals(ActiveTabState, focusTarget))
                        return;
                    if (_tabDragActive)
                        return;
                    var overlay = focusTarget.ReconnectOverlay;
                    // Focus goes to the first match in this order: a visible reconnect card in a
                    // pane that holds the tab, then the terminal, the web page and the SFTP file
                    // view.
                    if (overlay != null && overlay.Visibility == Visibility.Visible && PaneHoldsTheTab(focusTarget.Second))
                    {
                        focusTarget.ReconnectOverlay.Focus();
                        return;
                    }
                    if (focusTarget.Terminal != null)
                    {
                        focusTarget.Terminal.FocusTerminal();
                        return;
                    }
                    if (focusTarget.WebTab != null)
                    {
                        focusTarget.WebTab.FocusPage();
                        return;
                    }
                    focusTarget.SftpFileTab?.FocusOnShow();
                }));
                // A stale home tab is refreshed only when it becomes the selected tab, not each
                // time it goes stale.
                if (_welcomeStale && ReferenceEquals(ConnectionTabsCtrl.SelectedItem, _homeTab))
                    RefreshWelcome();
                UpdateStatusBar();
            };

            ConnectionTabsCtrl.PreviewMouseLeftButtonDown += (_, _) =>
            {
                // A new press forgets the item left from an earlier press unless a drag is already
                // under way.
                if (!_tabDragActive)
                    _tabDragItem = null;
            };
            ConnectionTabsCtrl.PreviewMouseMove += TabStrip_PreviewMouseMove;
            ConnectionTabsCtrl.PreviewMouseLeftButtonUp += TabStrip_PreviewMouseLeftButtonUp;
            ConnectionTabsCtrl.LostMouseCapture += (_, _) =>
            {
                // Capture that is lost while the drag is taking capture itself is ignored; any
                // other loss ends the drag with false.
                if (!_tabDragCapturing)
                    EndTabDrag(false);
            };
            WireSidebarDrag();

            _vm.Loaded += OnDataLoaded;
            _vm.ClientsLoaded += RepaintTabStripes;
            _vm.ClientsLoaded += QueueHomeRefreshAfterReload;
            Loaded += async (_, _) => await StartupLoadAsync();
            // These Loaded handlers run in the order they were added, so StartupLoadAsync starts
            // first and the other two run while it awaits.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(FitSidebarTabs), DispatcherPriority.Loaded);
            Loaded += (_, _) => AttachLocalServersIndicator();
        }

        bool ConfirmTreeMove(bool credentials, SidebarRow source, TreeDropPlan plan)
        {
            bool isFolder = plan.Action == TreeDropAction.MoveFolder;
            string from = source.Path;
            // A folder move goes to the new folder path, and a missing path becomes the empty
            // string; an item move goes to the plan's Parent folder.
            string to = isFolder ? plan.NewFolderPath ?? "" : plan.Parent;
            string title = isFolder ? "Move folder" : credentials ? "Move credential" : "Move connection";
            // The detail line is the protocol, host and port for a connection, the user name for a
            // credential with one, and null for anything else.
            string detail = source.Data switch
            {
                Client client => ProtocolDisplayNameConverter.Display(client.Type) + " · " + client.HostDisplay + client.DisplayPort,
                Credential credential when !string.IsNullOrEmpty(credential.Username) => credential.Username,
                _ => null
            };
            // The subfolder and item counts, and the note on what moves with the folder, are
            // filled only for folder moves; for items both stay null.
            string contents = !isFolder ? null : credentials
                ? LocalizationService.T("Subfolders: {0} · Credentials: {1}", _vm.CountCredentialChildFolders(from), _vm.CountCredentialsInFolder(from))
                : LocalizationService.T("Subfolders: {0} · Connections: {1}", _vm.CountChildFolders(from), _vm.CountClientsInFolder(from));
            string carries = !isFolder ? null : credentials
                ? "Its access rights and order move with it."
                : "Its access rights, default credential and order move with it.";
            // Left null when the view model reports that the user cannot see access changes.
            Func<Task<Services.SidebarTree.TreeMoveAccess.Result>> accessChange = _vm.CanSeeAccessChange
                ? () => _vm.AccessChangeAsync(credentials, from, to, isFolder)
                : null;

            var dialog = new TreeMoveDialog(new TreeMoveInfo(title, source.Label, detail,
                SidebarTreeDrag.DisplayPath(from), SidebarTreeDrag.DisplayPath(to),
                TreePositionText(credentials, plan), contents, carries, accessChange,
                isFolder ? null : NameTakenWarning(credentials, source, plan.Parent)))
            {
                Owner = this
            };
            // A dialog closed without a choice returns null, which counts as a refusal just like
            // false.
            return dialog.ShowDialog() == true;
        }

        /// <summary>
        /// The warning the move dialog shows when the target folder already holds another item of
        /// the same name; null when the name is free there.
        /// </summary>
        string NameTakenWarning(bool credentials, SidebarRow source, string folder)
        {
            // One matching entry is enough to produce the warning; IsNameTakenInFolder decides
            // what counts as a match.
            bool taken = credentials
                ? _vm.Credentials.Any(c => IsNameTakenInFolder(c, source, folder))
                : _vm.Clients.Any(c => IsNameTakenInFolder(c, source, folder));
            if (!taken) return null;
            return credentials
                ? LocalizationService.T("A credential named \"{0}\" is already in this folder.", source.Label)
                : LocalizationService.T("A connection named \"{0}\" is already in this folder.", source.Label);
        }

        string TreePositionText(bool credentials, TreeDropPlan plan)
        {
            // Item moves are placed relative to an item id, where 0 means none. Folder moves are
            // placed relative to a folder path, where null means none and the empty string is
            // shown as "General". An id not found in the loaded list also gives null.
            bool itemAnchor = plan.Action is TreeDropAction.ReorderItem or TreeDropAction.MoveItem;
            string anchor = itemAnchor
                ? plan.AnchorItem == 0 ? null
                    : credentials ? _vm.Credentials.FirstOrDefault(x => x.Id == plan.AnchorItem)?.Name
                    : _vm.Clients.FirstOrDefault(x => x.Id == plan.AnchorItem)?.Name
                : plan.AnchorFolder == null ? null
                    : plan.AnchorFolder.Length == 0 ? LocalizationService.T("General")
                    : FolderLeaf(plan.AnchorFolder);
            // With no anchor, After gives "At the end" and false gives "First". With an anchor
            // named db01 and After true, the text reads After "db01".
            if (anchor == null)
                return LocalizationService.T(plan.After ? "At the end" : "First");
            return LocalizationService.T(plan.After ? "After \"{0}\"" : "Before \"{0}\"", anchor);
        }

        void ToggleSidebarToolbar_Click(object sender, MouseButtonEventArgs e)
        {
            // The new state is the opposite of what is shown: a visible toolbar gives collapsed =
            // true.
            bool collapsed = SidebarToolbar.Visibility == Visibility.Visible;
            ApplySidebarToolbarState(collapsed);
            // The new state is shown at once and then saved; the callback passed in reapplies the
            // previous state.
            SettingsWrite.TryUpdate(s => s.SidebarToolbarCollapsed = collapsed,
                "Settings", () => ApplySidebarToolbarState(!collapsed));
        }

        void ApplySidebarToolbarState(bool collapsed)
        {
            // Returns quietly when the toolbar element does not exist; the button and icon are
            // checked the same way.
            if (SidebarToolbar == null) return;
            SidebarToolbar.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            if (ToolbarToggleBtn != null)
                ToolbarToggleBtn.Tag = collapsed ? "Collapsed" : "Expanded";
            if (ToolbarToggleIcon != null)
                ToolbarToggleIcon.Data = IconOf("chevron-" + (collapsed ? "down" : "up"));
        }

        void RestoreWindowPlacement(Services.AppSettings s)
        {
            // The device-independent bounds are restored only when all four values were saved.
            if (s.MainWindowWidth is double w && s.MainWindowHeight is double h
                && s.MainWindowLeft is double l && s.MainWindowTop is double t)
            {
                var previous = new Rect(l, t, w, h);
                // Skip restoring onto a monitor that no longer exists (e.g. an external display was unplugged).
                if (MonitorWorkAreas.All().Any(previous.IntersectsWith))
                {
                    Left = l; Top = t; Width = w; Height = h;
                    if (s.MainWindowMaximized) WindowState = WindowState.Maximized;
                }
            }

            if (WindowPlacementStore.Parse(s.MainWindowPlacement).HasValue)
            {
                // Copied into locals so that the handler uses the values read now.
                string saved = s.MainWindowPlacement;
                bool maximized = s.MainWindowMaximized;
                // Apply the physical placement once the HWND exists. If Windows refuses it, the DIP
                // geometry restored above remains the fallback rather than leaving a bad state.
                SourceInitialized += (_, _) =>
                {
                    // Apply returns false when the placement could not be applied; the bounds set
                    // above then stay in effect and only a log line is written.
                    if (!WindowPlacementStore.Apply(this, saved, maximized))
                        AppLog.Write("settings",
                            "the saved physical window placement could not be applied; DIP fallback kept");
                };
            }
            // Fit the restored bounds into the current monitor's work area.
            SourceInitialized += (_, _) => WindowPlacementStore.FitToWorkArea(this);
        }

        void TrySaveWindowPlacement()
        {
            // Session windows are remembered first. A failure in the main save is only logged, so
            // closing carries on.
            RememberSessionWindowPlacements();
            try { SaveWindowPlacement(); }
            catch (Exception ex) { AppLog.Write("settings", "the window placement could not be saved: " + ex.Message); }
        }

        void SaveWindowPlacement()
        {
            // A maximized window saves its RestoreBounds, which is the normal-state rectangle, so
            // restoring it does not reopen at full monitor size.
            var bounds = WindowState == WindowState.Maximized ? RestoreBounds : new Rect(Left, Top, Width, Height);
            bool maximized = WindowState == WindowState.Maximized;
            // Several tabs on one connection mean exactly what the one-tab-per-connection state
            // meant, so only distinct connections are remembered, in tab order.
            var openSessions = _workspaceReady && _vm.Db?.IsPamGateway != true
                ? _tabs.Where(t => t.Client.Id > 0).Select(t => new LastOpenSessionEntry
                {
                    ConnectionId = t.Client.Id,
                    Mode = t.SftpFileTab != null
                        && string.Equals(t.Client.Type, "ssh", StringComparison.OrdinalIgnoreCase)
                        ? "sftp" : "default"
                }).DistinctBy(x => (x.ConnectionId, x.Mode)).ToList()
                : null;

            // Captured before the update; a null capture keeps the previously saved placement
            // string.
            string physical = WindowPlacementStore.Capture(this);
            SettingsService.Update(s =>
            {
                if (physical != null) s.MainWindowPlacement = physical;
                s.MainWindowLeft = bounds.Left; s.MainWindowTop = bounds.Top;
                s.MainWindowWidth = bounds.Width; s.MainWindowHeight = bounds.Height;
                s.MainWindowMaximized = maximized;
                if (openSessions != null)
                {
                    // The connection-id list is kept alongside for versions that read only the ids.
                    s.LastOpenSessions = openSessions;
                    // Distinct is needed because one id can appear with two modes; the example
                    // above gives [5].
                    s.LastOpenConnectionIds = openSessions.Select(x => x.ConnectionId).Distinct().ToList();
                }
            });
        }

        async Task StartupLoadAsync()
        {
            // A failed deferred sign-in stops the startup here, with nothing loaded and nothing
            // prompted.
            if (_deferredAutoLogin && !await TryDeferredAutoLoginAsync())
                return;

            try
            {
                await _vm.InitializeAsync(_warmDb);
                // Set only after a successful load, and it gates both the prompts below and the
                // saving of open sessions.
                _workspaceReady = true;
                AttachCatalogChanged();
            }
            catch (Exception ex)
            {
                AppDialog.Show(LocalizationService.T("Could not load the database:\n{0}", ex.Message),
                    LocalizationService.T("Database"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Applied after the load, whether or not it succeeded.
            SyncStatus syncStatus = _vm.Db?.Sync?.Status;
            if (syncStatus != null)
                OnSyncStatus(syncStatus);

            // Runs only once a workspace is open.
            if (_workspaceReady)
            {
                // Each question is in its own try, so a failure in the master-password question
                // still lets the recovery-key question run.
                try { await OfferMasterPasswordAfterSignInAsync(); }
                catch (Exception ex) { AppLog.Write("vault", $"master-password question after sign-in failed: {ex.Message}"); }

                // A key issued before was never declared saved; ask again rather than leave it unguarded.
                try { OfferRecoveryKeyAgain(); }
                catch (Exception ex) { AppLog.Write("vault", $"the unsaved recovery key question failed: {ex.Message}"); }
            }
        }

        /// <summary>
        /// A recovery key created earlier was never declared saved. Reaching this point proves
        /// the admin is signed in again and the workspace opened, which is what the re-key needs:
        /// it confirms who is acting and supplies the database to act on.
        /// </summary>
        void OfferRecoveryKeyAgain()
        {
            // Does nothing after the window has closed, without a database, or while the vault is
            // locked.
            if (_windowClosed || _vm.Db is not { } db || !VaultService.IsUnlocked)
                return;

            // On a cloud database the owner flag decides. Elsewhere the signed-in user's admin
            // flag decides, and no user counts as not an admin.
            bool admin = db.IsBraromexCloud
                ? db.IsBraromexCloudOwner
                : AuthService.CurrentUser?.IsAdmin == true;
            if (!admin || !RecoveryKeyPending.Pending(db))
                return;

            AppLog.Write("vault", "a recovery key shown before was not declared saved: asking to issue a new one");
            // No is the default button, so dismissing the question leaves the pending key as it
            // is.
            if (AppDialog.Show(this,
                    LocalizationService.T("The recovery key was not saved. Issue a new one?"),
                    LocalizationService.T("Recovery key"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            // The dialog returns only a confirmed key, so a cancel or a failed re-key produces nothing here.
            string issued = null;
            var dialog = MasterPasswordRecovery.IssueWindow(db, key => issued = key);
            dialog.Owner = this;
            // The issued key is shown only when the issue window returns true.
            if (dialog.ShowDialog() == true)
                RecoveryKeyDialog.ShowFor(this, issued, db);
        }
    }
}
