/*
 * Runs a full-screen overlay toolbar for this window. It uses two owned, topmost windows: a bar
 * across the top of the monitor, which starts hidden, and a nearly invisible trigger strip. The
 * trigger shows the bar when clicked or when the mouse rests on it for FsBarDwellMs. The bar's
 * content is rebuilt from scratch whenever tab state changes. A tab drag reorders a private
 * working list, _fsOrder, while it runs and moves the TabItem in ConnectionTabsCtrl only on
 * release. Whether leaving the bar hides it depends on the pinned, menu-open and drag flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalManager.Services;
using static TerminalManager.Localization.LocalizationService;

namespace TerminalManager.Views;

public partial class MainWindow
{
    private void CreateFsBar()
    {
        // The monitor bounds are in pixels and are divided by dpiX/dpiY to get WPF units; for
        // example, a width of 2560 with dpiX 1.25 gives a bar Width of 2048.
        var (scr, dpiX, dpiY) = FsMonitor();
        var b = scr.Bounds;
        _fsBarWin = new Window {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, ShowActivated = false, Topmost = true, Owner = this,
            Left = b.Left / dpiX, Top = b.Top / dpiY,
            Width = b.Width / dpiX, Height = 42,
            Content = BuildFsBarContent(),
        };
        // During a drag the bar window holds mouse capture, so moves are handled at window level
        // rather than per tab.
        _fsBarWin.PreviewMouseMove += FsTabDrag_Move;
        _fsBarWin.PreviewMouseLeftButtonUp += (_, _) => { FsTabDrag_End(); HideFsBarIfLeft(); };
        _fsBarWin.MouseLeave += FsBar_Leave;
        // Capture is also lost when flyouts open and close, so the drag is ended here only if a
        // drag was actually under way.
        _fsBarWin.LostMouseCapture += (_, _) =>
        {
            if (_fsDragActive) { FsTabDrag_End(); HideFsBarIfLeft(); }
        };
        // The bar is created hidden; only ShowFsBar reveals it.
        _fsBarShown = false;
        // re-place once the real DPI is known; skip while ThemeManager is placing
        var barWin = _fsBarWin;
        // The closure keeps the raw pixel bounds, so re-placing after a DPI change does not depend
        // on the dpi values read at creation.
        Action placeBar = () => ThemeManager.PlaceInPixels(
            barWin, b.Left, b.Top, b.Width, 42);
        placeBar();
        // BeginInvoke queues the re-placement to run after the DpiChanged handler has returned.
        _fsBarWin.DpiChanged += (_, _) =>
        {
            if (!ThemeManager.Placing)
                Dispatcher.BeginInvoke(placeBar);
        };

        // FsTriggerRect takes the bar's WPF-unit origin and width and returns the trigger strip's
        // rectangle in the same units.
        var (tl, tt, tw, th) = FsTriggerRect(b.Left / dpiX, b.Top / dpiY, b.Width / dpiX);
        // An alpha of 1 rather than 0 keeps the layered window hit-testable for mouse events while
        // it is practically invisible.
        _fsTriggerWin = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true, Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 0, 0, 0)),
            ShowInTaskbar = false, ShowActivated = false, Focusable = false, Topmost = true, Owner = this,
            Left = tl, Top = tt, Width = tw, Height = th,
        };
        _fsTriggerWin.MouseEnter += FsTrigger_Enter;
        _fsTriggerWin.MouseLeave += FsTrigger_Leave;
        // No-activate is applied at SourceInitialized because the native window handle exists only
        // from then on.
        _fsTriggerWin.SourceInitialized += (_, _) => ThemeManager.SetNoActivate(_fsTriggerWin);
        // A click shows the bar at once and cancels any pending dwell.
        _fsTriggerWin.MouseLeftButtonDown += (_, _) =>
        {
            _fsDwell?.Stop();
            if (_isExtraFullscreen) ShowFsBar();
        };
        var trigger = _fsTriggerWin;
        // Left and width are turned back into pixels by multiplying and rounding; for example, tl
        // 100 at dpiX 1.5 gives 150.
        Action placeTrigger = () => ThemeManager.PlaceInPixels(
            trigger, (int)Math.Round(tl * dpiX), b.Top, (int)Math.Round(tw * dpiX), th);
        placeTrigger();
        _fsTriggerWin.DpiChanged += (_, _) =>
        {
            if (!ThemeManager.Placing)
                Dispatcher.BeginInvoke(placeTrigger);
        };
        // Only the trigger is shown here; the bar waits for hover or click.
        _fsTriggerWin.Show();
    }

    /// <summary>Width of the F11 overlay bar: 70% of the screen, capped at
    /// 1300, not below the two-column home-list breakpoint and never wider
    /// than the screen.</summary>
    public static double FsBarWidth(double screenWidth)
        => Math.Min(screenWidth, Math.Max(HomeListsTwoColumnMin,
                                          Math.Min(screenWidth * 0.7, 1300)));

    /// <summary>Close the F11 trigger window and release its dwell timer.</summary>
    private void CloseFsTrigger()
    {
        // Unhooking Tick and nulling the field makes FsTrigger_Enter build a fresh timer next
        // time.
        if (_fsDwell != null) { _fsDwell.Stop(); _fsDwell.Tick -= FsDwell_Tick; _fsDwell = null; }
        if (_fsTriggerWin != null)
        {
            // Any exception from Close is swallowed, and the field is cleared either way.
            try { _fsTriggerWin.Close(); } catch { }
            _fsTriggerWin = null;
        }
        // Resetting the flag stops a stale open-menu state from holding a later bar open.
        _fsMenuOpen = false;
    }

    private void FsTrigger_Enter(object sender, MouseEventArgs e)
    {
        // No countdown is needed when the bar is already visible or has not been created.
        if (_fsBarShown || _fsBarWin == null) return;
        if (_fsDwell == null)
        {
            // The timer is created lazily once and then reused across hovers.
            _fsDwell = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FsBarDwellMs) };
            _fsDwell.Tick += FsDwell_Tick;
        }
        // Stop before Start restarts the countdown, so every entry waits the full interval.
        _fsDwell.Stop(); _fsDwell.Start();
    }

    /// <summary>
    /// Leaving the trigger before the tick cancels the pending show.
    /// </summary>
    private void FsTrigger_Leave(object sender, MouseEventArgs e) => _fsDwell?.Stop();

    /// <summary>
    /// Acts as a one-shot: it stops itself, and shows the bar only if extra fullscreen is still on.
    /// </summary>
    private void FsDwell_Tick(object sender, EventArgs e)
    {
        _fsDwell?.Stop();
        if (_isExtraFullscreen) ShowFsBar();
    }

    private void FsBar_Leave(object sender, MouseEventArgs e)
    {
        if (FsBarHidesOnLeave(_fsBarPinned, _fsMenuOpen, _fsDragActive))
            HideFsBar();
    }

    /// <summary>Hide the bar once the mouse has really left it. Leaving a
    /// flyout (menu / tooltip / combo popup) fires bubbled LostMouseCapture and
    /// MouseLeave events; deferring checks whether the mouse is still over
    /// the bar and keeps it open if so.</summary>
    private void HideFsBarIfLeft()
    {
        // ContextIdle makes the check run after pending input and rendering, which is when flyout
        // leave events have settled.
        Dispatcher.BeginInvoke(() =>
        {
            // The flags are re-read here because they may have changed between queueing and
            // running.
            if (_fsBarWin == null || !_fsBarShown || !FsBarHidesOnLeave(_fsBarPinned, _fsMenuOpen, _fsDragActive))
                return;
            var p = Mouse.GetPosition(_fsBarWin);
            // Mouse position is relative to the bar, so any coordinate outside 0..ActualWidth or
            // 0..ActualHeight means the pointer is off it; for example, Y = -3 is above the bar.
            if (p.X < 0 || p.Y < 0 || p.X > _fsBarWin.ActualWidth || p.Y > _fsBarWin.ActualHeight)
                HideFsBar();
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Builds a right-docked button row and a scrollable tab strip that fills the remaining width,
    /// wrapped in a themed bottom-bordered Border.
    /// </summary>
    private FrameworkElement BuildFsBarContent()
    {
        // The active tab decides which strip entry is highlighted and whether the file buttons
        // appear.
        var active = ActiveTabState;
        var darkStyle = (Style)Application.Current.FindResource("TerminalDarkBtn");
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // SFTP / Files-panel buttons only when the tab has a files button
        var fb = active?.FilesButton;
        if (fb != null)
        {
            right.Children.Add(MakeFullscreenBarButton(TerminalManager.Localization.LocalizationService.T("SFTP Browser"), 12,
                TerminalManager.Localization.LocalizationService.T("Open the full SFTP browser in a new tab"), null, darkStyle, (_, _) => OpenSftpBrowserButton_Click(null, null)));
            // The tab's own FilesButton is passed as sender, so the toggle acts on that tab's
            // panel.
            right.Children.Add(MakeFullscreenBarButton(TerminalManager.Localization.LocalizationService.T("Files"), 12,
                TerminalManager.Localization.LocalizationService.T("Show or hide the files side panel"), null, darkStyle, (_, _) => ToggleBtn_Click(fb, null)));
        }
        right.Children.Add(MakeFullscreenBarButton(TerminalManager.Localization.LocalizationService.T("Exit Full Screen"), 12,
            TerminalManager.Localization.LocalizationService.T("Exit full screen (F11)"), null, darkStyle, (_, _) => ExitExtraFullscreen()));
        right.Children.Add(MakeFullscreenBarButton("−", 10, TerminalManager.Localization.LocalizationService.T("Minimize"), "win-min", darkStyle, (_, _) => WindowState = WindowState.Minimized));
        // The pin button is kept in a field, and its glyph reflects _fsBarPinned at build time; a
        // rebuild refreshes it.
        _fsPinBtn = MakeFullscreenBarButton("＋", 12, TerminalManager.Localization.LocalizationService.T("Keep toolbar visible"), _fsBarPinned ? "unpin" : "pin", darkStyle, (_, _) => ToggleFullscreenBarPin());
        right.Children.Add(_fsPinBtn);

        _fsTabsPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        // During a drag the working order is shown so tabs appear in their dragged positions;
        // otherwise the order follows the tab control.
        var order = (_fsDragActive && _fsOrder.Count > 0) ? _fsOrder : SessionOrderFromItems();
        foreach (var st in order)
            _fsTabsPanel.Children.Add(BuildFsTab(st, st == active));
        // The add button sits inside the tab panel, so it scrolls along with the tabs.
        var fsAdd = MakeFullscreenBarButton("＋", 12, TerminalManager.Localization.LocalizationService.T("Open connection"), "plus", darkStyle, (_, _) => NewTabButton_Click(null, null));
        fsAdd.Margin = new Thickness(4, 0, 0, 0);
        fsAdd.VerticalAlignment = VerticalAlignment.Center;
        _fsTabsPanel.Children.Add(fsAdd);
        var tabScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalAlignment = VerticalAlignment.Stretch, Content = _fsTabsPanel };

        // The right row is added first and docked, so the scroll viewer, as the last child, fills
        // the remaining space.
        DockPanel.SetDock(right, Dock.Right);
        var dp = new DockPanel { Margin = new Thickness(10, 0, 10, 0) };
        dp.Children.Add(right);
        dp.Children.Add(tabScroll);
        return ThemeResource.Bind(new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = dp,
        }, Border.BackgroundProperty, "Brush.Surface", Border.BorderBrushProperty, "Brush.Border");
    }

    /// <summary>
    /// Replacing Content discards the old elements and reassigns _fsTabsPanel and _fsPinBtn through
    /// BuildFsBarContent.
    /// </summary>
    private void RebuildFsBar()
    {
        if (_isExtraFullscreen && _fsBarWin != null)
            _fsBarWin.Content = BuildFsBarContent();
    }

    private void FsTabDrag_Move(object sender, MouseEventArgs e)
    {
        // Nothing happens unless a tab press has recorded a drag candidate.
        if (_fsDragState == null) return;
        // A move with the button already up means the release was missed, so the drag is ended
        // here.
        if (e.LeftButton != MouseButtonState.Pressed) { FsTabDrag_End(); return; }
        if (_fsBarWin == null || _fsTabsPanel == null) return;
        var pos = e.GetPosition(_fsBarWin);
        // A drag starts only after 8 units of horizontal travel; from a start of 100, X 105 is
        // ignored and X 109 begins the drag.
        if (!_fsDragActive && Math.Abs(pos.X - _fsDragStartX) < 8) return;
        // At drag start the mouse is captured so moves keep arriving outside the bar, and the
        // current order is snapshotted; a rebuild then dims the dragged tab.
        if (!_fsDragActive)
        {
            _fsDragActive = true;
            Mouse.OverrideCursor = Cursors.SizeAll;
            _fsBarWin.CaptureMouse();
            _fsOrder = SessionOrderFromItems();
            RebuildFsBar();
        }
        var target = FsTabStateUnderPoint(e.GetPosition(_fsTabsPanel));
        if (target == null || target == _fsDragState) return;
        // The dragged entry moves to the target's index; with [A,B,C] and A dragged over C, from 0
        // and to 2 give [B,C,A].
        int from = _fsOrder.IndexOf(_fsDragState), to = _fsOrder.IndexOf(target);
        if (from < 0 || to < 0 || from == to) return;
        _fsOrder.RemoveAt(from);
        _fsOrder.Insert(to, _fsDragState);
        // Each rebuild creates a new _fsTabsPanel, and the next hit test uses that new panel.
        RebuildFsBar();
    }

    /// <summary>
    /// Ends a drag and commits the working order to ConnectionTabsCtrl; with no drag active it only
    /// clears the drag state.
    /// </summary>
    private void FsTabDrag_End()
    {
        Mouse.OverrideCursor = null;
        bool wasActive = _fsDragActive;
        var dragged = _fsDragState;
        _fsDragActive = false;
        _fsDragState = null;
        // The move is committed only after a real drag, and only if the tab is still in the
        // control, since it may have been closed mid-drag.
        if (wasActive && dragged != null && _fsOrder.Count > 0 && ConnectionTabsCtrl.Items.Contains(dragged.TabItem))
        {
            // The item is removed first, so the neighbour indexes below refer to the list without
            // it.
            ConnectionTabsCtrl.Items.Remove(dragged.TabItem);
            int pos;
            // When the dragged tab comes first, it is inserted before its successor's item; a
            // missing index becomes 0 through Math.Max.
            if (_fsOrder.IndexOf(dragged) <= 0)
            {
                var successor = _fsOrder.FirstOrDefault(s => s != dragged);
                pos = successor != null ? Math.Max(0, ConnectionTabsCtrl.Items.IndexOf(successor.TabItem)) : ConnectionTabsCtrl.Items.Count;
            }
            else
                pos = ConnectionTabsCtrl.Items.IndexOf(_fsOrder[_fsOrder.IndexOf(dragged) - 1].TabItem) + 1;
            // Any position past the end falls back to appending.
            if (pos < 0 || pos > ConnectionTabsCtrl.Items.Count) pos = ConnectionTabsCtrl.Items.Count;
            ConnectionTabsCtrl.Items.Insert(pos, dragged.TabItem);
            ConnectionTabsCtrl.SelectedItem = dragged.TabItem;
        }
        _fsOrder = new List<ConnectionTabState>();
        // A rebuild after a real drag restores normal order and full opacity.
        if (wasActive) RebuildFsBar();
        // Releases the capture taken when the drag started.
        if (_fsBarWin?.IsMouseCaptured ?? false)
            _fsBarWin.ReleaseMouseCapture();
    }

    /// <summary>The tab state whose tab header lies under the (bar-local) point, or null.</summary>
    private ConnectionTabState? FsTabStateUnderPoint(Point p)
    {
        if (_fsTabsPanel == null) return null;
        var hit = VisualTreeHelper.HitTest(_fsTabsPanel, p)?.VisualHit;
        // Walks up from the hit visual to the tab Border, whose Tag is set to its state by
        // BuildFsTab.
        for (DependencyObject? d = hit; d != null; d = VisualTreeHelper.GetParent(d))
            if (d is FrameworkElement fe && fe.Tag is ConnectionTabState st)
                return st;
        return null;
    }

    private FrameworkElement BuildFsTab(ConnectionTabState st, bool active)
    {
        var c = st.Client;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (st.IsPinned)
        {
            var pin = Glyph("pin", 11, "Brush.Primary");
            pin.Margin = new Thickness(0, 0, 5, 0);
            panel.Children.Add(pin);
        }
        panel.Children.Add(TypeBadge(c?.GlyphType, new Thickness(0, 0, 7, 0)));
        // The label is Name, else Host, else "session", followed by RdpEngineSuffix.
        panel.Children.Add(new TextBlock
        {
            Text = (!string.IsNullOrWhiteSpace(c?.Name) ? c!.Name : (c?.Host ?? "session")) + RdpEngineSuffix(c),
            Foreground = active ? ThemeResource.Brush("Brush.TextPrimary") : ThemeResource.Brush("Brush.TextMuted"), FontSize = 12,
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
            MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (c != null)
        {
            var mark = TerminalManager.Controls.ConnectionMark.For(c, 14);
            mark.Margin = new Thickness(0, 0, 6, 0);
            panel.Children.Add(mark);
        }
        var close = new Button { Style = (Style)Application.Current.FindResource("TabCloseBtn") };
        close.Click += (_, _) => CloseTabAsked(st, RebuildFsBar);
        panel.Children.Add(close);

        // Tag lets FsTabStateUnderPoint map hits back to a state; the dragged tab is drawn at 0.55
        // opacity while a drag is active.
        var tab = new Border
        {
            CornerRadius = new CornerRadius(0),
            Background = active ? ThemeResource.Brush("Brush.Bg") : Brushes.Transparent,
            BorderBrush = active ? ThemeResource.Brush("Brush.Border") : Brushes.Transparent,
            BorderThickness = new Thickness(1, 1, 1, 0),
            Padding = new Thickness(11, 7, 8, 7), Margin = new Thickness(0, 4, 2, 0),
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Bottom,
            Tag = st,
            Opacity = (st == _fsDragState && _fsDragActive) ? 0.55 : 1.0,
            Child = panel,
        };
        // A press only records a drag candidate and start X; FsTabDrag_Move decides whether it
        // becomes a drag.
        tab.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _fsDragState = st;
            _fsDragStartX = e.GetPosition(_fsBarWin).X;
            _fsDragActive = false;
        };
        // A click without a drag selects the tab and rebuilds so the highlight moves.
        tab.MouseLeftButtonUp += (_, _) =>
        {
            if (!_fsDragActive) { ConnectionTabsCtrl.SelectedItem = st.TabItem; RebuildFsBar(); }
        };
        OnMiddleClick(tab, () => CloseTabAsked(st, RebuildFsBar));
        var miDup = new MenuItem { Header = T("Duplicate") };
        miDup.Click += async (_, _) => { await DuplicateTab(st, false); RebuildFsBar(); };
        // Duplicate-with-cwd is offered only for ssh clients, compared case-insensitively.
        var miDupPath = new MenuItem { Header = T("Duplicate with cwd"), Visibility = string.Equals(c?.Type, "ssh", StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed };
        miDupPath.Click += async (_, _) => { await DuplicateTab(st, true); RebuildFsBar(); };
        // Tabs with a PamAccountId offer no duplicate items at all.
        if (st.PamAccountId.HasValue) { miDup.Visibility = Visibility.Collapsed; miDupPath.Visibility = Visibility.Collapsed; }
        var miSave = new MenuItem { Header = T("Save as connection") };
        miSave.Click += async (_, _) => { await SaveQuickConnectAsConnection(st); RebuildFsBar(); };
        // Save-as is shown only when QuickConnectSaveAs.Offers accepts this client id against the
        // quick-connect ids.
        miSave.Visibility = c != null && QuickConnectSaveAs.Offers(c.Id, _quickConnectIds)
            ? Visibility.Visible : Visibility.Collapsed;
        var miReset = new MenuItem { Header = T("Reset"), ToolTip = T("Reconnect this session") };
        miReset.Click += (_, _) => { ReconnectTab(st, false, true); RebuildFsBar(); };
        var miPin = new MenuItem { Header = st.IsPinned ? T("Unpin") : T("Pin") };
        miPin.Click += (_, _) => { TogglePinTab(st); RebuildFsBar(); };
        var miClose = new MenuItem { Header = T("Close") };
        miClose.Click += (_, _) => CloseTabAsked(st, RebuildFsBar);
        var cm = new ContextMenu();
        cm.Items.Add(miDup); cm.Items.Add(miDupPath); cm.Items.Add(miSave); cm.Items.Add(miReset); cm.Items.Add(miPin);
        cm.Items.Add(new Separator()); cm.Items.Add(miClose);
        tab.ContextMenu = cm;
        // hold the bar open while a tab menu is showing; once the menu
        // closes, hide the bar if the mouse has left it
        cm.Opened += (_, _) => _fsMenuOpen = true;
        cm.Closed += (_, _) =>
        {
            _fsMenuOpen = false;
            // the flyout's bubbled MouseLeave/LostMouseCapture events land
            // after its close animation, so re-check there rather than now
            HideFsBarIfLeft();
        };
        return tab;
    }

    private void ShowFsBar()
    {
        // The bar is never shown while the main window is minimized.
        if (_fsBarWin == null || WindowState == WindowState.Minimized) return;
        // Topmost is reasserted after Show, and a deferred leave check hides the bar again if the
        // mouse is not over it.
        if (!_fsBarShown) { _fsBarWin.Show(); _fsBarWin.Topmost = true; _fsBarShown = true; HideFsBarIfLeft(); }
    }

    /// <summary>Hide the fullscreen-overlay bar (and its window).</summary>
    private void HideFsBar()
    {
        if (_fsBarWin == null) return;
        // Hide (not Close): the window is kept for reuse.
        _fsBarWin.Hide();
        _fsBarShown = false;
    }
}
