using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.ViewModels;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Button     = System.Windows.Controls.Button;
using CheckBox   = System.Windows.Controls.CheckBox;
using ComboBox   = System.Windows.Controls.ComboBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListBox       = System.Windows.Controls.ListBox;
using Border        = System.Windows.Controls.Border;
using ListBoxItem   = System.Windows.Controls.ListBoxItem;
using FocusManager  = System.Windows.Input.FocusManager;
using Keyboard      = System.Windows.Input.Keyboard;
using KeyboardNavigation = System.Windows.Input.KeyboardNavigation;
using MessageBox    = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage  = System.Windows.MessageBoxImage;
using StackPanel    = System.Windows.Controls.StackPanel;
using TextBox       = System.Windows.Controls.TextBox;
using TextBoxBase   = System.Windows.Controls.Primitives.TextBoxBase;
using WinDragDrop   = System.Windows.DragDrop;
using WinDragDropEffects = System.Windows.DragDropEffects;
using TextTrimming = System.Windows.TextTrimming;
using WindowState  = System.Windows.WindowState;
using Window        = System.Windows.Window;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    // ================================================================
    // A strip tab drags off into a window of its own, and a detached
    // window dragged over the strip snaps back in, the way it came out.
    //
    // The window's own caption drag and the strip drag each have their
    // own rules and their own undo ([TabDragGesture]).
    // ================================================================

    private void SessionWindowDragged(SessionWindow window, ScreenPoint cursor)
    {
        if (StateOfWindow(window) is not { IsDetached: true } state) return;

        // A gesture that has already ended is not reused; a gesture
        // already in progress keeps its coordinates.
        if (_drag?.Rules is { Ended: true }) _drag = null;

        // The first Dragging event of a gesture records where the window was. Later events keep
        // that record, so a cancel puts the window back where the gesture began and not where the
        // last move left it.
        _drag ??= new TabDrag
        {
            State = state,
            Rules = new(true),

            // RectBeforeMove is the box that is about to move, zoomed
            // or not — said that way it is what PutBack needs.
            WindowRect      = window.RectBeforeMove,
            PlacementBefore = window.PlacementBeforeMove,
        };
        TabDrag d = _drag;
        // A drag of another state, or one already marked to snap in, is left alone. Once SnapFrom
        // is set, further Dragging events only wait for the caption loop to end.
        if (!ReferenceEquals(d.State, state) || d.SnapFrom != null) return;

        int? at = AttachPlaceAt(window, state, cursor);
        // The rules are told on each move whether the cursor is over a place in the strip. Only
        // the step that says SnapIn marks the window; any other step lets the caption drag go on.
        if (d.Rules.InWindow(at.HasValue) is not TabDragStep.SnapIn) return;
        d.SnapFrom = window;
        // AttachPlaceAt gave a value here, because the rules answered SnapIn only when at.HasValue
        // was true.
        d.SnapAt   = at!.Value;

        // Ended through the dispatcher: Dragging is raised inside the
        // window's own drag loop.
        Dispatcher.BeginInvoke(DispatcherPriority.Send,
            new Action(() => window.EndCaptionDrag()));
    }

    /// <summary>
    /// The caption drag ended. A window that was marked to snap in
    /// goes back into the strip; a drag without a drop point was
    /// cancelled; any other drop ends the gesture where it is.
    /// </summary>
    private void SessionWindowDropped(SessionWindow window, ScreenPoint? cursor)
    {
        if (_drag is not { } d) return;
        if (StateOfWindow(window) is not { } state || !ReferenceEquals(d.State, state)) return;

        // The snap-in mark is cleared before SnapIn is queued, so a second Dropped for the same
        // window cannot queue it twice.
        if (ReferenceEquals(d.SnapFrom, window))
        {
            d.SnapFrom = null;
            int at = d.SnapAt;
            // The index is copied now. SnapIn runs after the caption loop has let go, at input
            // priority, and must not see a later value.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => SnapIn(d, at));
            return;
        }
        // A loop that ended without a drop point was cancelled, and the
        // rules are asked before anything is undone.
        if (!cursor.HasValue)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => CancelGesture(d));
            return;
        }
        // Release(false) is a drop outside the strip. The window stays where it was dropped.
        d.Rules.Release(false);
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => EndGesture(d));
    }

    /// <summary>
    /// The tab goes back into the strip, the way it came out. While the
    /// primary button is still down the strip gesture continues, so the
    /// move does not need a second press of the button.
    /// </summary>
    private void SnapIn(TabDrag d, int at)
    {
        // The queued call is stale if a newer gesture has replaced this one or the rules have
        // already ended it.
        if (!ReferenceEquals(_drag, d) || d.Rules.Ended) return;
        ConnectionTabState state = d.State;
        // The session closed, or the tab came back some other way, while the call was queued. The
        // gesture is dropped without touching the strip.
        if (!_tabs.Contains(state) || !state.IsDetached) { _drag = null; return; }

        ReturnTab(state, at, d.PlacementBefore, d.Rules.StartedDetached);
        AppLog.Write("detach", $"'{state.Client.Name}' snapped into the strip at {at}");

        // The hidden window keeps the size it is to come back with.
        if (TabDragDrop.RestoredAfterSnapIn(d.PlacementBefore) is { } restored)
            state.Window?.SizeHidden(restored);

        // The strip drag picks up only if the tab really sits in the strip. Calling StripDragMoved
        // at once places it under the cursor without waiting for the next mouse move.
        if (TabDragScreen.PrimaryButtonDown()
            && ConnectionTabsCtrl.Items.Contains(state.TabItem))
        {
            BeginStripDrag(state.TabItem);
            StripDragMoved(state.TabItem);
            return;
        }
        // The button is already up, so the snap-in is the drop itself.
        d.Rules.Release(true);
        EndGesture(d);
    }

    /// <summary>
    /// A cancel: the rules decide whether the window is put back where
    /// it was or the tab gets back its place in the strip.
    /// </summary>
    private void CancelGesture(TabDrag d)
    {
        // The rules answer Cancel before anything is undone. Every branch below follows that
        // answer, and the gesture is ended in all cases.
        TabDragEnd end = d.Rules.Cancel();
        ConnectionTabState state = d.State;
        if (_tabs.Contains(state))
        {
            if (end is TabDragEnd.RestoreWindow)
            {
                // A tab that was already put back into the strip is detached again first, so that
                // a window exists to put back.
                if (!state.IsDetached) DetachTab(state, null);
                // DetachTab may not give a window, so IsDetached is checked again before PutBack.
                if (state.IsDetached)
                    state.Window!.PutBack(TabDragDrop.PutBack(d.WindowRect, d.PlacementBefore));
            }
            else if (end is TabDragEnd.ReturnToStripIndex)
            {
                if (state.IsDetached)
                    ReturnTab(state, d.Rules.StripIndex, null, false);
                else
                {
                    int at = ConnectionTabsCtrl.Items.IndexOf(state.TabItem);
                    // A negative index means the tab is not in the strip. An equal index means it
                    // never moved, so nothing is reordered.
                    if (at >= 0 && at != d.Rules.StripIndex)
                    {
                        ConnectionTabsCtrl.Items.Remove(state.TabItem);
                        // Removing the tab shortens the list by one, so the saved index is clamped
                        // to the new count.
                        ConnectionTabsCtrl.Items.Insert(
                            Math.Clamp(d.Rules.StripIndex, 0, ConnectionTabsCtrl.Items.Count),
                            state.TabItem);
                    }
                }
            }
            AppLog.Write("detach", $"'{state.Client.Name}': the drag was cancelled ({end})");
        }
        EndGesture(d);
    }

    private void EndGesture(TabDrag d)
    {
        // Only the current gesture clears _drag; a stale one still hides its overlays.
        if (ReferenceEquals(_drag, d)) _drag = null;
        HideDragOverlays();
        ConnectionTabState state = d.State;
        if (!_tabs.Contains(state)) return;

        Window w = WindowOf(state);
        // A minimized window is restored before Activate so the focus that follows lands in a
        // visible window.
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
        if (!state.IsDetached) ConnectionTabsCtrl.SelectedItem = state.TabItem;
        FocusMovedSession(state);
    }

    /// <summary>
    /// A gesture is about one state: when its session ends, the gesture
    /// ends with it and never outlives it. The strip drag is abandoned
    /// only when a strip drag is going, and the overlays are taken down
    /// otherwise.
    /// </summary>
    private void ForgetDragOf(ConnectionTabState state)
    {
        // With no strip drag under way, a pending press on this tab is forgotten even when no
        // gesture holds the state.
        if (!_tabDragActive && ReferenceEquals(_tabDragItem, state.TabItem)) _tabDragItem = null;

        TabDrag? d = _drag;
        if (d is null || !ReferenceEquals(d.State, state)) return;

        // Cancel is asked only to end the rules. Nothing is put back, because the session is gone.
        d.Rules.Cancel();
        _drag = null;
        // A strip drag that is going, or only armed, ends through its own quiet path. That path
        // takes care of the cursor and overlays itself.
        if (_tabDragActive || _tabDragItem is not null)
        {
            EndStripDragQuietly();
            return;
        }
        System.Windows.Input.Mouse.OverrideCursor = null;
        HideDragOverlays();
    }

    // ================================================================
    // The drag's overlays: the marker at the strip and the thumbnail
    // at the cursor. Owned by this window, never activated, out of the
    // taskbar, and made overlays natively ([TabDragScreen.MakeOverlay]).
    // ================================================================

    private nint MarkerHandle => _dragMarker != null
        ? new System.Windows.Interop.WindowInteropHelper(_dragMarker).Handle : 0;

    private nint GhostHandle => _dragGhost != null
        ? new System.Windows.Interop.WindowInteropHelper(_dragGhost).Handle : 0;

    private Window NewOverlayWindow(double width, double height)
    {
        Window overlay = new()
        {
            WindowStyle       = WindowStyle.None,
            ResizeMode        = ResizeMode.NoResize,
            ShowInTaskbar     = false,
            ShowActivated     = false,
            Topmost           = true,
            Focusable         = false,
            Owner             = this,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -32000, Top = -32000,
            Width = width, Height = height,
        };
        // Made an overlay as soon as the window has its handle.
        overlay.SourceInitialized += (_, _) =>
            TabDragScreen.MakeOverlay(
                new System.Windows.Interop.WindowInteropHelper(overlay).Handle);
        return overlay;
    }

    private void ShowDragMarker(double along)
    {
        if (StripHeader is not { } header) return;
        bool horizontal = TabStripGeometry.IsHorizontal(header);
        double length = horizontal ? header.ActualWidth : header.ActualHeight;
        // The marker is 3 wide and centred on along. The clamp keeps it inside the header: for a
        // 200-long header, along stays between 1.5 and 198.5. Math.Max keeps the range valid when
        // the header is shorter than 3.
        along = Math.Clamp(along, 1.5, Math.Max(1.5, length - 1.5));

        Rect local = horizontal
            ? new Rect(along - 1.5, 4, 3, Math.Max(1, header.ActualHeight - 8))
            : new Rect(4, along - 1.5, Math.Max(1, header.ActualWidth - 8), 3);
        System.Windows.Point tl, br;
        try
        {
            tl = header.PointToScreen(local.TopLeft);
            br = header.PointToScreen(local.BottomRight);
        }
        catch (InvalidOperationException) { return; }

        if (_dragMarker == null)
        {
            _dragMarker = NewOverlayWindow(3, 24);
            _dragMarker.SetResourceReference(BackgroundProperty, "Brush.Primary");
            // Clearing the field on Closed lets the next call build a new marker instead of
            // showing a closed window.
            _dragMarker.Closed += (_, _) => _dragMarker = null;
        }
        if (!_dragMarker.IsVisible) _dragMarker.Show();
        TabDragScreen.PlaceOnTop(MarkerHandle, new ScreenRect(
            (int)Math.Round(tl.X), (int)Math.Round(tl.Y),
            (int)Math.Round(Math.Max(br.X, tl.X + 2)), (int)Math.Round(Math.Max(br.Y, tl.Y + 2))));
    }

    private void HideDragMarker()
    {
        if (_dragMarker is { IsVisible: true } m) m.Hide();
    }

    private void ShowDragGhost(ConnectionTabState state, ScreenPoint cursor)
    {
        if (_dragGhost == null)
        {
            _dragGhostText = new TextBlock
            {
                FontSize = 12, MaxWidth = SidebarMinWidth, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            _dragGhostText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text");
            Border frame = new()
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 5, 10, 5),
                Child = _dragGhostText,
            };
            frame.SetResourceReference(Border.BackgroundProperty, "Brush.Surface");
            frame.SetResourceReference(Border.BorderBrushProperty, "Brush.Primary");
            _dragGhost = NewOverlayWindow(double.NaN, double.NaN);
            _dragGhost.SizeToContent = SizeToContent.WidthAndHeight;
            _dragGhost.Content = frame;
            // The text block belongs to the ghost window, so both are dropped together.
            _dragGhost.Closed += (_, _) => { _dragGhost = null; _dragGhostText = null; };
        }
        // The live title text is preferred; the client name is used when the tab has none.
        _dragGhostText!.Text = state.TitleText?.Text ?? state.Client.Name;
        if (!_dragGhost.IsVisible) _dragGhost.Show();

        // The thumbnail is placed by the cursor, at the screen's scale
        // there ([TabDragDrop.GhostTopLeft]).
        TabDragScreen.MoveOnTop(GhostHandle,
            TabDragDrop.GhostTopLeft(cursor, TabDragScreen.ScaleAt(cursor)));
    }

    private void HideDragOverlays()
    {
        HideDragMarker();
        if (_dragGhost is { IsVisible: true } g) g.Hide();
    }

    // ================================================================
    // Home page
    // ================================================================

    private void RefreshHomeStrip()
    {
        AppSettings settings = SettingsService.Load();

        // The badge names the storage the settings route to.
        var (storage, storageIcon) = settings.IsPamGatewayMode
            ? (LocalizationService.T("PAM Gateway"), "shield")
            : settings.IsBraromexCloudMode ? ("BURSUcloud", "cloud")
            : settings.IsPostgreSqlMode ? ("PostgreSQL", "database")
            : (LocalizationService.T("Local database"), "drive");
        HomeStorageText.Text                = storage;
        HomeStorageIcon.Data                = PaletteResource<Geometry>("Icon." + storageIcon);
        ShowHomeStorageCount();

        int open = _tabs.Count;
        HomeSessionsText.Text               = LocalizationService.N("{0} open", open);
        HomeSessionsDot.SetResourceReference(Shape.FillProperty,
            open > 0 ? "Brush.Success" : "Brush.TextHint");
        HomeSessionsSubText.Text            = open > 0
            ? LocalizationService.T("Ctrl+Tab switches between them")
            : LocalizationService.T("No session is open");
        // With no session open the cell is disabled, because its click would have nothing to show.
        HomeSessionsCell.IsEnabled          = open > 0;

        // With no current version known, the text is left empty.
        HomeVersionText.Text                = UpdateService.CurrentVersion()?.ToString(3) ?? "";
        ShowHomeVersion();
    }

    /// <summary>
    /// The version row: names the pending update when there is one.
    /// </summary>
    private void ShowHomeVersion()
    {
        // The row may be asked for before its elements exist, and then nothing is written.
        if (HomeVersionSubText == null) return;
        UpdateService.UpdateInfo? update = _pendingUpdate;
        HomeVersionSubText.Text = update != null
            ? LocalizationService.T("Version {0} is available", update.Version)
            : LocalizationService.T("Check for updates");
        HomeVersionIcon.SetResourceReference(
            Controls.Icon.ForegroundProperty, update != null ? "Brush.Favorite" : "Brush.Primary");
    }

    /// <summary>
    /// The count under the storage row: stored and openable.
    /// </summary>
    private void ShowHomeStorageCount()
    {
        if (HomeStorageSubText == null) return;
        HomeStorageSubText.Text = CountLabels.StorageSummary(
            _vm.TotalClientCount, _vm.OpenableCredentialCount);
    }

    private void HomeSessionsCell_Click(object sender, RoutedEventArgs e)
    {
        // Back to the first strip tab, or else the first open session.
        ConnectionTabState? state = StripTabs.FirstOrDefault() ?? _tabs.FirstOrDefault();
        if (state != null) ShowTab(state);
    }

    private void HomeAllRecent_Click(object sender, RoutedEventArgs e)
    {
        // The recent filter is not offered in gateway mode.
        if (_vm.Db?.IsPamGateway == true) return;
        SetSidebarMode(false);
        _vm.ClientFilter = "recent";
        ApplyFilterButtonVisuals();
    }

    /// <summary>
    /// Whether the two Home lists tuck one under the other: the page is
    /// narrower than the two-column width.
    /// </summary>
    internal static bool HomeListsStacked(double pageWidth) =>
        pageWidth < HomeListsTwoColumnMin;

    /// <summary>
    /// Tucks the two Home lists one under the other once the page is
    /// too narrow for two columns, and lays them side by side again
    /// when it is wide enough.
    /// </summary>
    private void WelcomeContent_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The vertical scrollbar's width comes off the page before the
        // comparison against the two-column width.
        bool stacked = HomeListsStacked(e.NewSize.Width - WelcomeContent.Padding.Left
            - WelcomeContent.Padding.Right - SystemParameters.VerticalScrollBarWidth);
        // In the stacked layout the side list moves to row 1 of column 0. The gap and side column
        // collapse to zero width, and a top margin of 16 replaces the column gap. Side by side, the
        // side column keeps at least 240, so 320 + 16 + 240 still fits the narrowest two-column page
        // once the page's 24 px margins come off.
        HomeListsMain.MinWidth = stacked ? 0 : 320;
        HomeListsGap.Width = new GridLength(stacked ? 0 : 16);
        HomeListsSide.Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        HomeListsSide.MinWidth = stacked ? 0 : 240;
        Grid.SetColumn(HomeSideColumn, stacked ? 0 : 2);
        Grid.SetRow(HomeSideColumn, stacked ? 1 : 0);
        HomeSideColumn.Margin = new Thickness(0, stacked ? 16 : 0, 0, 0);
    }

    /// <summary>
    /// One row of the Home recent list: the same badge, label stripe,
    /// name and session dot as a sidebar row, with an inline [Connect]
    /// on hover so Home sessions stay one click away.
    /// </summary>
    private UIElement BuildRecentRow(Client c, bool divider, DateTime nowUtc)
    {
        // The name takes the width it needs, the host follows, and the
        // time since the last session is pinned to the trailing edge;
        // the hover actions swap into the same trailing column.
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement badge = TypeBadge(c.GlyphType, new Thickness(0, 0, 10, 0));
        grid.Children.Add(badge);
        if (LabelStripe(c) is { } row)
            grid.Children.Add(row);

        StackPanel nameColumn = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        nameColumn.Children.Add(ThemeResource.Bind(new TextBlock
        {
            Text              = c.Name,
            FontSize          = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming      = TextTrimming.CharacterEllipsis,
        }, TextBlock.ForegroundProperty, "Brush.TextPrimary"));
        nameColumn.Children.Add(MarkAfterName(c));
        SessionDot dot = _vm.OpenDotOf(c);
        if (dot != SessionDot.None)
        {
            Ellipse indicator = new()
            {
                Width = 6, Height = 6, Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            PaintDot(indicator, dot);
            nameColumn.Children.Add(indicator);
        }
        Grid.SetColumn(nameColumn, 1);
        grid.Children.Add(nameColumn);

        StackPanel info = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        TextBlock? hostText = null;
        if (!string.IsNullOrWhiteSpace(c.Host))
            info.Children.Add(hostText = ThemeResource.Bind(new TextBlock
            {
                Text              = c.HostDisplay + c.DisplayPort,
                FontFamily        = ThemeResource.MonoFont,
                FontSize          = 11,
                MaxWidth          = 220,
                TextTrimming      = TextTrimming.CharacterEllipsis,
                Margin            = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            }, TextBlock.ForegroundProperty, "Brush.TextMuted"));
        info.Children.Add(ThemeResource.Bind(new TextBlock
        {
            Text = RecentRule.Ago(c.LastConnectedAt, nowUtc, TimeZoneInfo.Local), FontSize = 11, MinWidth = 78,
            TextAlignment = TextAlignment.Right,
            Margin       = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip      = c.LastConnectedDisplay,
        }, TextBlock.ForegroundProperty, "Brush.TextHint"));
        Grid.SetColumn(info, 2);
        grid.Children.Add(info);

        Border rec = ThemeResource.Bind(new Border
        {
            Child           = grid,
            Tag             = c,
            Cursor          = System.Windows.Input.Cursors.Hand,
            MinHeight       = 40,
            Padding         = new Thickness(8, 6, 4, 6),
            BorderThickness = new Thickness(0, divider ? 1 : 0, 0, 0),
            Background      = Brushes.Transparent,
        }, Border.BorderBrushProperty, "Brush.Border");
        // The host column's ellipsis re-settles when the row width
        // changes: up to 30% of the row width, capped at 220.
        if (hostText is not null)
            rec.SizeChanged += (_, e) =>
                hostText.MaxWidth = Math.Min(220, e.NewSize.Width * 0.30);

        Button Action(string text, string style, Action run)
        {
            Button b = new() { Content = text, Style = (Style)Application.Current.FindResource(style),
                Padding = new Thickness(10, 2, 10, 2), MinHeight = 26, Margin = new Thickness(6, 0, 0, 0) };
            // The click is marked handled so it does not reach the row and start a second connect.
            b.Click += (_, e) => { e.Handled = true; run(); };
            return b;
        }
        StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        Button connect = Action(LocalizationService.T("Connect"), "PrimaryBtn", () => HandleConnect(c));
        PamClosedWay.ConnectControl(connect, c);
        actions.Children.Add(connect);
        // SFTP is offered only for ssh records and never in gateway mode.
        if (c.Type == "ssh" && _vm.Db?.IsPamGateway != true)
            actions.Children.Add(Action("SFTP", "DefaultBtn", () => HandleConnect(c, true)));

        Button more = new() { Style = (Style)Application.Current.FindResource("DefaultBtn"),
            Padding = new Thickness(6, 2, 6, 2), MinHeight = 26, Margin = new Thickness(6, 0, 0, 0),
            ToolTip = LocalizationService.T("More"),
            Content = new Icon { Data = PaletteResource<Geometry>("Icon.dots"), Size = 14 } };
        more.Click += (_, e) =>
        {
            e.Handled = true;
            // The row's menu is shared through a resource. It is placed under this row each time
            // it opens, so it opens under the row that was clicked.
            if (ConnectionsScroller.TryFindResource("ConnectionRowMenu") is ContextMenu m)
                { m.PlacementTarget = rec; m.Placement = PlacementMode.Bottom; m.IsOpen = true; }
        };
        actions.Children.Add(more);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        PamClosedWay.Apply(rec, c);
        // On hover the info column and the actions swap. Both sit in column 2, so only one is
        // visible at a time.
        rec.MouseEnter += (_, _) => { rec.SetResourceReference(Border.BackgroundProperty, "Brush.Hover"); info.Visibility = Visibility.Collapsed; actions.Visibility = Visibility.Visible; };
        rec.MouseLeave += (_, _) => { rec.Background = Brushes.Transparent; info.Visibility = Visibility.Visible; actions.Visibility = Visibility.Collapsed; };
        // A release over the action buttons belongs to those buttons; only a release elsewhere on
        // the row connects, and only after confirmation.
        rec.MouseLeftButtonUp += (_, e) => { if (IsInside(e.OriginalSource as DependencyObject, actions)) return;
            if (ConfirmConnect(c)) HandleConnect(c); };
        return rec;
    }

    // --- Label strip (per-record/template colour) ---

    /// <summary>
    /// The thin coloured strip a row's left edge carries, in the tag's
    /// colour; none when the record has no colour.
    /// </summary>
    private Rectangle? LabelStripe(Client c)
    {
        string? colour = _vm.LabelColorOf(c);
        if (colour is null) return null;
        Rectangle r = new()
        {
            Width               = 3,
            RadiusX             = 1,
            RadiusY             = 1,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin              = new Thickness(-7, 2, 0, 2),
            IsHitTestVisible    = false,
        };
        r.SetResourceReference(Shape.FillProperty, TagColors.BrushKey(colour));
        return r;
    }

    /// <summary>
    /// Repaints a row's stripe from the tags: a copy shows its template's
    /// colour when the template is found, and the stripe collapses when
    /// there is no colour.
    /// </summary>
    private void PaintLabelStripe(Rectangle stripe, Client c)
    {
        // A record with an id of zero or less takes its colour from its source template. The
        // template must match both the id and the Uid, and otherwise the record's own colour is
        // used. Stored records are read through CurrentClient so a later tag change shows.
        Client owner = c.Id <= 0
            ? _vm.DuplicateSourceOf(c.Id) is { } source
                && _vm.Clients.FirstOrDefault(x => x.Id == source && x.Uid == c.Uid) is { } template
                    ? template
                    : c
            : CurrentClient(c);
        if (_vm.LabelColorOf(owner) is { } colour)
        {
            stripe.SetResourceReference(Shape.FillProperty, TagColors.BrushKey(colour));
            stripe.Visibility = Visibility.Visible;
        }
        else stripe.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The per-tag colour menu: the five named colours with a checkmark
    /// on the tag's own, and at the foot the remove-colour item.
    /// </summary>
    private ContextMenu TagColorMenu(string tag)
    {
        ContextMenu menu = new();
        // With no colour for the tag, current stays null and no item is checked.
        _vm.TagColorMap.TryGetValue(TagColors.Key(tag), out string? current);
        menu.Items.Add(ColorItem("red",    "Red"));
        menu.Items.Add(ColorItem("amber",  "Amber"));
        menu.Items.Add(ColorItem("green",  "Green"));
        menu.Items.Add(ColorItem("blue",   "Blue"));
        menu.Items.Add(ColorItem("violet", "Violet"));
        menu.Items.Add(new Separator());
        menu.Items.Add(ColorItem(null, "No colour"));
        return menu;

        MenuItem ColorItem(string? colour, string name)
        {
            var item = new MenuItem { Header = LocalizationService.T(name),
                Icon = new Icon { Data = PaletteResource<Geometry>(colour is null ? "Icon.x" : "Icon.square"),
                    Size = 13, Foreground = colour is null ? Brushes.Transparent : TagColors.Brush(colour) },
                IsChecked = colour is not null && TagColors.Key(current) == TagColors.Key(colour),
                StaysOpenOnClick = true };
            item.Click += (_, _) => SetTagColor(tag, colour);
            return item;
        }
    }
}
