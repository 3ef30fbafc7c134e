/*
 * Manages the "connecting" placeholder tabs shown while a connection dials, covers a session's
 * content with a connecting card until it is ready, and moves session tabs between the main tab
 * strip and separate session windows. ShowConnectingPlaceholder builds a placeholder tab, and
 * PlaceholderToolbar builds its toolbar. CloseConnectingPlaceholder marks the placeholder closed
 * and removes its tab, which makes the ThisDialOver predicate report the dial as over. DetachTab
 * moves a tab's content into a SessionWindow, and ReturnTab moves it back. Both raise
 * _quietTabSwap only while the strip is being changed, then refresh the toolbar, the panels and
 * keyboard focus.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.ViewModels;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using Path = System.IO.Path;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    // True once this dial no longer owns its result: the window has closed, or the
    // dial's own placeholder was closed without being taken over.
    private System.Func<bool> ThisDialOver(Client c)
    {
        // DialPlaceholder.Value is read once, when the predicate is built, not on each call. If it
        // is null, the property pattern fails and only _windowClosed can end the dial.
        var p = DialPlaceholder.Value;
        return () => _windowClosed || (p is { Closed: true, Taken: false } && SameConnection(p.Client, c));
    }

    /// <summary>
    /// Compares by reference, so the pane dial ends as soon as the tab's second pane is replaced by
    /// another pane or cleared.
    /// </summary>
    private bool PaneDialOver(ConnectionTabState state, SecondPane pane)
    {
        return _windowClosed || state.Second != pane;
    }

    private void EndDialsForGood()
    {
        // After this, every predicate from ThisDialOver and PaneDialOver returns true. The
        // placeholder tabs themselves are not removed here, only marked closed and their delay
        // timers stopped.
        _windowClosed = true;
        foreach (var placeholder in _connectingPlaceholders)
        {
            placeholder.Closed = true;
            placeholder.Delay?.Stop();
        }
    }

    private void ShowConnectingPlaceholder(ConnectingPlaceholder p)
    {
        // A placeholder that already has a window gets no tab, so this call does nothing for it.
        if (p.Window != null)
            return;

        var c = p.Client;
        // Header children go in the order close button, dot, badge, name. The close button is
        // docked right, and with LastChildFill the name, added last, takes the remaining width.
        var closeBtn = new Button
        {
            Style = (Style)Application.Current.FindResource("TabCloseBtn")
        };
        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Fill = new SolidColorBrush(MediaColor.FromRgb(246, 183, 60)),
            ToolTip = LocalizationService.T("Connecting...")
        };
        var title = ThemeResource.Bind(new TextBlock
        {
            Text = c.Name,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = c.Name
        }, TextBlock.ForegroundProperty, "Brush.TextPrimary");

        var header = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(closeBtn, Dock.Right);
        header.Children.Add(closeBtn);
        header.Children.Add(dot);
        header.Children.Add(TypeBadge(c.GlyphType, new Thickness(0, 0, 6, 0)));
        // The 6-pixel right margin moves from the title to the NameWithMark wrapper, so the title
        // itself sits flush against the connection mark.
        title.Margin = new Thickness(0);
        var name = new NameWithMark
        {
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Children.Add(title);
        name.Children.Add(ConnectionMark.For(c, 14));
        header.Children.Add(name);

        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Row 0 is Auto and holds the toolbar. The StageCard goes in the star row 1 and fills the
        // rest of the tab.
        var toolbar = PlaceholderToolbar(p);
        var card = new StageCard
        {
            Text = LocalizationService.T("Connecting..."),
            Visibility = Visibility.Visible
        };
        Grid.SetRow(card, 1);
        body.Children.Add(toolbar);
        body.Children.Add(card);

        var tab = new TabItem
        {
            Header = header,
            Content = body,
            Style = (Style)Application.Current.FindResource("TerminalTabItem"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        TabAutomationName.FollowTitle(tab, title);
        // The close button, the middle click and the toolbar's Disconnect button all go through
        // CloseConnectingPlaceholder, so each marks the placeholder Closed before removing the
        // tab.
        closeBtn.Click += (_, _) => CloseConnectingPlaceholder(p);
        OnMiddleClick(tab, () => CloseConnectingPlaceholder(p));

        p.TabItem = tab;
        // The previous selection is captured before the new tab is added and selected, so
        // RemoveConnectingPlaceholderTab can restore it.
        p.SelectedBefore = ConnectionTabsCtrl.SelectedItem;
        ConnectionTabsCtrl.Items.Add(tab);
        ConnectionTabsCtrl.SelectedItem = tab;
        UpdatePanels(false);
    }

    /// <summary>
    /// Mirrors a session toolbar while the connection is pending. Reconnect and the AI toggle are
    /// shown but cannot be hit-tested or focused. Full Window, Full Screen, Disconnect and Minimize
    /// are live. The priority numbers are passed unchanged to AddToolbarButton.
    /// </summary>
    private Border PlaceholderToolbar(ConnectingPlaceholder p)
    {
        var c = p.Client;
        var btnStyle = (Style)Application.Current.FindResource("TerminalDarkBtn");
        var panel = new OverflowToolbarPanel();
        panel.MoreButton.Style = btnStyle;
        panel.MoreButton.ToolTip = LocalizationService.T("More options");
        AutomationProperties.SetName(panel.MoreButton, LocalizationService.T("More options"));

        void Add(FrameworkElement item, int priority, string? icon) => AddToolbarButton(panel, item, priority, icon);

        Add(new Button
        {
            Content = LocalizationService.T("Reconnect"),
            Style = btnStyle,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = LocalizationService.T("Reconnect this session"),
            IsHitTestVisible = false,
            Focusable = false
        }, 10, "refresh");

        if (PlaceholderShowsRdpAi(c))
        {
            Add(new ToggleButton
            {
                Content = LocalizationService.T("AI assistant"),
                Style = (Style)Application.Current.FindResource("TerminalToggleBtn"),
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = LocalizationService.T("Show or hide the RDP visual AI assistant"),
                IsHitTestVisible = false,
                Focusable = false,
                Visibility = SettingsService.Load().AiAssistantEnabled ? Visibility.Visible : Visibility.Collapsed
            }, 9, "spark");
        }

        var fullWindowBtn = new Button
        {
            Content = _isFullscreen ? LocalizationService.T("Exit Full Window") : LocalizationService.T("Full Window"),
            Style = btnStyle,
            Margin = new Thickness(0, 0, 8, 0)
        };
        fullWindowBtn.Click += Fullscreen_Click;
        Add(fullWindowBtn, 6, "full-window");

        var fullScreenBtn = new Button
        {
            Content = LocalizationService.T("Full Screen"),
            Style = btnStyle,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = LocalizationService.T("True full screen — press F11 to exit")
        };
        fullScreenBtn.Click += ExtraFullscreen_Click;
        Add(fullScreenBtn, 5, "full-screen");

        var disconnectBtn = new Button
        {
            Content = LocalizationService.T("Disconnect"),
            Style = (Style)Application.Current.FindResource("TerminalDisconnectBtn")
        };
        disconnectBtn.Click += (_, _) => CloseConnectingPlaceholder(p);
        Add(disconnectBtn, int.MaxValue, null);

        var minimizeBtn = new Button
        {
            Content = Glyph("win-min", 10, "Brush.TextPrimary"),
            Style = btnStyle,
            Margin = new Thickness(8, 0, 0, 0),
            Visibility = _isFullscreen ? Visibility.Visible : Visibility.Collapsed,
            ToolTip = LocalizationService.T("Minimize")
        };
        minimizeBtn.Click += (_, _) => WindowState = WindowState.Minimized;
        Add(minimizeBtn, int.MaxValue, null);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);
        // The caption goes in the Auto column 0, and the overflow panel takes the star column 1.
        grid.Children.Add(SessionToolbarCaption(c));

        var frame = SessionToolbarFrame(grid);
        p.Toolbar = frame;
        p.FullscreenButton = fullWindowBtn;
        p.MinimizeButton = minimizeBtn;
        return frame;
    }

    private bool PlaceholderShowsRdpAi(Client c)
    {
        // All five checks must pass. For example, with _vm.Db null, the PAM check (null != true)
        // passes but AiEnabledForCurrentUser falls back to false, so the assistant toggle is left
        // out. A non-"rdp" type or an engine other than "renlania" also leaves it out.
        return string.Equals(c.Type, "rdp", System.StringComparison.OrdinalIgnoreCase)
            && RenlaNiaControl.IsAvailable
            && string.Equals(c.Rdp.Engine, "renlania", System.StringComparison.OrdinalIgnoreCase)
            && _vm.Db?.IsPamGateway != true
            && (_vm.Db?.AiEnabledForCurrentUser() ?? false);
    }

    private void SetPlaceholderToolbars(Visibility visibility)
    {
        foreach (var placeholder in _connectingPlaceholders)
        {
            // Placeholders whose toolbar has not been built yet are skipped.
            if (placeholder.Toolbar != null)
                placeholder.Toolbar.Visibility = visibility;
        }
    }

    private void CloseConnectingPlaceholder(ConnectingPlaceholder p)
    {
        // Closed is set before the tab goes, so any dial predicate checked during removal already
        // sees the placeholder as closed.
        p.Closed = true;
        p.Delay?.Stop();
        RemoveConnectingPlaceholderTab(p);
    }

    private void RemoveConnectingPlaceholderTab(ConnectingPlaceholder p)
    {
        var tab = p.TabItem;
        if (tab == null)
            return;
        // TabItem is cleared before the membership check, so a second call for the same
        // placeholder returns at the null test.
        p.TabItem = null;
        if (!ConnectionTabsCtrl.Items.Contains(tab))
            return;

        bool wasSelected = ConnectionTabsCtrl.SelectedItem == tab;
        ConnectionTabsCtrl.Items.Remove(tab);
        // Selection goes back to the previous tab only if the placeholder tab was selected and not
        // taken over. It is restored only if that earlier tab is still in the strip; otherwise the
        // control's own choice stands. A taken placeholder leaves the selection alone.
        if (wasSelected && !p.Taken)
        {
            var before = p.SelectedBefore;
            if (before != null && ConnectionTabsCtrl.Items.Contains(before))
                ConnectionTabsCtrl.SelectedItem = before;
        }
        UpdatePanels(false);
    }

    private static void AddConnectingCard(ConnectionTabState state, Grid splitHost, FrameworkElement content, FrameworkElement body)
    {
        // ConnectingCardRules decides from the content's runtime type. With ConnectingCover.None,
        // no card is added and state.ConnectingCard stays as it was.
        var cover = ConnectingCardRules.For(content.GetType());
        if (cover == ConnectingCover.None)
            return;

        var card = new StageCard
        {
            Text = LocalizationService.T("Connecting..."),
            Visibility = Visibility.Visible
        };
        // A z-index of 2 puts the card above sibling children in splitHost that have a lower
        // z-index.
        Panel.SetZIndex(card, 2);
        splitHost.Children.Add(card);
        state.ConnectingCard = card;
        if (cover == ConnectingCover.CardOverHiddenNative)
        {
            // Hidden rather than Collapsed keeps the body's layout size. The flag records that
            // this code hid it, so EndConnectingCard knows to show it again.
            body.Visibility = Visibility.Hidden;
            state.ConnectingHidBody = true;
        }
    }

    private void EndConnectingCard(ConnectionTabState state)
    {
        var card = state.ConnectingCard;
        if (card == null)
            return;
        // The card is removed from whichever Panel holds it, so this works even if it is no longer
        // in the original splitHost.
        state.ConnectingCard = null;
        (card.Parent as Panel)?.Children.Remove(card);
        if (!state.ConnectingHidBody)
            return;

        state.ConnectingHidBody = false;
        var body = state.Body;
        // The body is made visible only if it is still Hidden. A body whose visibility was changed
        // elsewhere in the meantime is left as it is.
        if (body == null || body.Visibility != Visibility.Hidden)
            return;
        body.Visibility = Visibility.Visible;
        // Focus goes to the terminal only when its session is the front, active one and the
        // keyboard is not in a text box, so typing in another field is not interrupted.
        if (SessionInFrontAndActive(state) && Keyboard.FocusedElement is not TextBoxBase)
            state.Terminal?.FocusTerminal();
    }

    private Window WindowOf(ConnectionTabState state)
    {
        if (!state.IsDetached)
            return this;
        return state.Window;
    }

    private ConnectionTabState? StateOfWindow(SessionWindow window)
    {
        // Returns null when no tab's SessionWindow matches.
        return _tabs.FirstOrDefault(t => t.Window == window);
    }

    /// <summary>
    /// Lazily filtered: each enumeration reflects the current _tabs and detach states.
    /// </summary>
    private System.Collections.Generic.IEnumerable<ConnectionTabState> StripTabs => _tabs.Where(t => !t.IsDetached);

    private ConnectionTabState? OpenSessionOf(Client sel)
    {
        // A tab still in the strip wins over a detached one for the same client id. If neither
        // exists, null is returned.
        return StripTabs.Where(t => t.Client.Id == sel.Id).FirstOrDefault()
            ?? _tabs.FirstOrDefault(t => t.Client.Id == sel.Id);
    }

    private void ShowTab(ConnectionTabState state)
    {
        if (state.IsDetached)
        {
            state.Window.BringToFront();
            return;
        }
        ConnectionTabsCtrl.SelectedItem = state.TabItem;
    }

    private bool SessionOnScreen(ConnectionTabState state)
    {
        // A strip tab is on screen only when it is the active tab. A detached one is judged by
        // TabOnScreen.
        if (!state.IsDetached)
            return ActiveTabState == state;
        return TabOnScreen(state);
    }

    private bool SessionInFrontAndActive(ConnectionTabState state)
    {
        if (!state.IsDetached)
            return ConnectionTabsCtrl.SelectedItem == state.TabItem && IsActive;
        return state.Window.IsActive;
    }

    private void ShowMainWindow()
    {
        // Deferred to ContextIdle, then restores a minimized window before activating it.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new System.Action(() =>
        {
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }));
    }

    private void ApplyToolbarForPlace(ConnectionTabState state)
    {
        bool detached = state.IsDetached;
        if (state.FullscreenButton != null)
        {
            // A detached session never shows Full Window, and gets the same label refresh as strip
            // tabs.
            state.FullscreenButton.Visibility = detached ? Visibility.Collapsed : Visibility.Visible;
            state.FullscreenButton.Content = _isFullscreen
                ? LocalizationService.T("Exit Full Window")
                : LocalizationService.T("Full Window");
        }
        if (state.MinimizeButton != null)
            state.MinimizeButton.Visibility = !detached && _isFullscreen ? Visibility.Visible : Visibility.Collapsed;
        if (state.Toolbar != null)
            state.Toolbar.Visibility = !detached && _isExtraFullscreen ? Visibility.Collapsed : Visibility.Visible;
    }

    private bool OverlayOwnsKey(ConnectionTabState st, KeyEventArgs e)
    {
        return OverlayOwnsKey(st, e, this);
    }

    private void SessionWindowHotkeys(ConnectionTabState st, KeyEventArgs e)
    {
        // Only the Control bit is tested, so extra modifiers do not block a match. For example,
        // Ctrl+Shift+W also closes the tab.
        if (e.Handled || !SettingsService.Load().HotkeysEnabled)
            return;
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
            return;

        switch (e.Key)
        {
            case Key.L:
                var web = st.WebTab;
                // Ctrl+L is left unhandled when the web tab has focus or the key came from inside
                // it, so the page receives it. Otherwise the vault locks with this session's
                // window as the owner.
                if (web != null && (web.IsKeyboardFocusWithin || IsInside(e.OriginalSource as DependencyObject, web)))
                    return;
                e.Handled = true;
                LockVaultNow(WindowOf(st));
                break;
            case Key.W:
                e.Handled = true;
                CloseTabAsked(st, null);
                break;
        }
    }

    private static (string Kind, string Engine, bool Pam) DetachKindOf(ConnectionTabState state)
    {
        // The checks run in order and the first non-null view wins. For example, an SFTP file tab
        // on a client of type "SSH" returns ("files", "ssh", false). A null Type becomes "", and a
        // state with no recognized view returns all empty.
        string type = (state.Client.Type ?? "").ToLowerInvariant();
        if (state.WebTab != null)
            return ("web", "", state.WebTab.Pam != null);
        if (state.SftpFileTab != null)
            return ("files", type, false);
        if (state.ArdTab != null)
            return ("ard", "", false);
        if (state.VncTab != null)
            return ("vnc", "", false);
        if (state.RdpSession is RenlaNiaControl)
            return ("rdp", "renlania", false);
        if (state.RdpSession is RdpControl)
            return ("rdp", "mstsc-ax", false);
        if (state.Terminal != null)
            return ("terminal", type, false);
        return ("", "", false);
    }

    private bool CanDetachTab(ConnectionTabState state)
    {
        // Tabs already gone, already detached or being auto-replaced are refused before
        // DetachRules is consulted.
        if (!_tabs.Contains(state) || state.IsDetached || state.AutoReplacing)
            return false;

        var (kind, engine, pam) = DetachKindOf(state);
        // Any status other than Connected or Disconnected counts as Connecting for DetachRules.
        var status = state.BarStatus switch
        {
            TabStatus.Connected => DetachTabStatus.Connected,
            TabStatus.Disconnected => DetachTabStatus.Disconnected,
            _ => DetachTabStatus.Connecting
        };
        return DetachRules.CanDetach(kind, engine, status, state.TabItem == _homeTab, pam);
    }

    private void AddDetachMenuItem(ContextMenu menu, ConnectionTabState state)
    {
        var item = new MenuItem
        {
            Header = LocalizationService.T("Detach window"),
            Visibility = Visibility.Collapsed
        };
        item.Click += (_, _) => DetachTab(state);
        menu.Items.Add(item);
        // Visibility and header are recomputed on every open, so the item follows the tab's
        // current status and language.
        menu.Opened += (_, _) =>
        {
            item.Header = LocalizationService.T("Detach window");
            item.Visibility = CanDetachTab(state) ? Visibility.Visible : Visibility.Collapsed;
        };
    }

    private void DetachTab(ConnectionTabState state, ScreenPoint? dropAt = null)
    {
        if (!CanDetachTab(state))
            return;
        if (state.TabItem.Content is not FrameworkElement)
            return;

        var existing = state.Window;
        // A closed-for-good window is replaced. A window left hidden by ReturnTab is reused with
        // its existing placement.
        var window = existing != null && !existing.IsClosedForGood ? existing : NewSessionWindow(state);
        state.Window = window;
        // A drop point is applied both before Show and again after it.
        if (dropAt is { } firstPlace)
            window.PlaceTopLeftAt(firstPlace);

        _quietTabSwap = true;
        FrameworkElement? content;
        // The flag is cleared in finally, so it cannot stay set if TakeOut throws.
        try
        {
            content = SessionTabMove.TakeOut(ConnectionTabsCtrl, state.TabItem);
        }
        finally
        {
            _quietTabSwap = false;
        }
        // If no content comes out of the strip, the move stops here and the window is not shown.
        if (content == null)
            return;

        window.Put(content);
        ApplyToolbarForPlace(state);
        RefreshSessionWindowLine(state);
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Show();
        if (dropAt is { } place)
            window.PlaceTopLeftAt(place);
        window.Activate();
        AfterStripChanged();
        UpdateBroadcastBanner();
        // Focus is moved after the window is shown, through the dispatcher, and is not limited to
        // an empty focus.
        FocusMovedSession(state, false);
        AppLog.Write("detach", $"'{state.Client.Name}' ({DetachKindOf(state).Kind}) moved into its own window");
    }

    private void ReturnTab(ConnectionTabState state, int? at = null, (string, bool)? placeBeforeDrag = null, bool rememberPlace = true)
    {
        var window = state.Window;
        if (window == null || window.Session == null)
            return;

        // Leaves full screen before the placement is saved, so the saved placement comes from the
        // window after it leaves full screen.
        window.ExitFullScreen();
        if (rememberPlace)
            RememberSessionWindowPlacement(state, window, placeBeforeDrag);

        var content = window.Take();
        // If nothing is taken out of the window, or the tab was closed meanwhile, the window is
        // only hidden and the strip is not touched.
        if (content == null || !_tabs.Contains(state))
        {
            window.Hide();
            return;
        }

        _quietTabSwap = true;
        try
        {
            SessionTabMove.PutBack(ConnectionTabsCtrl, state.TabItem, content, at);
            // Re-sorting after PutBack keeps pinned tabs in order, even when a drop index `at` is
            // given.
            ResortPinnedTabs();
        }
        finally
        {
            _quietTabSwap = false;
        }

        ApplyToolbarForPlace(state);
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        FocusManager.SetFocusedElement(this, state.TabItem);
        Activate();
        // The tab is selected only if PutBack did not already select it, and under the quiet flag
        // like the move itself.
        if (ConnectionTabsCtrl.SelectedItem != state.TabItem && ConnectionTabsCtrl.Items.Contains(state.TabItem))
        {
            _quietTabSwap = true;
            try
            {
                ConnectionTabsCtrl.SelectedItem = state.TabItem;
            }
            finally
            {
                _quietTabSwap = false;
            }
        }
        // The window is hidden, not closed, so the next DetachTab can reuse it.
        window.Hide();
        AfterStripChanged();
        FocusMovedSession(state, false);
        AppLog.Write("detach", "'" + state.Client.Name + "' back in the main window");
    }

    private void AfterStripChanged()
    {
        // The full-screen bar is rebuilt and a stale welcome page is refreshed only while their
        // views are showing. The panels, status bar and viewed tab are always updated.
        if (_isExtraFullscreen)
            RebuildFsBar();
        if (_welcomeStale && ConnectionTabsCtrl.SelectedItem == _homeTab)
            RefreshWelcome();
        UpdatePanels(false);
        UpdateStatusBar();
        UpdateViewedTab();
    }

    private void FocusMovedSession(ConnectionTabState state, bool onlyIfNothingFocused = false)
    {
        // Runs at Input priority, after the move has settled. It bails out if the tab was closed,
        // or if it is the tab currently being dragged.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(() =>
        {
            if (!_tabs.Contains(state))
                return;
            if (_tabDragActive && _tabDragItem == state.TabItem)
                return;
            // With onlyIfNothingFocused, existing focus inside the session's window, or native
            // terminal focus, is left alone.
            if (onlyIfNothingFocused
                && (WindowOf(state).IsKeyboardFocusWithin || (state.Terminal?.HasNativeFocus() ?? false)))
                return;
            FocusSessionContent(state);
            state.RdpSession?.RefreshDisplay();
        }));
    }

    private void FocusSessionContent(ConnectionTabState state)
    {
        // The order of preference is a visible reconnect overlay (when its pane holds the tab),
        // then the terminal, the web page and the SFTP view. The first one present takes focus.
        var overlay = state.ReconnectOverlay;
        if (overlay != null && overlay.Visibility == Visibility.Visible && PaneHoldsTheTab(state.Second))
        {
            overlay.Focus();
            return;
        }
        if (state.Terminal != null)
        {
            state.Terminal.FocusTerminal();
            return;
        }
        if (state.WebTab != null)
        {
            state.WebTab.FocusPage();
            return;
        }
        state.SftpFileTab?.FocusOnShow();
    }
}
