using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalManager.ViewModels;
using TerminalManager.Services;
using TerminalManager.Services.WinRm;
using TerminalManager.Models;
using TerminalManager.Controls;
using TerminalManager.Localization;

namespace TerminalManager.Views;

public partial class MainWindow
{
    private void CloseTab(ConnectionTabState state, bool replacing = false)
    {
        // Read before teardown, because the branches below depend on whether the tab was a
        // detached session.
        var wasDetachedSession = state.IsDetached;
        WebFullScreenEvent(WebTabRules.WebFsEvent.Close, state);
        // Reconnect bookkeeping is dropped first, so that disposing the link below does not start
        // an automatic reconnect for a tab that is going away.
        ForgetAutoReconnect(state, replacing);
        if (state.Second != null) CloseSecondPane(state);
        var ssh = state.SshSession;
        var ai = state.AiPanel;

        // The AI panel is torn down before the SSH session it sits on, and off the UI thread so a
        // slow teardown cannot hold up the close. The SSH session is disposed only after the
        // panel's teardown finishes or fails.
        if (ai != null && ssh != null) _ = DisposeAiPanelThenSshAsync(ai, ssh);
        else { ai?.Dispose(); ssh?.Dispose(); }
        state.SshSession = null;

        state.SftpPanel?.Dispose();
        state.SftpPanel = null;
        state.AiPanel = null;
        state.AiAgent = null;
        state.RdpAiAgent = null;
        state.Tap = null;            // the panel already disposed its own tap
        state.AiTerminal = null;

        state.TelnetSession?.Dispose();
        state.TelnetSession = null;
        state.SerialSession?.Dispose();
        state.SerialSession = null;

        var winRm = state.WinRmSession;
        // The WinRM session and its link are handed off together. The local link is disposed below
        // only when there is no WinRM session, so it is never disposed twice.
        DisposeWinRmInBackground(winRm, winRm != null ? state.Link : null);
        state.WinRmSession = null;
        state.WinRmInput = null;
        state.WebTab?.Dispose();
        state.WebTab = null;
        state.SftpFileTab?.Dispose();
        state.SftpFileTab = null;
        state.VncTab?.Dispose();
        state.VncTab = null;
        state.ArdTab?.Dispose();
        state.ArdTab = null;
        state.RdpSession?.Dispose();

        state.SessionLog?.Dispose();   // flush and close the session transcript
        state.SessionLog = null;

        if (winRm == null) state.Link?.Dispose(); // a WinRM session's link goes with it in the background
        state.Link = null;

        state.MediaLink?.Dispose();
        state.MediaLink = null;

        // Handlers are detached before the terminal is disposed. This keeps late input or resize
        // events from reaching a state whose sessions are already null.
        if (state.InputHandler != null)
        {
            state.Terminal.InputReceived -= state.InputHandler;
            state.InputHandler = null;
        }
        if (state.ResizeHandler != null)
        {
            state.Terminal.ResizeReceived -= state.ResizeHandler;
            state.ResizeHandler = null;
        }
        state.Terminal?.Dispose();
        state.Terminal = null;

        ConnectionTabsCtrl.Items.Remove(state.TabItem);
        _tabs.Remove(state);
        ForgetDragOf(state);
        ScheduleOpenMarks();
        ReleaseSessionWindow(state, replacing);
        ForgetQuickConnectLogin(state.Client.Id);
        CursorVisibility.RestoreIfHidden();
        if (state.BroadcastButton != null) _broadcastButtons.Remove(state.BroadcastButton);
        if (_broadcastInput) UpdateBroadcastBanner();

        // A replaced tab skips the selection, home-tab and fullscreen handling, because the
        // reconnect places the new tab itself.
        if (replacing) { UpdatePanels(followTreeSelection: false); return; }

        if (wasDetachedSession)
        {
            // Only a selection that points at this client is cleared, so a detached window closing
            // leaves the main window's selection alone.
            if (_vm.SelectedClient?.Id == state.Client.Id) _vm.SelectedClient = null;
            UpdatePanels(followTreeSelection: false);
            return;
        }

        _vm.SelectedClient = null;
        _vm.SelectedCredential = null;

        var anyLeft = StripTabs.Any();
        // Once the last tab closes, the home tab comes back even if the user closed it earlier.
        if (!anyLeft && _showWelcome) { _homeClosedThisSession = false; EnsureHomeTab(); }
        else if (_showWelcome && !_homeClosedThisSession) EnsureHomeTab();

        if (_isFullscreen && !anyLeft) ExitFullscreen(repositionIfMaximized: true);
        if (_isExtraFullscreen && !anyLeft) ExitExtraFullscreen();

        UpdatePanels(followTreeSelection: false);

        // In extra fullscreen the last remaining session stays selected. Otherwise the home tab is
        // preferred, then the last item in the tab control.
        if (_isExtraFullscreen && StripTabs.LastOrDefault() is { } lastLeft)
            ConnectionTabsCtrl.SelectedItem = lastLeft.TabItem;
        else if (_homeTab != null) ConnectionTabsCtrl.SelectedItem = _homeTab;
        else if (ConnectionTabsCtrl.Items.Count > 0) ConnectionTabsCtrl.SelectedItem = ConnectionTabsCtrl.Items[^1];

        if (_isExtraFullscreen) RebuildFsBar();
    }

    // Runs the AI panel's own async teardown under a bounded wait, then disposes the SSH session.
    // Never lets an exception escape: a close must not leak the SSH session.
    private static async Task DisposeAiPanelThenSshAsync(AiChatPanel panel, SshTerminalService ssh)
    {
        try
        {
            // Waits at most 5 seconds. A timeout surfaces as a cancellation exception and takes
            // the synchronous path below.
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
            await panel.DisposeAsync(timeout.Token);
        }
        catch
        {
            panel.Dispose(); // teardown threw or timed out: dispose it synchronously
        }
        finally
        {
            ssh.Dispose();
        }
    }

    private static string RdpEngineSuffix(Client c) => "";

    private static string ForwardsSuffix(Client c) =>
        c?.Type == "ssh" && c.Protocol?.SshForwards.Count > 0 ? " (F)" : "";

    private static string EndedLine(Client c) => c.Name + "  ·  " + c.EndpointDisplay;

    private static Border BuildLostOverlay(LostConnectionCard lostCard)
    {
        var overlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(216, 16, 16, 16)),
            Visibility = Visibility.Collapsed,
            Focusable = true,
            Child = lostCard,
        };
        // Focus landing on the overlay itself moves on to the card's primary button.
        overlay.GotKeyboardFocus += (_, e) => { if (ReferenceEquals(e.NewFocus, overlay)) lostCard.FocusPrimary(); };
        return overlay;
    }

    /// Shows the reconnect overlay over a session that has ended. The tab keeps its slot, so
    /// Reconnect opens a fresh session in place with the same client definition.
    private void ShowReconnectOverlay(ConnectionTabState state)
    {
        // The close may already have removed this tab. Without a live state there is no overlay to
        // show.
        if (state.ReconnectOverlay == null || !_tabs.Contains(state)) return;
        SetTabStatus(state, TabStatus.Disconnected);
        FillTabCard(state);
        // Focus is captured before the body is collapsed, because collapsing it moves keyboard
        // focus away.
        var focusInTerminal = (state.Body?.IsKeyboardFocusWithin ?? false)
            || state.Terminal?.HasNativeFocus() == true;
        if (state.Body != null) state.Body.Visibility = Visibility.Collapsed;
        state.ReconnectOverlay.Visibility = Visibility.Visible;
        // Move focus off the hidden terminal so its key handler can't fire, unless a split pane still
        // holds the tab's session and the terminal had no focus.
        if (!PaneHoldsTheTab(state.Second) || focusInTerminal) state.ReconnectOverlay.Focus();
        CursorVisibility.RestoreIfHidden();
    }

    private Client CurrentClient(Client c) => _vm.CurrentVersionOf(c);

    // The tab is unique per client, so its slot is re-found by the new client id once the open completes.
    private void ReconnectTab(ConnectionTabState state, bool automatic = false, bool confirm = true)
    {
        var c = CurrentClient(state.Client);
        // The vault account is stashed under the current client id so the new open can pick it up.
        // It is removed again if the user declines.
        if (state.PamAccountId is { } accountId) _pamAccountForReconnect[c.Id] = accountId;
        var wasSftpFile = state.SftpFileTab != null;
        var pamFilesRow = state.PamFiles != null ? _vm.Db.PamRowFor(c) : null;
        var pamFilesAccount = pamFilesRow?.Accounts.FirstOrDefault(a => a.Id == state.PamAccountId);
        if (automatic) PreserveAutoReconnectLogin(c, state);
        if (automatic && state.PamFiles != null) { ReopenPamFilesTab(state.Client, pamFilesRow, pamFilesAccount); return; }
        // Automatic reconnects skip confirmation and the in-place placement below. They only open
        // a new connection.
        if (automatic) { HandleConnect(c, wasSftpFile); return; }
        if (confirm && (state.BarStatus == TabStatus.Connected || PaneHoldsTheTab(state.Second)))
        {
            var label = c.NameOrHostShown;
            var warning = state.BarStatus == TabStatus.Connected
                ? LocalizationService.T("Reconnect {0}? The current session will be closed.", label)
                : LocalizationService.T("Reconnect {0}?", label);
            if (state.Second is { } pane && PaneHoldsTheTab(pane))
                warning += "\n" + LocalizationService.T("The session in the split pane ({0}) will be closed.", PaneLabel(pane));
            var result = AppDialog.Show(warning, LocalizationService.T("Reconnect"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) { _pamAccountForReconnect.Remove(c.Id); return; }
        }
        PreserveAutoReconnectLogin(c, state);

        // The index and pin state are captured before CloseTab removes the item, so the reopened
        // tab can take back the same slot.
        var dest = ConnectionTabsCtrl.Items.IndexOf(state.TabItem);
        var wasPinned = state.IsPinned;
        var paneRestore = TakePaneEntriesOff(state);
        var tabsBefore = _tabs.ToHashSet();
        _winRmDialStartedFor = null;
        var reopenWindow = HoldWindowForReopen(state, wasPinned);
        // The session closes before the dial starts, so the old and new sessions never run side by
        // side for the same client.
        CloseTab(state);
        // A snapshot taken after the close, so that an item missing from it must be the tab this
        // reconnect opened.
        var before = ConnectionTabsCtrl.Items.Cast<object>().ToHashSet();
        // Both fields are restored in the finally block, so a throwing connect cannot leave later
        // opens in reopen mode or dialing into the held window.
        _reopeningInPlace = c.Id;                  // the open replaces the session being closed
        var previousDialWindow = DialWindow.Value;
        if (reopenWindow != null) DialWindow.Value = reopenWindow;  // this reconnect's dial lands in the held window
        try
        {
            if (state.PamFiles != null) ReopenPamFilesTab(state.Client, pamFilesRow, pamFilesAccount);
            else if (reopenWindow != null && _vm.Db.IsPamGateway)
                WatchDialOfWindow(reopenWindow, ConnectPamAsync(c));
            else
                HandleConnect(c, wasSftpFile);
        }
        finally { _reopeningInPlace = null; DialWindow.Value = previousDialWindow; }

        GiveCarriedPanes(paneRestore, state, tabsBefore, _winRmDialStartedFor == c.Id);

        if (reopenWindow != null) { AfterReopenDial(reopenWindow); return; } // the held window takes the reopened tab

        var placed = ConnectionTabsCtrl.Items.Cast<object>()
            .FirstOrDefault(i => !before.Contains(i) && i is TabItem t && Equals(t.Tag, c.Id)) as TabItem;
        // The dial may finish asynchronously. In that case placement is deferred until a tab with
        // this client id appears.
        if (placed != null) RestoreTabPlacement(placed, dest, wasPinned);
        else _pendingTabPlacement[c.Id] = t => RestoreTabPlacement(t, dest, wasPinned); // placed once the dial builds the tab
    }

    private void SetTabStatus(ConnectionTabState state, TabStatus status)
    {
        if (state.StatusDot == null) return;   // no dot for this session kind
        // Can be called from session threads, so all state and UI changes are marshalled to the
        // dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            if (status != TabStatus.Connecting) EndConnectingCard(state);
            PaintDot(state.StatusDot, DotOf(status, state.Client));
            // The connect time resets only on a change into Connected, so repeated Connected
            // reports keep the elapsed base.
            if (status == TabStatus.Connected && state.BarStatus != TabStatus.Connected)
            {
                state.ConnectedAtUtc = DateTime.UtcNow;   // status bar Elapsed base
                state.EndedAtUtc = null;
            }
            else if (status == TabStatus.Disconnected && state.BarStatus == TabStatus.Connected)
                state.EndedAtUtc = DateTime.UtcNow;
            state.BarStatus = status;                 // the owner's live state, so focus can re-read it
            UpdateStatusBar();                        // the open session's state shows at the right too
            ScheduleOpenMarks();
        });
    }

    /// Session status bar: the session's state first, then port forwards, the jump host and the vault marker.
    private void AppendSessionCells(StackPanel left)
    {
        // Always the open session's state.
        var session = VisibleSession();
        if (session == null) return;

        var c = CurrentClient(session.Client);
        var culture = CultureInfo.CurrentUICulture;
        var (stateText, stateBrush) = session.BarStatus switch
        {
            TabStatus.Connected    => (LocalizationService.T("Connected"), "Brush.Success"),
            TabStatus.Disconnected => (LocalizationService.T("Disconnected"), "Brush.Danger"),
            _                      => (LocalizationService.T("Connecting..."), "Brush.TextMuted"),
        };
        left.Children.Add(StatusCell(SessionStateText(session), mono: true, divider: true, dot: true, lead: false,
            foregroundKey: stateBrush, capture: label => _statusClockLabel = label));

        // Forward and jump-host cells apply only to SSH clients. The type check ignores case.
        if (string.Equals(c.Type, "ssh", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var fwd in c.Protocol.SshForwards.Where(f => f.IsComplete))
                left.Children.Add(StatusCell(StatusBarText.Forward(fwd.Kind, fwd.ListenPort, fwd.TargetHost, fwd.TargetPort),
                    mono: false, divider: true, dot: true, lead: false, foregroundKey: "Brush.TextMuted", icon: "swap"));
            if (JumpHostIsRealCandidate(c) &&
                _vm.Clients.FirstOrDefault(x => x.Id == c.SshJumpHostId) is { } jump && jump.SshIsJumpHost)
                left.Children.Add(StatusCell(LocalizationService.T("Jump host").ToLower(culture) + ": " + jump.Name,
                    mono: false, divider: true, dot: true, lead: false, foregroundKey: "Brush.TextMuted"));
        }

        if (session.VaultEnabled)
        {
            var open = VaultService.IsUnlocked;   // the at-a-glance twin of the lock control in the session toolbar
            left.Children.Add(StatusCell((open ? LocalizationService.T("Vault unlocked") : LocalizationService.T("Vault locked")).ToLower(culture),
                mono: false, divider: true, dot: true, lead: false, foregroundKey: open ? "Brush.Success" : "Brush.TextMuted",
                icon: open ? "unlock" : "lock"));
        }
    }

    /// Right group: encoding and terminal size, whenever a session tab holds the shared terminal.
    private void AppendSessionMeta(StackPanel right)
    {
        var t = VisibleSession();
        if (t == null || t.Terminal == null) return;
        right.Children.Add(StatusCell("UTF-8", mono: false, divider: true, dot: true, lead: false, foregroundKey: "Brush.TextMuted"));
        var size = StatusBarText.Size(t.Columns, t.Rows);   // empty before the first size reaches us; no guessed default
        if (size.Length > 0) right.Children.Add(StatusCell(size, mono: false, divider: true, dot: true, lead: false, foregroundKey: "Brush.TextMuted"));
    }

    /// The session tab holding the shared terminal control, or null when a no-terminal tab is focused.
    private ConnectionTabState? VisibleSession()
        => _tabs.FirstOrDefault(t => ReferenceEquals(t.TabItem, ConnectionTabsCtrl.SelectedItem));

    private void StartStatusBarClock()
    {
        // Only one timer is ever created. Later calls are ignored.
        if (_sessionBarTimer != null) return;
        _sessionBarTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _sessionBarTimer.Tick += (_, _) =>
        {
            // The clock cell changes only while connected. Window lines are refreshed on every
            // tick.
            if (VisibleSession() is { BarStatus: TabStatus.Connected }) TickStatusBarClock();
            TickSessionWindowLines();
        };
        _sessionBarTimer.Start();
    }

    /// Rewrites the clock text in place on a connected tab, so ticking never churns the bar's cells,
    /// unless a connect or disconnect changed which cells the composition shows.
    private void TickStatusBarClock()
    {
        // Compares against the shape recorded at the last full build. Any change in status,
        // forwards, jump host, vault or tab count triggers a rebuild instead of a text update.
        if (_statusClockLabel == null || _statusBarShape != StatusBarShape()) { UpdateStatusBar(); return; }
        var session = VisibleSession();
        if (session != null) _statusClockLabel.Text = SessionStateText(session);
    }

    /// A key of what the status bar's cells show, so the per-second tick can tell when the bar must be rebuilt.
    private string StatusBarShape()
    {
        var t = VisibleSession();
        if (t == null) return "none";
        var c = CurrentClient(t.Client);
        var forwards = string.Equals(c.Type, "ssh", StringComparison.OrdinalIgnoreCase)
            ? string.Join(",", c.Protocol.SshForwards.Where(f => f.IsComplete)
                .Select(f => StatusBarText.Forward(f.Kind, f.ListenPort, f.TargetHost, f.TargetPort)))
            : "";
        var vault = t.VaultEnabled ? (VaultService.IsUnlocked ? "open" : "shut") : "-";
        // Example: a connected SSH tab with no forwards, no jump host and vault off, with 3 tabs
        // open, gives "client|Connected||| -|3" with no space before the dash.
        return $"{t.Client}|{t.BarStatus}|{c.SshJumpHostId}|{forwards}|{vault}|{_tabs.Count}";
    }

    /// The state cell's text: the session state, followed by the elapsed time once it has connected.
    private static string SessionStateText(ConnectionTabState state)
    {
        var culture = CultureInfo.CurrentUICulture;
        var text = (state.BarStatus switch
        {
            TabStatus.Connected    => LocalizationService.T("Connected"),
            TabStatus.Disconnected => LocalizationService.T("Disconnected"),
            _                      => LocalizationService.T("Connecting...")
        }).ToLower(culture);
        // After a disconnect the elapsed time freezes at the end time. While connected it runs
        // against now.
        if (state.ConnectedAtUtc is { } since)
            text += " " + StatusBarText.Elapsed((state.EndedAtUtc ?? DateTime.UtcNow) - since);
        return text;
    }

    /// One writer for key and clipboard input: when broadcast is on and the data was typed by the user,
    /// every open session gets it instead of just the focused one.
    private void SendTerminalInput(string data, Action ownSend)
    {
        // Replies the terminal produces itself stay with their own session.
        if (_broadcastInput && !TerminalControl.DispatchingReply) BroadcastInput(data);
        else ownSend();
    }

    /// Popup of saved snippets, grouped. Picking one sends it to the active session; manage the
    /// library from the window behind it.
    private void ShowSnippetsMenu(Button anchor, ConnectionTabState target)
    {
        UIElement placeUnder = anchor;   // dock overflow opens beside the overflow button
        if (OverflowToolbarPanel.GetIsOverflowed(anchor) && VisualTreeHelper.GetParent(anchor) is OverflowToolbarPanel panel)
            placeUnder = panel.MoreButton;

        var menu = new ContextMenu { PlacementTarget = placeUnder, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        List<Snippet> snippets;
        // A failing snippet store shows the empty-state menu instead of an error.
        try { snippets = _vm.Db.GetAllSnippets(); }
        catch { snippets = new List<Snippet>(); }

        if (snippets.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = LocalizationService.T("No snippets yet"), IsEnabled = false });
        }
        else
        {
            foreach (var group in snippets
                         .GroupBy(s => string.IsNullOrWhiteSpace(s.Group) ? "" : s.Group)
                         .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                if (group.Key.Length == 0)
                {
                    foreach (var s in group) menu.Items.Add(SnippetMenuItem(s, target));
                    continue;
                }
                var sub = new MenuItem { Header = group.Key };
                foreach (var s in group) sub.Items.Add(SnippetMenuItem(s, target));
                menu.Items.Add(sub);
            }
        }

        menu.Items.Add(new Separator());
        var manage = new MenuItem { Header = LocalizationService.T("Manage snippets...") };
        manage.Click += (_, _) => OpenSnippets(WindowOf(target));
        menu.Items.Add(manage);

        menu.IsOpen = true;
    }

    private MenuItem SnippetMenuItem(Snippet s, ConnectionTabState target)
    {
        var item = new MenuItem { Header = s.Name, ToolTip = s.Command };
        item.Click += (_, _) => SendSnippet(s, target);
        return item;
    }

    internal static bool ConfirmSnippetSend(string prepared, PasteSafety.Ask ask, Window? owner = null)
    {
        // The prompt shows at most the first 1200 characters, with an ellipsis line added when the
        // text is cut.
        var shown = PasteSafety.Visible(prepared.Length > 1200 ? prepared[..1200] + "\n…" : prepared);
        var multiline = ask == PasteSafety.Ask.MultipleLines;
        var message = (multiline
            ? LocalizationService.T("The snippet contains multiple lines, so commands may run as soon as it is sent.")
            : LocalizationService.T("The snippet contains control characters, which a shell or program may act on as key presses. They are shown below as symbols such as ␛.")) + "\n\n" + shown;
        var caption = multiline ? LocalizationService.T("Send multiple lines?") : LocalizationService.T("Send control characters?");
        return AppDialog.Show(owner, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning,
            multiline ? MessageBoxResult.No : MessageBoxResult.None) == MessageBoxResult.Yes;
    }

    private void SendSnippet(Snippet s, ConnectionTabState target)
    {
        var placeholders = s.Placeholders();
        var command = s.Command;
        if (placeholders.Count > 0)
        {
            var fill = new SnippetFillDialog(s.Name, placeholders) { Owner = WindowOf(target) };
            if (fill.ShowDialog() != true) return;
            command = s.Expand(fill.Values);
        }
        var (prepared, ask) = PasteSafety.PrepareSnippet(command);
        // The prepared text is what gets sent, so the user confirms exactly the text shown.
        if (ask != PasteSafety.Ask.None && !ConfirmSnippetSend(prepared, ask)) return;
        command = prepared;
        // Sending stops here if preparation left nothing to send.
        if (command.Length == 0) return;

        // While broadcast is on, a snippet goes to every session, not just the target.
        if (_broadcastInput) { BroadcastInput(command); return; }

        // The tab may have closed while the fill dialog or prompt was open.
        if (!_tabs.Contains(target)) return;
        var st = target;
        if (st.SshSession != null) st.Tap?.SendUserInput(command);
        else if (st.TelnetSession != null) st.TelnetSession.SendInput(command);
        else if (st.SerialSession != null) st.SerialSession.SendInput(command);

        if (st.Terminal != null)
            Dispatcher.InvokeAsync(() => st.Terminal.FocusTerminal(), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// Sends typed terminal input to every open session at once (SSH, telnet, serial, WinRM).
    private void BroadcastInput(string data)
    {
        foreach (var t in _tabs)
        {
            // SSH input goes through the tap, so a tab whose tap is already cleared receives
            // nothing.
            if (t.SshSession != null) t.Tap?.SendUserInput(data);
            t.TelnetSession?.SendInput(data);
            t.SerialSession?.SendInput(data);
            t.WinRmInput?.Invoke(data);
            t.Second?.Ssh?.SendInput(data);             // the split pane's session joins the broadcast
            t.Second?.WinRmInput?.Invoke(data);
        }
    }

    private int LiveSessionCount()
    {
        var n = 0;
        foreach (var t in _tabs)
        {
            // Telnet and serial count as live whenever a session object exists. SSH and WinRM
            // count only while connected.
            if (t.SshSession?.IsConnected == true || t.TelnetSession != null || t.SerialSession != null
                || t.WinRmSession?.IsConnected == true) n++;
            // A connected split-pane SSH session counts as its own session.
            if (t.Second?.Ssh?.IsConnected == true) n++;
        }
        return n;
    }

    // One switch, every entry point: a second control left checked with the feature off is a control
    // that shows a state the feature is not in.
    private void ToggleBroadcast(bool on)
    {
        _broadcastInput = on;
        foreach (var b in _broadcastButtons) b.IsChecked = on;   // both entry points, one switch
        UpdateBroadcastBanner();
    }
}
