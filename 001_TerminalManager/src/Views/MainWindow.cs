using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace TerminalManager.Views;

public partial class MainWindow
{
    // Opens the window the tab will be shown in. A tab that was torn off before comes
    // back to where it was.
    private SessionWindow NewSessionWindow(ConnectionTabState state)
    {
        // Manual startup location, so the frame set below is used as given rather than centred by
        // WPF.
        var window = new SessionWindow { WindowStartupLocation = WindowStartupLocation.Manual };
        window.PlacementKey = SessionWindowPlacement.KeyFor(state.Client.Uid, state.Client.Id, DetachKindOf(state).Kind);

        // The placement is looked up only when the window has a key; with no key, or nothing
        // stored under it, the window opens off the main window instead.
        var remembered = window.PlacementKey is { } k &&
                         SettingsService.Load().SessionWindowPlacements.TryGetValue(k, out var raw)
            ? SessionWindowPlacement.Decode(raw)
            : null;
        // Only the horizontal scale is read; it is passed both to the first placement and to the
        // cascade, so both work at the main window's DPI.
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (remembered is { } saved)
        {
            window.InitialPlacement = saved.placement;
            window.InitialMaximized = saved.maximized;
        }
        else
        {
            // Opened where the main window is.
            var offMain = WindowPlacementStore.Parse(WindowPlacementStore.Capture(this));
            // When the main window's own placement cannot be parsed, no frame is set at all and
            // the cascade and fit below are skipped.
            if (offMain is { } rect)
                window.InitialPlacement = SessionWindowPlacement.FirstPlacement(rect, dpi);
        }
        // However the frame was worked out - where it last was or off the main
        // window - other windows may be standing where it opens on top of it.
        if (window.InitialPlacement != null)
            window.InitialPlacement = SessionWindowPlacement.Cascade(
                window.InitialPlacement,
                _sessionWindows.Where(w => w.IsVisible && !w.IsClosedForGood)
                               .Select(w => w.CapturePlacement().frame), dpi);
        // Fitting comes after cascading, so a frame stepped off the screen by the cascade is
        // brought back into a work area.
        if (window.InitialPlacement != null)
            window.InitialPlacement = SessionWindowPlacement.FitToWorkArea(
                window.InitialPlacement, MonitorWorkAreas.InWorkspaceCoordinates());

        window.BindTo(state.TitleText, state.StatusDot, state.ToolbarTitle);
        window.ReturnRequested += () => ReturnWindowTab(window);
        window.CloseRequested += () => CloseSessionWindow(window);
        window.StopBroadcastRequested += () =>
            ToggleBroadcast(false);
        window.CaptionDragMoved += cursor => SessionWindowDragged(window, cursor);
        window.CaptionDragEnded += cursor => SessionWindowDropped(window, cursor);
        // A left press while nothing holds the mouse lets go of any native capture.
        window.PreviewMouseDown += (_, e) =>
        {
            // Only when no WPF element holds the mouse; a drag holding capture inside the window
            // keeps it.
            if (e.ChangedButton == MouseButton.Left && Mouse.Captured == null)
                ReleaseNativeInputCapture();
        };
        // Moving the mouse over the window shows a hidden cursor again.
        window.PreviewMouseMove += (_, _) =>
        {
            CursorVisibility.RestoreIfHidden();
        };
        // Parks the half-typed line when the window loses activation; Activated restores it below.
        window.Deactivated += (_, _) => window.ParkPendingLine();
        window.Deactivated += SessionWindowReleaseInput;
        window.SizeChanged += SessionWindowPageResized;
        // Maximizing, restoring and full screen change the frame without a move, so they are
        // treated as a move.
        window.StateChanged += (_, _) => SessionWindowMovedOrShown(window);
        window.FullScreenChanged += () => SessionWindowMovedOrShown(window);
        window.FullScreenChanged += () => SessionWindowFullScreenChanged(window);
        window.PreviewKeyDown += (_, e) =>
        {
            DetachedOverlayKey(window, e);
            DetachedHotkeys(window, e);
        };
        window.PreviewKeyDown += (_, e) =>
        {
            // Caps Lock alone pastes; with any modifier held, the key goes on as usual.
            if (e.Key != Key.Capital || Keyboard.Modifiers != ModifierKeys.None) return;
            var text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            if (text == null) return;
            // Whitespace-only clipboard text is not pasted and the key is not marked handled, nor
            // is it in a tab without a terminal.
            if (string.IsNullOrWhiteSpace(text) || state.Terminal is not { } terminal) return;
            // Marked handled before the question is asked, so the key never reaches the terminal,
            // even when the question is cancelled.
            e.Handled = true;
            // The terminal's own paste: asked about first when it holds several lines or control
            // characters, then typed the way the session takes typed keys.
            terminal.PasteText(text, AppQuestionOwner());
        };
        window.Activated += (_, _) =>
        {
            // The window now stands over the others, so which tab is on screen is worked out again.
            UpdateViewedTab();
            window.ActivePane().RestorePendingLineEditorText();
            FocusMovedSession(StateOfWindow(window));
        };
        // Showing or hiding a session window changes what is on screen, the way a move does.
        window.IsVisibleChanged += (_, _) => SessionWindowMovedOrShown(window);
        // Added last, so the cascade above, which reads this list, never counts the window being
        // opened.
        _sessionWindows.Add(window);

        return window;
    }
    // Remembers where a tab's torn-off window is now, under the tab's key, so the
    // next time that client is torn off it comes back where this one left it.
    private void RememberSessionWindowPlacement(ConnectionTabState state, SessionWindow window,
        (string frame, bool maximized)? instead = null)
    {
        // A window with no key has nowhere to be stored and is not remembered.
        if (window.PlacementKey is not { } key) return;
        // A placement passed in is stored in place of the window's current one.
        var placement = instead ?? window.CapturePlacement();
        if (placement.frame is not { } frame) return;
        var value = SessionWindowPlacement.Encode(frame, placement.maximized);
        try
        {
            SettingsService.Update(s => SessionWindowPlacement.Remember(s.SessionWindowPlacements, key, value));
        }
        catch (Exception e)
        {
            // A failure to save is logged and swallowed, so closing or moving a window never fails
            // on it.
            AppLog.Write("detach", "the session window's placement could not be saved: " + e.Message);
        }
    }
    // Every torn-off window's current placement, into the settings.
    private void RememberSessionWindowPlacements()
    {
        // ToList takes a copy, so the loop does not enumerate _tabs while saving to the settings.
        foreach (var state in _tabs.Where(t => t.IsDetached).ToList())
            RememberSessionWindowPlacement(state, state.Window);
    }
    // Lets a tab's window go. A window kept for a tab that takes it over, or one
    // waiting for a reconnect, stays open; any other is closed for good.
    private void ReleaseSessionWindow(ConnectionTabState state, bool replacing)
    {
        if (state.Window is not { } window) return;
        // The tab lets go of the window first, so whatever runs below no longer finds the window
        // through the tab.
        state.Window = null;

        // Placement is saved before the window is taken over or closed, while its frame still
        // holds.
        if (window.Session != null && !window.IsClosedForGood)
            RememberSessionWindowPlacement(state, window);
        // Remove both tests and clears the mark, so a window is kept once per marking.
        if (_windowsKeptOnClose.Remove(window))
        {
            window.Take();
            return;
        }
        // A waiting window stays in _waitingWindows; the dial watch or a claim decides later what
        // becomes of it.
        if (_waitingWindows.ContainsKey(window))
        {
            window.Take();
            window.ShowWaiting(LocalizationService.T("Connecting..."));
            return;
        }
        // Full screen is left before closing, so the frame saved for it is not a full-screen one.
        window.ExitFullScreen();
        _pageFullScreenWindows.Remove(window);
        window.Take();
        CloseSessionWindowForGood(window);
        const string c = "detach";
        AppLog.Write(c, $"a session window closed with its tab{(replacing ? " (replaced)" : "")}; {_sessionWindows.Count} left");
    }
    // A reconnect of a hidden window's client: the fresh tab takes the dead tab's
    // window over, and the window is kept when the dead tab closes.
    private void HandOnHiddenWindow(ConnectionTabState dead, ConnectionTabState fresh)
    {
        // Only a hidden window is handed over: a torn-off tab keeps its own, and a fresh tab that
        // already has a window is left alone.
        if (dead.Window is not { } window || window.IsClosedForGood || dead.IsDetached || fresh.Window != null) return;
        // Marks the window so ReleaseSessionWindow keeps it open when the dead tab closes.
        _windowsKeptOnClose.Add(window);
        fresh.Window = window;
        window.BindTo(fresh.TitleText, fresh.StatusDot, fresh.ToolbarTitle);
        AppLog.Write("detach", $"'{fresh.Client.Name}': the hidden session window went to the reconnected tab; {_sessionWindows.Count} session windows");
    }
    // The owner a dialog that needs an answer runs over, for a question about the app.
    private Window AppQuestionOwner(Window from = null)
        => PromptOwner.Uncovered(PromptOwner.ForApp(from, AppDialog.ActiveOwner(), this));

    // The owner a dialog that needs an answer runs over, for a question about a session.
    private Window SessionQuestionOwner(SessionWindow dialWindow)
        => PromptOwner.Uncovered(PromptOwner.ForSession(AppDialog.ActiveOwner(), dialWindow, this));

    // Closes a tab when asked to; a torn-off tab's window first asks about its editors.
    private void CloseTabAsked(ConnectionTabState state, Action after = null)
    {
        void Close()
        {
            CloseTab(state);
            after?.Invoke();
        }

        // Only a torn-off tab with a window asks about unsaved editors; any other tab closes at
        // once.
        if (state.IsDetached && state.Window is { } window)
        {
            CloseAskingEditors(window, Close);
            return;
        }
        Close();
    }
    // Asks before letting the window go, when there is an unsaved editor in it.
    // The close goes ahead only when the window and the app are both still open.
    private void CloseAskingEditors(SessionWindow window, Action close)
    {
        UnsavedEditors.AskThenClose(window, () =>
        {
            // The answer may come after the window or the main window has closed; then the close
            // is dropped.
            if (window.IsClosedForGood || _windowClosed) return;
            close();
        });
    }
    // Forgets a session window everywhere and closes it for good.
    private void CloseSessionWindowForGood(SessionWindow window)
    {
        _waitingWindows.Remove(window);
        _pageFullScreenWindows.Remove(window);
        _sessionWindows.Remove(window);
        // While the main window is closing it is not passed on, as it can no longer take anything
        // back.
        window.CloseForGood(_windowClosed ? null : this);
    }
    // Closes every session window for good on exiting the application, and takes
    // every tab's window away from it.
    private void CloseSessionWindows()
    {
        // A copy is handed over, as closing the windows may change _sessionWindows.
        SessionWindow.CloseEvery(_sessionWindows.ToList());
        _sessionWindows.Clear();
        _waitingWindows.Clear();
        _windowsKeptOnClose.Clear();
        _pageFullScreenWindows.Clear();
        foreach (var state in _tabs) state.Window = null;
    }
    // Repaints every torn-off tab's window line from what the tab holds now.
    private void RefreshSessionWindowLines()
    {
        foreach (var state in _tabs)
            if (state.IsDetached) RefreshSessionWindowLine(state);
    }
    // Repaints one torn-off tab's window line from its state - empty when there
    // is no live session - on its window only. Reused for the periodic tick.
    private void RefreshSessionWindowLine(ConnectionTabState state)
    {
        if (!state.IsDetached) return;
        // With no terminal the size is empty; when the size text is empty only the encoding is
        // shown, e.g. "UTF-8 · 80×24" or "UTF-8".
        var size = state.Terminal == null
            ? ""
            : StatusBarText.Size(state.Columns, state.Rows) is { Length: > 0 } text
                ? "UTF-8 · " + text
                : "UTF-8";
        state.Window.SetLine(SessionStateText(state), size);
    }
    // Repaints only what the passing second can change: the connected tabs on screen.
    private void TickSessionWindowLines()
    {
        foreach (var state in _tabs)
            if (state.BarStatus == TabStatus.Connected && TabOnScreen(state) &&
                state.IsDetached)
                RefreshSessionWindowLine(state);
    }
    // Shows the broadcast text in every session window.
    private void ShowBroadcastInSessionWindows(string text)
    {
        foreach (var window in _sessionWindows)
            window.ShowBroadcast(text);
    }
    // Keeps the tab's window for a reconnect.
    private SessionWindow HoldWindowForReopen(ConnectionTabState state, bool wasPinned)
    {
        // Only a torn-off tab has a window to hold; any other gets null.
        if (!state.IsDetached) return null;
        var window = state.Window;
        // Replaces any entry for the window, so its dial count and claim start again from zero.
        _waitingWindows[window] = new WaitingWindow { WasPinned = wasPinned };
        return window;
    }
    // A dial for a waiting window has started.
    private void DialOfWindowStarted(SessionWindow window)
    {
        if (_waitingWindows.TryGetValue(window, out var waiting))
            waiting.Dials++;
    }
    // A dial for a waiting window has ended; with no dial left and no tab that
    // claimed it, the window is let go.
    private void DialOfWindowEnded(SessionWindow window)
    {
        if (!_waitingWindows.TryGetValue(window, out var waiting)) return;
        waiting.Dials--;
        // Below zero still counts as no dial left; a claimed window is left to its claimant.
        if (!waiting.Claimed && waiting.Dials <= 0)
            ReleaseWaitingWindow(window, false);
    }
    // Counts a dial against the window it is holding until the dial ends.
    private void WatchDialOfWindow(SessionWindow window, Task dial)
    {
        DialOfWindowStarted(window);
        // The end is run on the UI thread, as the waiting-window list is only touched there.
        DialWatch.After(dial, () => DialOfWindowEnded(window),
            TaskScheduler.FromCurrentSynchronizationContext(),
            e => AppLog.Write("detach", "a gateway dial's watcher: " + e.Message));
    }
    // After a reopen's dial: a waiting window that nothing claimed and no dial
    // holds any more is let go.
    private void AfterReopenDial(SessionWindow window)
    {
        if (_waitingWindows.TryGetValue(window, out var waiting) && !waiting.Claimed && waiting.Dials <= 0)
            ReleaseWaitingWindow(window, false);
    }
    // Closes a waiting window that no tab claimed - and, when asked, ends the
    // connecting placeholders shown in it.
    private void ReleaseWaitingWindow(SessionWindow window, bool endTheDial)
    {
        // Remove returns false when the window is no longer waiting, so releasing twice does
        // nothing; a claimed window is never closed here.
        if (!_waitingWindows.Remove(window, out var waiting) || waiting.Claimed) return;
        if (endTheDial)
        {
            foreach (var placeholder in _connectingPlaceholders.Where(p => p.Window == window))
            {
                placeholder.Closed = true;
                placeholder.Delay?.Stop();
            }
        }
        CloseSessionWindowForGood(window);
    }
    // A fresh tab claims a waiting window: once the strip has settled, the tab is
    // moved into the window and the selection is put back.
    private void ClaimWaitingWindow(ConnectionTabState fresh, SessionWindow window)
    {
        if (!_waitingWindows.TryGetValue(window, out var waiting) || waiting.Claimed) return;
        // Claimed at once, so a dial ending before the deferred move cannot close the window.
        waiting.Claimed = true;
        var keepSelected = ConnectionTabsCtrl.SelectedItem;
        // Counts a selection put-back still to come; it is undone in finally even when the move
        // throws.
        _selectionPutBackPending++;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, () =>
        {
            try
            {
                _waitingWindows.Remove(window);
                // The fresh tab may have closed, or the window been closed, before this ran; an
                // empty window left behind is closed.
                if (!_tabs.Contains(fresh) || window.IsClosedForGood)
                {
                    if (!window.IsClosedForGood && StateOfWindow(window) == null)
                        CloseSessionWindowForGood(window);
                    return;
                }
                MoveFreshIntoWindow(fresh, window, keepSelected);
                if (waiting.WasPinned && !fresh.IsPinned) TogglePinTab(fresh);
                AppLog.Write("detach", $"'{fresh.Client.Name}' reconnected in its own window");
            }
            finally
            {
                _selectionPutBackPending--;
                UpdateViewedTab();
            }
        });
    }
    // Takes a fresh tab's page off the strip and puts it into the window.
    private void MoveFreshIntoWindow(ConnectionTabState fresh, SessionWindow window, object keepSelected)
    {
        // Tab swaps during the move are quiet; reset in finally so a throw leaves it off.
        _quietTabSwap = true;
        FrameworkElement page;
        try
        {
            page = SessionTabMove.TakeOut(ConnectionTabsCtrl, fresh.TabItem);
            // Taking the page out may change the selection, so the earlier one is put back when it
            // is still on the strip.
            if (keepSelected != null && ConnectionTabsCtrl.Items.Contains(keepSelected))
                ConnectionTabsCtrl.SelectedItem = keepSelected;
        }
        finally
        {
            _quietTabSwap = false;
        }
        // No page came out of the strip, so the window has nothing to show and is closed.
        if (page == null)
        {
            CloseSessionWindowForGood(window);
            return;
        }
        fresh.Window = window;
        window.BindTo(fresh.TitleText, fresh.StatusDot, fresh.ToolbarTitle);
        window.Put(page);
        ApplyToolbarForPlace(fresh);
        RefreshSessionWindowLine(fresh);
        AfterStripChanged();
        UpdateBroadcastBanner();
        // Focus moves into the page only when its window is the active one.
        if (window.IsActive) FocusMovedSession(fresh, false);
    }
    // A tab reconnected automatically takes over the dead tab's window.
    private void SwapIntoSessionWindow(
        AutoReconnectEntry entry,
        ConnectionTabState fresh,
        ConnectionTabState dead,
        List<AutoReconnectEntry> carriedPanes)
    {
        var window = dead.Window;
        var wasPinned = dead.IsPinned;
        fresh.AutoReplacing = false;
        entry.Tab = fresh;
        entry.NewTab = null;
        // A second pane that will be carried into the fresh tab is detached from the dead one, so
        // closing it does not end that reconnect.
        if (dead.Second?.AutoReconnect is { } childEntry && carriedPanes.Contains(childEntry))
            dead.Second.AutoReconnect = null;
        // Keeps the window open while the dead tab closes; the mark is cleared in finally so it
        // never outlives this close.
        _windowsKeptOnClose.Add(window);
        _quietTabSwap = true;
        try { CloseTab(dead, true); }
        finally
        {
            _quietTabSwap = false;
            _windowsKeptOnClose.Remove(window);
        }

        MoveFreshIntoWindow(fresh, window, entry.SelectionToRestore);
        if (wasPinned && !fresh.IsPinned) TogglePinTab(fresh);
        entry.FocusToRestore = null;
        UpdateStatusBar();
        UpdateViewedTab();
        if (_isExtraFullscreen) RebuildFsBar();
        foreach (var child in carriedPanes) CarryPaneIntoNewTab(child, fresh);
        AppLog.Write("detach", $"'{fresh.Client.Name}' reconnected automatically in its own window");
    }
    // The tab strip's header host, from the control's template.
    private FrameworkElement StripHeader
        => (ConnectionTabsCtrl.Template?.FindName("TabHeaderHost", ConnectionTabsCtrl) as FrameworkElement);
    // Where the cursor is on this window's tab strip - null when it is somewhere
    // else.
    private System.Windows.Point? CursorOnStrip(ScreenPoint cursor, out FrameworkElement header)
    {
        header = StripHeader;
        if (header == null || !header.IsVisible || ConnectionTabsCtrl.Visibility != Visibility.Visible)
            return null;
        // PointFromScreen throws when the header is not connected to a presentation source; this
        // counts as not over the strip.
        try { return header.PointFromScreen(new System.Windows.Point(cursor.X, cursor.Y)); }
        catch (InvalidOperationException) { return null; }
    }
    // How far off this window's tab strip the cursor is, and whether it is still
    // over this window.
    private (double pull, bool overOurWindow) PullOf(ScreenPoint cursor)
    {
        var pull = CursorOnStrip(cursor, out var header) is { } p && header != null
            ? TabDragDrop.PulledOut(
                p.X, p.Y, header.ActualWidth, header.ActualHeight,
                TabStripGeometry.IsHorizontal(header))
            : double.PositiveInfinity;

        // A minimized window has a rect off screen, so it is never counted as under the cursor.
        var overOurWindow = WindowState != WindowState.Minimized &&
                            TabDragScreen.WindowRect(new WindowInteropHelper(this).Handle) is { } r &&
                            r.Contains(cursor);
        return (pull, overOurWindow);
    }
    // Starts dragging a strip tab: the tab is dimmed and the strip takes the mouse.
    private bool BeginStripDrag(TabItem item)
    {
        // A drag that already exists is reused; only a first call builds the gesture.
        if (_drag == null)
        {
            var state = StateFor(item);
            if (state == null)
            {
                _tabDragItem = null;
                return false;
            }
            _drag = new TabDrag
            {
                State = state,
                Rules = new TabDragGesture(
                    left: false,
                    grabbedIndex: ConnectionTabsCtrl.Items.IndexOf(item),
                    grabInto: GrabInto(item)),
            };
        }
        _tabDragItem = item;
        _tabDragActive = true;
        // Dimmed while dragged; EndStripDragQuietly sets it back to 1.
        item.Opacity = 0.55;
        // Marks the capture as ours while taking it, so capture handlers can tell it apart from a
        // lost capture.
        _tabDragCapturing = true;
        try { ConnectionTabsCtrl.CaptureMouse(); }
        finally { _tabDragCapturing = false; }
        Keyboard.Focus(item);
        return true;
    }
    // Where along the tab, in the direction the strip lays tabs out, the cursor was
    // when the drag began.
    private static double GrabInto(TabItem item) => TabDragScreen.PositionIn(null, item).X;
    // Whether the tab on this item is a pinned one.
    private bool? StripGroup(TabItem item) => StateFor(item)?.IsPinned;
    // Called from the drag handlers with the tab that is being dragged. Decides
    // what letting go now would mean, and shows - and hides - the marker and
    // the ghost accordingly.
    private void StripDragMoved(TabItem item)
    {
        var d = _drag;
        if (d == null || !ReferenceEquals(d.State.TabItem, item)) return;

        var cursor = TabDragScreen.Cursor();
        var (out_, left) = PullOf(cursor);
        var canDetach = CanDetachTab(d.State);
        // Tearing off ends the strip drag here; marker and ghost are no longer shown for it.
        if (d.Rules.InStrip(out_, left, canDetach) == TabDragStep.TearOff) { TearOff(d, cursor); return; }
        // The no-entry cursor shows where letting go would tear off a tab that cannot be torn off.
        Mouse.OverrideCursor = !canDetach && TabDragDrop.TearsOff(out_, left, true)
            ? Cursors.No
            : Cursors.SizeAll;

        // The same 18-unit slack as at release, so the marker is shown only where letting go
        // reorders.
        if (left && out_ <= 18 &&
            ReorderPlace(item, cursor, out var along) != null)
            ShowDragMarker(along);
        else
            HideDragMarker();

        ShowDragGhost(d.State, cursor);
    }
    // Where along the strip, in the direction the tabs lay themselves out, a tab
    // dragged along the strip belongs - as an index into the strip's items.
    private int? ReorderPlace(TabItem dragged, ScreenPoint cursor, out double markerAlong)
    {
        markerAlong = 0;
        if (CursorOnStrip(cursor, out var header) is not { } p || header == null) return null;
        var horizontal = TabStripGeometry.IsHorizontal(header);
        // The dragged tab is left out, so the index is one into the strip without it; EndTabDrag
        // removes it before inserting.
        var others = ConnectionTabsCtrl.Items.OfType<TabItem>().Where(t => t != dragged).ToList();
        var spans = TabStripGeometry.Spans(header, others, horizontal);
        // Bounds keep pinned and unpinned tabs each in their own run.
        var (lo, hi) = TabDragDrop.Bounds(others.Select(StripGroup).ToList(),
            StateFor(dragged)?.IsPinned ?? false);
        var placed = TabDragDrop.InsertionIndex(spans, horizontal ? p.X : p.Y, lo, hi);
        markerAlong = TabDragDrop.BoundaryAt(spans, placed);
        return placed;
    }
    // Called when a drag of a strip tab ends. letGo is true on mouse-up and false
    // when the gesture is cancelled with Escape.
    private void EndTabDrag(bool letGo)
    {
        var item = _tabDragItem;
        var dragging = _tabDragActive;
        var d = _drag;
        int? placed = null;
        // Where it lands is read before the capture is let go, while the cursor still counts for
        // the drag.
        if (dragging && item != null && letGo)
        {
            var cursor = TabDragScreen.Cursor();
            var (o, left) = PullOf(cursor);
            // Nearly on the strip means in it: a little slack so letting go while
            // pulling a tab up does not tear it off.
            var inStrip = left && o <= 18;
            if (d != null ? d.Rules.Release(inStrip) == TabDragStep.Attach : inStrip)
                placed = ReorderPlace(item, cursor, out _);
        }
        EndStripDragQuietly();

        if (!dragging || item == null) return;
        if (!letGo)
        {
            if (d != null) CancelGesture(d);
            return;
        }
        if (placed is { } at && ConnectionTabsCtrl.Items.Contains(item))
        {
            ConnectionTabsCtrl.Items.Remove(item);
            // Clamped, as the index was found among the other tabs and may equal the count after
            // removal.
            ConnectionTabsCtrl.Items.Insert(Math.Clamp(at, 0, ConnectionTabsCtrl.Items.Count), item);
        }
        ConnectionTabsCtrl.SelectedItem = item;
        if (d != null) EndGesture(d);
    }
    // Puts the strip back the way the drag found it, without deciding anything.
    // Active is cleared first, because releasing the capture raises
    // MouseCaptureLost and the drag must already count as over.
    private void EndStripDragQuietly()
    {
        if (_tabDragItem != null) _tabDragItem.Opacity = 1;
        Mouse.OverrideCursor = null;
        _tabDragItem = null;
        _tabDragActive = false;
        HideDragOverlays();
        if (!ConnectionTabsCtrl.IsMouseCaptured) return;
        _tabDragCapturing = true;
        try { ConnectionTabsCtrl.ReleaseMouseCapture(); }
        finally { _tabDragCapturing = false; }
    }
    // Escape gives the tab back to its strip.
    private void TabDrag_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !_tabDragActive || _drag is not { } d) return;
        e.Handled = true;
        EndStripDragQuietly();
        CancelGesture(d);
    }
    // Everything that happens to a strip tab, once it has been torn off: it becomes
    // a session window under the cursor, and the drag carries on inside it - the
    // cursor still holding where the tab was grabbed.
    private void TearOff(TabDrag d, ScreenPoint cursor)
    {
        var state = d.State;
        // The grab point is taken before the strip drag ends, falling back to where the cursor is
        // in the tab now.
        var grab = d.Rules.GrabAlong ?? GrabInto(state.TabItem);
        EndStripDragQuietly();

        DetachTab(state, TabDragDrop.TearOffTopLeft(
            cursor, grab, TabDragScreen.ScaleAt(cursor)));
        if (!state.IsDetached || state.Window is not { } window)
        {
            // DetachTab did not tear it off - the drag is cancelled.
            d.Rules.Cancel();
            // Clears the drag only when it is still this one; a newer drag is left alone.
            if (ReferenceEquals(_drag, d)) _drag = null;
            return;
        }
        AppLog.Write("detach", $"'{state.Client.Name}' torn off the strip");

        // At a lower priority so the window has been laid out before it is lifted from
        // under the same cursor it appeared at.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // The gesture may have ended or been replaced before this ran; then the window is not
            // lifted.
            if (!ReferenceEquals(_drag, d) || d.Rules.Ended) return;
            if (!window.BeginCaptionDrag(grab))
            {
                // The caption drag could not begin, so the window is dropped now.
                SessionWindowDropped(window, TabDragScreen.Cursor());
            }
        });
    }
    // Where on this tab strip the cursor letting go would put the tab - an index into the
    // strip's items - or null when it is not over where a tab would be put.
    private int? AttachPlaceAt(
        SessionWindow window, ConnectionTabState state, ScreenPoint cursor)
    {
        // A hidden or minimized main window offers no place to attach.
        if (!IsVisible || WindowState == WindowState.Minimized) return null;
        if (CursorOnStrip(cursor, out var header) is not { } p || header == null) return null;
        // Our own marker and ghost and the window being dragged do not count as
        // covering the strip.
        if (!TabDragScreen.ShowsWindowAt(new WindowInteropHelper(this).Handle, cursor,
                new WindowInteropHelper(window).Handle, MarkerHandle, GhostHandle))
            return null;
        var horizontal = TabStripGeometry.IsHorizontal(header);
        var tabs = ConnectionTabsCtrl.Items.OfType<TabItem>().ToList();
        var spans = TabStripGeometry.Spans(header, tabs, horizontal);
        var (lo, hi) = TabDragDrop.Bounds(tabs.Select(StripGroup).ToList(),
            state.IsPinned);
        return TabDragDrop.AttachIndex(true, header.ActualWidth, header.ActualHeight,
            p.X, p.Y, horizontal, spans, lo, hi);
    }
}
