using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;
using WF = System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;
using static TerminalManager.Services.WebTabRules;
using TerminalManager.ViewModels;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    private ConnectionTabState StateFor(TabItem tab) => _tabs.FirstOrDefault(s => s.TabItem == tab);

    // Drop an existing connection into a NEW foreground tab, staying in the grid (Task #48).
    private async Task DuplicateTab(ConnectionTabState state, bool withCwd = false)
    {
        if (state.PamAccountId is not null) return; // ephemeral PAM checkout — no editable identity

        var src = CurrentClient(state.Client);
        var dup = new Client
        {
            Id = --_ephemeralId,
            Uid = src.Uid,
            Name = src.Name,
            Type = src.Type,
            Host = src.Host,
            Port = src.Port,
            Username = src.Username,
            Password = src.Password,
            ProtectedPassword = src.ProtectedPassword,
            PasswordUnavailable = src.PasswordUnavailable,
            Group = src.Group,
            Notes = src.Notes,
            CredentialId = src.CredentialId,
            Tags = src.Tags,
            SshAuthMethod = src.SshAuthMethod,
            SshPrivateKeyPath = src.SshPrivateKeyPath,
            SshKeyPassphrase = src.SshKeyPassphrase,
            ProtectedKeyPassphrase = src.ProtectedKeyPassphrase,
            KeyPassphraseUnavailable = src.KeyPassphraseUnavailable,
            SshKeepAliveSeconds = src.SshKeepAliveSeconds,
            SshConnectTimeoutSeconds = src.SshConnectTimeoutSeconds,
            SshJumpHostId = src.SshJumpHostId,
            SshIsJumpHost = src.SshIsJumpHost,
            LinkAgentId = src.LinkAgentId,
            TerminalRightClickMode = src.TerminalRightClickMode,
            Rdp = src.Rdp.Clone(),
            Protocol = src.Protocol.Clone(),
        };
        // Ids for duplicates count down from the ephemeral counter, so they stay distinct from
        // saved clients' ids.
        _vm.RegisterDuplicate(dup.Id, src.Id);
        // The duplicate inherits quick-connect status from its source.
        if (_quickConnectIds.Contains(src.Id)) _quickConnectIds.Add(dup.Id);
        if (withCwd)
        {
            var cwd = await QueryCwdForDuplicateAsync(state);
            if (cwd != null) _pendingCwd[dup.Id] = cwd;
        }

        // Snapshot the current items so a tab that HandleConnect adds synchronously can be told
        // apart from the existing ones.
        var before = ConnectionTabsCtrl.Items.Cast<object>().ToHashSet();
        var anchor = state.TabItem;
        HandleConnect(dup, false);
        // A tab created synchronously is placed now; one built asynchronously is placed
        // once it creates its tab.
        if (ConnectionTabsCtrl.Items.Cast<object>().FirstOrDefault(i => !before.Contains(i)) is TabItem created)
            MoveTabAfter(created, anchor);
        else
            _pendingTabPlacement[dup.Id] = item => MoveTabAfter(item, anchor);
        if (state.IsDetached) ShowMainWindow();
    }

    // Place 'item' right after 'anchor' (or at the end when anchor is gone) and select it.
    private void MoveTabAfter(TabItem item, TabItem anchor)
    {
        // Remove first so the anchor's index is read without the moved item in the list; otherwise
        // an item sitting before the anchor would shift the target by one.
        ConnectionTabsCtrl.Items.Remove(item);
        var idx = ConnectionTabsCtrl.Items.IndexOf(anchor);
        // An anchor that is gone gives -1, so the item goes to the end instead.
        idx = idx < 0 ? ConnectionTabsCtrl.Items.Count : idx + 1;
        ConnectionTabsCtrl.Items.Insert(idx, item);
        ConnectionTabsCtrl.SelectedItem = item;
    }

    // Auto-reconnect owns its own placement, so a pending placement is only taken or
    // dropped outside a reconnect attempt.
    private bool TakePlacement(int id, out Action<TabItem> place)
    {
        place = null;
        // The short-circuit matters: during a reconnect attempt Remove is never called, so the
        // pending placement survives for the later non-reconnect open.
        return AutoReconnectGate.Ambient == null && _pendingTabPlacement.Remove(id, out place);
    }

    private void DropPlacement(int id)
    {
        if (AutoReconnectGate.Ambient == null)
            _pendingTabPlacement.Remove(id, out _);
    }

    private bool SkipAlreadyOpenCheck(Client c)
    {
        var attempt = AutoReconnectGate.Ambient;
        // A reconnect attempt that hasn't succeeded yet skips the already-open check, since its
        // own tab still exists.
        if (attempt is { Succeeded: false })
            return true;
        return _reopeningInPlace == c.Id;
    }

    // A connect to a link endpoint that already has a tab focuses the existing one instead
    // of opening a second tab. Returns false when there's none; openedInPlace callers
    // always get a new tab.
    private bool TabOpenedMeanwhile(Client c, bool openedInPlace,
        Func<ConnectionTabState, bool> kind = null)
    {
        if (openedInPlace || LinkEndpointResolver.AgentOf(c) is null)
            return false;
        // Tabs being auto-replaced don't count as open, and the optional kind filter narrows the
        // match to one tab type.
        var existing = _tabs.FirstOrDefault(t =>
            t.Client.Id == c.Id && !t.AutoReplacing && (kind?.Invoke(t) ?? true));
        if (existing == null) return false;
        ShowTab(existing);
        return true;
    }

    // The original open's check decides for the whole in-place reopen, attempts included.
    internal static bool OpenCheckSkipped(bool? capturedAtFirstRun, bool markerNow) =>
        capturedAtFirstRun ?? markerNow;

    // Task #48: cwd for a duplicate — asks the shell to report $PWD as an OSC 7 sequence and
    // waits for it. Nothing captured → the last known directory.
    private async Task<string> QueryCwdForDuplicateAsync(ConnectionTabState state)
    {
        if (!string.Equals(state.Client.Type, "ssh", StringComparison.OrdinalIgnoreCase))
            return null; // SFTP has only LastSftpPath; RDP/telnet have no shell
        if (state.PamAccountId.HasValue || state.CommandControl)
            return null;
        // Only an already connected session is queried; when none exists or it has dropped, the
        // last known directory is the answer.
        var ssh = state.SshSession; // never create one after the fact
        if (ssh is not { IsConnected: true })
            return state.LastCwd;

        var asked = DateTime.UtcNow;
        try
        {
            // The query is only typed when automation can begin on the tap; a busy or missing tap
            // falls back to the last known directory without touching the shell.
            if (state.Tap == null || !state.Tap.TryBeginAutomation())
                return state.LastCwd;
            try
            {
                // Emit "$PWD" as OSC 7, then erase the echoed command line.
                state.Tap.SendInput(" printf '\\033]7;%s\\007' \"$PWD\";printf '\\033[1A\\033[2K\\r'\n");
            }
            finally { state.Tap.EndAutomation(remoteStopped: true); }
        }
        catch { return state.LastCwd; }

        // Poll instead of sleeping once — an answer returns as soon as it lands and a
        // silent session still costs at most this budget.
        var deadline = DateTime.UtcNow + TimeSpan.FromMilliseconds(1200);
        // Poll every 40 ms until the 1200 ms deadline, so at most about 30 checks run before
        // falling back to the last known directory.
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(40);
            // A cwd is taken only when its timestamp is at or after the ask time, so a directory
            // reported before the query can't be used.
            if (state.LastCwdUtc >= asked && state.LastCwd is { } cwd)
                return cwd; // strictly after the ask — stale values must never seed a duplicate
        }
        return state.LastCwd;
    }

    // The active tab's toolbar pin button routes through here.
    private void TogglePinTab(ConnectionTabState state)
    {
        state.IsPinned = !state.IsPinned;
        if (state.PinIcon != null) state.PinIcon.Visibility = state.IsPinned ? Visibility.Visible : Visibility.Collapsed;
        if (state.PinMenuItem != null) state.PinMenuItem.Header = LocalizationService.T(state.IsPinned ? "Unpin" : "Pin");
        ResortPinnedTabs();
    }

    // Reorder the chrome strip: pinned tabs first (stable), then the rest. Keeps the selection.
    private void ResortPinnedTabs()
    {
        var tabs = ConnectionTabsCtrl.Items.Cast<TabItem>().ToList();
        // A tab with no state counts as unpinned; pinned tabs keep their relative order because
        // Where and Concat preserve sequence.
        var ordered = tabs.Where(t => StateFor(t)?.IsPinned ?? false)
                          .Concat(tabs.Where(t => StateFor(t)?.IsPinned != true)).ToList();
        // Skip the rebuild when nothing moved, which keeps the selection and the strip's items
        // untouched.
        if (ordered.SequenceEqual(tabs)) return;
        // Clearing the items drops the selection, so it is saved here and restored after the
        // rebuild.
        var selected = ConnectionTabsCtrl.SelectedItem;
        ConnectionTabsCtrl.Items.Clear();
        foreach (var t in ordered) ConnectionTabsCtrl.Items.Add(t);
        ConnectionTabsCtrl.SelectedItem = selected;
    }

    // ---- In-strip tab reordering: drag a tab within the bar to reorder. ----

    private void TabStrip_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!TabDragScreen.Pressed(e) || _tabDragItem == null)
        {
            // A move with the button up or no pressed tab ends any drag still marked active,
            // covering a release the up handler missed.
            if (_tabDragActive) EndTabDrag(letGo: true);
            return;
        }
        var pos = TabDragScreen.PositionIn(e, ConnectionTabsCtrl);
        // A press becomes a drag only after the pointer moves 8 or more units on either axis from
        // the start point.
        if (!_tabDragActive && Math.Max(Math.Abs(pos.X - _tabDragStart.X), Math.Abs(pos.Y - _tabDragStart.Y)) < 8)
            return;
        if (!_tabDragActive && !BeginStripDrag(_tabDragItem)) return;
        StripDragMoved(_tabDragItem);
    }

    private void TabStrip_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) => EndTabDrag(letGo: true);

    private void Fullscreen_Click(object sender, RoutedEventArgs e)
    {
        _isFullscreen = !_isFullscreen;
        if (_isFullscreen)
        {
            EnterFullscreen();
        }
        else
        {
            ExitFullscreen();
        }
        
        UpdateFullscreenButtons();
        RefreshActiveSessionDisplay();
    }

    private void RefreshActiveSessionDisplay()
    {
        // Each call bumps the generation; an older pending refresh loop sees the mismatch and
        // stops, so only the latest one keeps re-fitting.
        var generation = ++_displayRefreshGeneration;
        Dispatcher.InvokeAsync(async () =>
        {
            // The layout still settles after the window state/style changes: re-fit the
            // embedded RDP surface a few times instead of once after one fixed delay.
            foreach (var delay in new[] { 80, 180, 360 })
            {
                await Task.Delay(delay);
                if (generation != _displayRefreshGeneration)
                    return;
                UpdateLayout();
                ActiveTabState?.RdpSession?.RefreshDisplay();
            }
        }, DispatcherPriority.Background);
    }

    private static void ReleaseNativeInputCapture()
    {
        // Task #70: embedded RDP may still hold mouse capture/confinement after the window
        // state has changed. Release both without changing the RDP session itself.
        ReleaseCapture();
        ClipCursor(IntPtr.Zero);
    }

    private void RefreshActiveSessionDisplayNow(bool forceEngineResize = false)
    {
        // Settle the grid after the window state/style change, then have the RDP control
        // fit the final host size immediately.
        UpdateLayout();
        if (forceEngineResize && ActiveTabState?.RdpSession is RenlaNiaControl active)
            active.RefreshDisplay(true);
        else
            ActiveTabState?.RdpSession?.RefreshDisplay();
    }

    private void UpdateFullscreenButtons()
    {
        var txt = _isFullscreen ? LocalizationService.T("Exit Full Window") : LocalizationService.T("Full Window");
        var vis = _isFullscreen ? Visibility.Visible : Visibility.Collapsed;
        foreach (var s in StripTabs)
        {
            if (s.FullscreenButton != null) s.FullscreenButton.Content = txt;
            if (s.MinimizeButton != null) s.MinimizeButton.Visibility = vis;
        }
        foreach (var ph in _connectingPlaceholders)
        {
            if (ph.FullscreenButton != null) ph.FullscreenButton.Content = txt;
            if (ph.MinimizeButton != null) ph.MinimizeButton.Visibility = vis;
        }
    }

    private void EnterFullscreen()
    {
        _restoreSidebarWidth = SidebarColumn.Width;
        _restoreWindowStyle = WindowStyle;
        _restoreWindowState = WindowState;
        _restoreResizeMode = ResizeMode;
        _restoreTopmost = Topmost;

        // Bounds are saved so the exit path can put a normal window back where it was.
        _restoreBounds = new Rect(Left, Top, Width, Height);

        SidebarColumn.Width = new GridLength(0);
        MainMenu.Visibility = Visibility.Collapsed;
        var wc = WindowChrome.GetWindowChrome(this);
        if (wc != null) _immersiveChrome.Off(wc);

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;

        RefreshActiveSessionDisplay();
        // The Render-priority pass re-fits immediately after layout, while the background loop
        // catches later settling.
        Dispatcher.InvokeAsync(() => RefreshActiveSessionDisplayNow(forceEngineResize: true), DispatcherPriority.Render);
    }

    private void ExitFullscreen(bool refresh = true, bool repositionIfMaximized = false)
    {
        _isFullscreen = false;
        var wasMaximized = WindowState == WindowState.Maximized;
        // A zero sidebar width restored as is would hide the sidebar, so 300 is used instead.
        SidebarColumn.Width = _restoreSidebarWidth.Value > 0 ? _restoreSidebarWidth : new GridLength(300);
        MainMenu.Visibility = Visibility.Visible;
        var wc = WindowChrome.GetWindowChrome(this);
        if (wc != null) _immersiveChrome.On(wc);
        Topmost = _restoreTopmost;
        WindowStyle = _restoreWindowStyle;
        ResizeMode = _restoreResizeMode;
        WindowState = _restoreWindowState;
        // A window that was Normal before Full Window goes back to the bounds saved on entry.
        if (repositionIfMaximized && wasMaximized && _restoreWindowState == WindowState.Normal && _restoreBounds.Width > 0)
        {
            Left = _restoreBounds.X; Top = _restoreBounds.Y;
            Width = _restoreBounds.Width; Height = _restoreBounds.Height;
        }

        UpdateFullscreenButtons();

        if (refresh)
        {
            RefreshActiveSessionDisplay();
            Dispatcher.InvokeAsync(() => RefreshActiveSessionDisplayNow(forceEngineResize: true), DispatcherPriority.Render);
        }
    }

    // The hover trigger strip: a 3-pixel band centred at the top of the screen, as wide as the bar.
    public static (double, double, double, double) FsTriggerRect(double screenLeft, double screenTop, double screenWidth)
    {
        var barWidth = FsBarWidth(screenWidth);
        // Example: on a 1920-wide screen at left 0, a bar 600 wide gives a strip at x 660, 600
        // wide and 3 high.
        return (screenLeft + (screenWidth - barWidth) / 2, screenTop, barWidth, 3);
    }

    /// <summary>
    /// The bar stays up while pinned, while a menu is open or while dragging.
    /// </summary>
    public static bool FsBarHidesOnLeave(bool pinned, bool menuOpen, bool dragging) =>
        !pinned && !menuOpen && !dragging;

    private List<ConnectionTabState> SessionOrderFromItems() =>
        ConnectionTabsCtrl.Items.OfType<TabItem>()
            .Select(ti => _tabs.FirstOrDefault(s => s.TabItem == ti))
            .Where(s => s != null)
            .ToList();

    // ---------- Full Application window (the extra full-screen zoom level) ----------
    //
    // A borderless window over the entire monitor — taskbar included — with the sidebar,
    // menu, status bar, tab headers and toolbars hidden. A hover-revealed toolbar window
    // carries the controls; F11 and the fullscreen toggle drop back out.

    private void ExtraFullscreen_Click(object sender, RoutedEventArgs e)
    {
        if (_isExtraFullscreen) ExitExtraFullscreen();
        else EnterExtraFullscreen();
    }

    private void EnterExtraFullscreen()
    {
        if (_isExtraFullscreen) return;
        // Entering from Full Window reuses the values captured there; capturing again would store
        // the full-window style and state as the restore target.
        if (_isFullscreen)
        {
            // Coming from Full Window: the restore values are already captured, so only the
            // fullscreen flag changes.
            _isFullscreen = false;
            UpdateFullscreenButtons();
        }
        else
        {
            _restoreSidebarWidth = SidebarColumn.Width;
            _restoreWindowStyle = WindowStyle;
            _restoreWindowState = WindowState;
            _restoreResizeMode = ResizeMode;
            _restoreTopmost = Topmost;
            _restoreBounds = new Rect(Left, Top, Width, Height);
        }
        _isExtraFullscreen = true;

        SidebarColumn.Width = new GridLength(0);
        MainMenu.Visibility = Visibility.Collapsed;
        StatusBar.Visibility = Visibility.Collapsed;
        SetTabHeaderVisibility(Visibility.Collapsed);
        foreach (var s in StripTabs)
            if (s.Toolbar != null) s.Toolbar.Visibility = Visibility.Collapsed;
        SetPlaceholderToolbars(Visibility.Collapsed);

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Normal rather than Maximized, because a maximized window is held to the work area and
        // the explicit bounds set next would not apply.
        WindowState = WindowState.Normal;
        var wc = WindowChrome.GetWindowChrome(this);
        if (wc != null) _immersiveChrome.Off(wc);
        ApplyFullMonitorBounds();

        _fsBarPinned = false;
        PreviewKeyDown += FsExtra_KeyDown;
        StateChanged += FsExtra_StateChanged;
        // The hook is removed in ExitExtraFullscreen together with both handlers, so entering
        // twice must be prevented by the early return above.
        FsActivationSource()?.AddHook(FsExtra_WndProc);
        CreateFsBar();
        ApplyFsOverlays();

        RefreshActiveSessionDisplay();
        Dispatcher.InvokeAsync(() =>
        {
            // Reassert the hidden chrome once the layout has settled, then release any
            // native input capture and re-fit the session.
            if (!_isExtraFullscreen) return;
            // Reasserted after layout because template and toolbar elements may be rebuilt and
            // shown again while the window restyles.
            SetTabHeaderVisibility(Visibility.Collapsed);
            foreach (var s in StripTabs)
                if (s.Toolbar != null) s.Toolbar.Visibility = Visibility.Collapsed;
            SetPlaceholderToolbars(Visibility.Collapsed);
            ReleaseNativeInputCapture();
            RefreshActiveSessionDisplayNow(forceEngineResize: true);
        }, DispatcherPriority.Render);
    }

    private void ExitExtraFullscreen()
    {
        if (!_isExtraFullscreen) return;
        _isExtraFullscreen = false;
        // The hold is cleared before asking the page to leave full screen, so that call can't act
        // on the hold again.
        var hold = _webFullScreenHold;
        _webFullScreenHold = null;
        (hold?.Tab as ConnectionTabState)?.WebTab?.ExitPageFullScreen();
        PreviewKeyDown -= FsExtra_KeyDown;
        StateChanged -= FsExtra_StateChanged;
        FsActivationSource()?.RemoveHook(FsExtra_WndProc);
        CloseFsTrigger();
        if (_fsBarWin != null) { _fsBarWin.Close(); _fsBarWin = null; }
        _fsBarShown = false;

        SidebarColumn.Width = _restoreSidebarWidth.Value > 0 ? _restoreSidebarWidth : new GridLength(300);
        MainMenu.Visibility = Visibility.Visible;
        StatusBar.Visibility = Visibility.Visible;
        SetTabHeaderVisibility(Visibility.Visible);
        foreach (var s in StripTabs)
            if (s.Toolbar != null) s.Toolbar.Visibility = Visibility.Visible;
        SetPlaceholderToolbars(Visibility.Visible);
        var wc = WindowChrome.GetWindowChrome(this);
        if (wc != null) _immersiveChrome.On(wc);

        Topmost = _restoreTopmost;
        WindowStyle = _restoreWindowStyle;
        ResizeMode = _restoreResizeMode;
        WindowState = _restoreWindowState;
        // Bounds are restored only for a window that was Normal; a maximized one takes its size
        // from the window state.
        if (_restoreWindowState == WindowState.Normal && _restoreBounds.Width > 0)
        {
            Left = _restoreBounds.X; Top = _restoreBounds.Y;
            Width = _restoreBounds.Width; Height = _restoreBounds.Height;
        }
        RefreshActiveSessionDisplay();
        // Re-fit once the window has fully returned so the surface lands clean.
        Dispatcher.InvokeAsync(() => RefreshActiveSessionDisplayNow(forceEngineResize: true), DispatcherPriority.Render);
    }

    private void SetTabHeaderVisibility(Visibility v)
    {
        // The tab header host lives inside the control's template.
        ConnectionTabsCtrl.ApplyTemplate();
        if (ConnectionTabsCtrl.Template?.FindName("TabHeaderHost", ConnectionTabsCtrl) is FrameworkElement head)
            head.Visibility = v;
    }

    private void ApplyFullMonitorBounds()
    {
        // A maximized window is capped at the work area, so size to the FULL monitor bounds
        // instead, taskbar strip included. The screen rect is in device pixels.
        var mon = WF.Screen.FromHandle(new WindowInteropHelper(this).Handle).Bounds;
        // A scale of 1 is kept when no composition target exists yet.
        double dx = 1, dy = 1;
        // Device-pixel bounds are divided by the DPI scale, e.g. a 3840-pixel-wide monitor at 200%
        // gives a width of 1920 units.
        if (PresentationSource.FromVisual(this) is { CompositionTarget: { } ct })
        { dx = ct.TransformToDevice.M11; dy = ct.TransformToDevice.M22; }
        Left = mon.Left / dx;
        Top = mon.Top / dy;
        Width = mon.Width / dx;
        Height = mon.Height / dy;
    }

    private void FsExtra_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11) { ExitExtraFullscreen(); e.Handled = true; }
    }

    // Another app in front or the window minimized → no overlays; otherwise the trigger is
    // enabled and a pinned bar is shown.
    public static (bool TriggerEnabled, bool? BarTarget) FsOverlays(bool otherAppInFront, bool minimized, bool pinned)
    {
        // Hidden overlays: the trigger is disabled and the bar forced down.
        if (otherAppInFront || minimized) return (false, false);
        // An unpinned bar gets a null target, leaving its visibility to the hover logic.
        return (true, pinned ? true : null);
    }

    private void ApplyFsOverlays()
    {
        if (!_isExtraFullscreen) return;
        bool minimized = WindowState == WindowState.Minimized;
        bool? front = ThemeManager.OtherAppInFrontOf(this);
        // Act only on a known occlusion state: an unknown read while not minimized changes nothing.
        if (front == null && !minimized) return;
        var (triggerEnabled, barTarget) = FsOverlays(front == true, minimized, _fsBarPinned);
        if (_fsTriggerWin != null)
        {
            if (triggerEnabled)
            {
                if (!_fsTriggerWin.IsVisible) _fsTriggerWin.Show();
            }
            else
            {
                _fsDwell?.Stop();
                _fsTriggerWin.Hide();
            }
        }
        if (barTarget == true) ShowFsBar();
        else if (barTarget == false) HideFsBar();
        else if (_fsBarWin?.IsVisible == true && !_fsBarShown) HideFsBar();
    }

    private void FsExtra_StateChanged(object sender, EventArgs e) => ApplyFsOverlays();

    private HwndSource FsActivationSource() => PresentationSource.FromVisual(this) as HwndSource;

    private nint FsExtra_WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_ACTIVATEAPP && _isExtraFullscreen)
            Dispatcher.BeginInvoke(new Action(ApplyFsOverlays), DispatcherPriority.Input);
        return nint.Zero;
    }

    private (WF.Screen, double, double) FsMonitor()
    {
        var screen = WF.Screen.FromHandle(new WindowInteropHelper(this).Handle);
        double dx = 1, dy = 1;
        if (PresentationSource.FromVisual(this) is { CompositionTarget: { } ct })
        { dx = ct.TransformToDevice.M11; dy = ct.TransformToDevice.M22; }
        return (screen, dx, dy);
    }
}
