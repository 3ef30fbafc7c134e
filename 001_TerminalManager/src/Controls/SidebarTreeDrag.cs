/*
 * Turns a press and move on a row of the list into a drag, shows where a release would land, and
 * passes the result to the drop callback. A press records the row under the pointer. Once the
 * pointer passes the system drag distance, Start takes mouse capture, dims the source row and adds
 * the adorner. Every later move, hover-open tick or scroll frame then runs Update, which picks a
 * target row, asks TreeDropPlanner for a zone and plan, and redraws. A release reads the last
 * plan, resets all drag fields in End, then awaits the drop callback. Escape, window deactivation,
 * lost capture or a released button cancel through the same End.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Services;
namespace TerminalManager.Controls;

/// <summary>
/// Drag-and-drop folder tree over a <see cref="TreeView"/>.
/// </summary>
public sealed class SidebarTreeDrag
{
    /// <summary>
    /// Rows are found only by these element names, so folder and item row templates must use
    /// exactly these names.
    /// </summary>
    public const string FolderRowName = "TreeFolderRow";
    public const string ItemRowName = "TreeItemRow";
    /// <summary>
    /// EdgeBand is the height in pixels at the top and bottom of the list where auto-scroll starts.
    /// MaxScrollStep is the largest scroll per frame, and it is also the chip's horizontal offset
    /// from the pointer.
    /// </summary>
    private const double EdgeBand = 28, MaxScrollStep = 14;
    private readonly ItemsControl _list;
    private readonly Func<bool> _canStart;
    private readonly Func<object, SidebarRow> _describe;
    private readonly Func<SidebarRow, TreeDropRules> _rules;
    private readonly Action<object> _expand;
    private readonly Func<SidebarRow, SidebarRow, TreeDropPlan, System.Threading.Tasks.Task> _drop;
    private readonly System.Windows.Threading.DispatcherTimer _hoverTimer;
    /// <summary>
    /// Row under the last qualifying press. It is set from the press until the release, or until
    /// the drag ends.
    /// </summary>
    private SidebarRow? _pressed;
    private FrameworkElement? _pressedElement;
    private Point _pressPoint;
    private bool _dragging;
    private TreeDropRules? _activeRules;
    private SidebarRow? _target;
    private FrameworkElement? _targetElement;
    private Point _last;
    /// <summary>
    /// Plan with no action. It is the idle value after End and the value used whenever there is no
    /// valid target.
    /// </summary>
    private TreeDropPlan _plan = new(TreeDropAction.None, "", null, 0, true, null, null);
    /// <summary>
    /// Opacity the source row had before it was dimmed; End restores it.
    /// </summary>
    private double _sourceOpacity = 1;
    private DropAdorner? _adorner;
    /// <summary>
    /// Data of the collapsed folder now being timed for hover-open; null when no timer is pending.
    /// </summary>
    private object? _hoverData;
    private double _scrollStep;
    private bool _scrolling;
    private ScrollViewer? _scroller;

    /// <summary>
    /// Callbacks: canStart gates each press, describe maps a row's DataContext to a SidebarRow,
    /// rules gives the drop rules for the source once per drag, expand opens a folder from its
    /// data, and drop performs the move.
    /// </summary>
    public SidebarTreeDrag(ItemsControl list, Window owner,
        Func<bool> canStart, Func<object, SidebarRow> describe,
        Func<SidebarRow, TreeDropRules> rules, Action<object> expand,
        Func<SidebarRow, SidebarRow, TreeDropPlan, System.Threading.Tasks.Task> drop)
    {
        _list = list;
        _canStart = canStart;
        _describe = describe;
        _rules = rules;
        _expand = expand;
        _drop = drop;
        // A 600 ms pause over the same collapsed folder expands it.
        _hoverTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input)
        { Interval = TimeSpan.FromMilliseconds(600) };
        _hoverTimer.Tick += HoverTimer_Tick;
        list.PreviewMouseLeftButtonDown += List_PreviewMouseLeftButtonDown;
        list.PreviewMouseMove += List_PreviewMouseMove;
        list.PreviewMouseLeftButtonUp += List_PreviewMouseLeftButtonUp;
        // If capture is lost, for example when another element takes it, the list no longer gets
        // the move and up events, so the drag is aborted.
        list.LostMouseCapture += (_, _) => { if (_dragging) Cancel(); };
        owner.PreviewKeyDown += (_, e) =>
        {
            if (_dragging && e.Key == Key.Escape) { Cancel(); e.Handled = true; }
        };
        // Switching away from the window cancels the drag, so a release outside the window cannot
        // leave it armed.
        owner.Deactivated += (_, _) => { if (_dragging) Cancel(); };
    }

    public bool IsDragging => _dragging;

    // ----- starting a drag ---------------------------------------------------

    private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared on every press, so a stale press from an earlier gesture can't start a drag.
        _pressed = null;
        // Double-clicks (ClickCount 2 or more) never start a drag, and neither does any press
        // while canStart returns false.
        if (e.ClickCount != 1 || !_canStart()) return;
        // A click on a button in the row is that button's click, not the start of a drag.
        if (FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(e.OriginalSource as DependencyObject) is not null) return;
        var (row, element) = RowFrom(e.OriginalSource as DependencyObject);
        // Empty placeholder rows can't be dragged.
        if (row is null || row.Kind == TreeRowKind.Empty) return;
        _pressed = row;
        _pressedElement = element;
        _pressPoint = e.GetPosition(_list);
        // Deliberately no CaptureMouse here: stealing capture on press breaks
        // the row's own click and double-click handling. Capture is taken only
        // once the gesture really becomes a drag.
    }

    private void List_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // During a drag, a button that is no longer down means it was released where the list did
        // not see it, so the drag is cancelled.
        if (_dragging)
        {
            if (e.LeftButton != MouseButtonState.Pressed) { Cancel(); return; }
            Update(e.GetPosition(_list));
            return;
        }
        if (_pressed is null) return;
        if (e.LeftButton != MouseButtonState.Pressed) { _pressed = null; return; }
        var p = e.GetPosition(_list);
        // The gesture waits only while both axes are under the threshold. With a 4-pixel
        // threshold, a move of (5, 0) starts the drag.
        if (Math.Abs(p.X - _pressPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - _pressPoint.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        Start(p);
    }

    /// <summary>Raised once a gesture becomes a drag.</summary>
    public event Action? Started;

    private void Start(Point p)
    {
        // _dragging is set before Started fires, so Started handlers already see IsDragging as
        // true.
        _dragging = true;
        Started?.Invoke();
        // Rules are read once per drag and reused by every Update.
        _activeRules = _rules(_pressed!);
        // The ScrollViewer is found once in the list's template and cached for all later drags.
        _scroller ??= FindDescendant<ScrollViewer>(_list);
        if (_pressedElement is not null)
        {
            _sourceOpacity = _pressedElement.Opacity;
            _pressedElement.Opacity = 0.45;     // the source row reads as "in flight"
        }
        var layer = AdornerLayer.GetAdornerLayer(_list);
        // Without an adorner layer the drag still works, but the only feedback is the cursor.
        if (layer is not null)
        {
            _adorner = new DropAdorner(_list);
            layer.Add(_adorner);
        }
        // Capture makes move and up events keep reaching the list after the pointer leaves it.
        _list.CaptureMouse();
        Update(p);
    }

    // ----- tracking ------------------------------------------------------------

    private void Update(Point p)
    {
        // Stores p so the hover timer and scroll frames can run Update again without a mouse
        // event.
        _last = p;
        var (row, element) = RowAt(p);
        var inside = new Rect(_list.RenderSize).Contains(p);
        // Outside the list's bounds there is no target. Inside, a gap between rows that is not
        // below the content keeps the previous target, so the indicator doesn't flicker.
        if (!inside)
        {
            _target = null;
            _targetElement = null;
        }
        else if (row is not null)
        {
            _target = row;
            _targetElement = element;
        }
        else if (IsBelowContent(p))
        {
            // Below the last row, a made-up Empty row stands for the end of the list. It has no
            // element and therefore no rect.
            _target = new SidebarRow(TreeRowKind.Empty, "", 0, 0, false, null, null, "");
            _targetElement = null;
        }
        var rect = RectOf(_targetElement);      // null also when the row was virtualised away (after scrolling)

        // There is no plan when there is no target or drag, or when the target row's element can
        // no longer be measured. The made-up Empty target has no element, so it still gets a plan,
        // with fraction 0.
        if (_target is null || _pressed is null || _activeRules is null ||
            (_targetElement is not null && rect is null))
        {
            _plan = new TreeDropPlan(TreeDropAction.None, "", null, 0, true, null, null);
            Render(null, null, null);
        }
        else
        {
            // Fraction is the pointer's position down the target row, from 0 at the top to 1 at
            // the bottom. A 24-pixel row with Top 100 and the pointer at 106 gives 0.25.
            var fraction = rect is { } r && r.Height > 0 ? (p.Y - r.Top) / r.Height : 0;
            // Items are dragged as items; every other kind of pressed row is dragged as a folder.
            var zone = TreeDropPlanner.ZoneFor(
                _pressed.Kind == TreeRowKind.Item ? TreeDragKind.Item : TreeDragKind.Folder,
                _target.Kind, fraction);
            _plan = TreeDropPlanner.Plan(Source(_pressed), Target(_target), zone, _activeRules);
            Render(_target, rect, zone);
        }
        // Hover-open and auto-scroll run even when no plan applies.
        Hover(_target);
        AutoScroll(p);
    }

    /// <summary>
    /// Folder sources always carry item id 0.
    /// </summary>
    private static TreeDragSource Source(SidebarRow row) =>
        row.Kind == TreeRowKind.Item ? new TreeDragSource(TreeDragKind.Item, row.Path, row.ItemId)
                                     : new TreeDragSource(TreeDragKind.Folder, row.Path, 0);

    private static TreeDropTarget Target(SidebarRow row) =>
        new(row.Kind, row.Path, row.ItemId, row.Expanded, row.FirstSubfolder);

    private void Render(SidebarRow? target, Rect? rect, TreeDropZone? zone)
    {
        // The cursor is updated even when there is no adorner. The adorner gets an insertion line,
        // an inside box or neither, plus a chip.
        var refused = _plan.Action == TreeDropAction.Refused;
        Mouse.OverrideCursor = refused ? Cursors.No : Cursors.Arrow;
        if (_adorner is null || _pressed is null) return;

        double? lineY = null, lineX = null;
        Rect? box = null;
        // An indicator is drawn only for a real action on a row that can be measured.
        if (target is not null && _plan.Action is not (TreeDropAction.None or TreeDropAction.Refused) && rect is { } r)
        {
            // Folder lines start at the folder's indentation, 8 pixels plus 16 per level, so a
            // level-2 folder at Left 0 gives x = 40. Item lines start at the row's left edge.
            var indent = target.Kind == TreeRowKind.Item ? r.Left : r.Left + 8 + target.Level * 16;
            var reorder = _plan.Action is TreeDropAction.ReorderFolder or TreeDropAction.MoveFolder;
            // In this case the line sits at the row's bottom but one level (16 pixels) deeper,
            // e.g. x = 56 for that level-2 folder.
            var insertAfterCollapsed = reorder && zone == TreeDropZone.After && _plan.AnchorFolder is not null && !_plan.After && target.Kind == TreeRowKind.Folder;
            if (zone == TreeDropZone.Inside) box = r;
            else if (insertAfterCollapsed) { lineY = r.Bottom; lineX = indent + 16; }
            else { lineY = zone == TreeDropZone.Before ? r.Top : r.Bottom; lineX = indent; }
        }

        string? second = null;
        // The refusal is a localisation key; a null refusal becomes an empty key.
        if (refused) second = LocalizationService.T(_plan.Refusal ?? "");
        else if (_plan.Action is TreeDropAction.MoveItem or TreeDropAction.MoveFolder)
            second = "→ " + DisplayPath(_plan.Parent);

        _adorner.Set(lineY, lineX, box, _last, _pressed.Label, second, refused);
    }

    /// <summary>
    /// A null or empty path shows the localised root label; any other path goes through
    /// FolderTree.Display.
    /// </summary>
    public static string DisplayPath(string path) =>
        string.IsNullOrEmpty(path) ? LocalizationService.T("(root — top level)") : FolderTree.Display(path);

    // ----- hover-open ----------------------------------------------------------

    private void Hover(SidebarRow? target)
    {
        // Only a collapsed folder can be hover-opened; any other target clears the candidate.
        object? wanted = target is { Kind: TreeRowKind.Folder, Expanded: false } ? target.Data : null;
        // If the candidate is unchanged, the running timer is left alone, so the 600 ms count
        // restarts only on a different folder.
        if (wanted == _hoverData) return;
        _hoverTimer.Stop();
        _hoverData = wanted;
        if (wanted is not null) _hoverTimer.Start();
    }

    private void HoverTimer_Tick(object? sender, EventArgs e)
    {
        // One-shot: the timer is stopped on every tick.
        _hoverTimer.Stop();
        if (!_dragging || _hoverData is null) return;
        var data = _hoverData;
        // Cleared before expanding, so a later tick cannot expand the same data again.
        _hoverData = null;
        _expand(data);
        // Expanding re-renders; re-evaluate the position against the new rows.
        _list.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            () => { if (_dragging) Update(_last); });
    }

    // ----- edge scrolling ------------------------------------------------------

    private void AutoScroll(Point p)
    {
        var height = _list.ActualHeight;
        double step = 0;
        // The step grows linearly with depth into the edge band. At the top, p.Y = 7 gives
        // -(21/28)*14 = -10.5 pixels per frame. At the edge or beyond it, the step is capped at
        // 14.
        if (p.Y < EdgeBand) step = -Math.Min(1, (EdgeBand - p.Y) / EdgeBand) * MaxScrollStep;
        else if (p.Y > height - EdgeBand) step = Math.Min(1, (p.Y - (height - EdgeBand)) / EdgeBand) * MaxScrollStep;
        _scrollStep = step;
        // The frame handler is attached at most once, which _scrolling tracks.
        if (step != 0 && !_scrolling)
        {
            CompositionTarget.Rendering += OnFrame;       // frame-driven and self-stopping
            _scrolling = true;
        }
        else if (step == 0 && _scrolling) StopScrolling();
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // Stops itself once the drag has ended, when no scroll viewer exists, or when the step has
        // dropped to zero.
        if (!_dragging || _scroller is null || _scrollStep == 0) { StopScrolling(); return; }
        var before = _scroller.VerticalOffset;
        _scroller.ScrollToVerticalOffset(before + _scrollStep);
        // Update runs only when the offset really moved, so nothing is recomputed while pinned at
        // a scroll limit.
        if (_scroller.VerticalOffset != before) Update(_last);      // rows slid under the pointer
    }

    private void StopScrolling()
    {
        // Can be called whether scrolling is active or not; it always zeroes the step.
        if (_scrolling) CompositionTarget.Rendering -= OnFrame;
        _scrolling = false;
        _scrollStep = 0;
    }

    // ----- completion ------------------------------------------------------------

    private async void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A release without a drag is a plain click: the pending press is dropped and the event
        // goes on.
        if (!_dragging) { _pressed = null; return; }
        // Marked handled so elements below the list don't also treat the release that ends a drag
        // as their own.
        e.Handled = true;
        var source = _pressed;
        var target = _target;
        var plan = _plan;
        End();          // clears _pressed, so keep the references above
        if (source is null || target is null) return;
        // A None or Refused plan ends the drag without calling drop.
        if (plan.Action is TreeDropAction.None or TreeDropAction.Refused) return;
        // Drag state is already reset before this await, so a new drag can start while the drop is
        // still running.
        await _drop(source, target, plan);
    }

    private void Cancel() => End();

    private void End()
    {
        // _dragging is cleared first. Releasing capture below raises LostMouseCapture, whose
        // handler cancels only while dragging, so End does not run itself again.
        _dragging = false;
        _hoverTimer.Stop();
        _hoverData = null;
        StopScrolling();
        if (_list.IsMouseCaptured) _list.ReleaseMouseCapture();
        Mouse.OverrideCursor = null;
        // Restores the source row's opacity; the adorner and capture are also removed, and every
        // drag field goes back to its idle value.
        if (_pressedElement is not null) _pressedElement.Opacity = _sourceOpacity;
        if (_adorner is not null)
        {
            var layer = AdornerLayer.GetAdornerLayer(_list);
            layer?.Remove(_adorner);
        }
        _adorner = null;
        _pressed = null;
        _pressedElement = null;
        _target = null;
        _targetElement = null;
        _activeRules = null;
        _plan = new TreeDropPlan(TreeDropAction.None, "", null, 0, true, null, null);
    }

    // ----- geometry helpers --------------------------------------------------------

    private (SidebarRow? Row, FrameworkElement? Element) RowAt(Point p)
    {
        // Hit-tests in list coordinates. Empty space gives no visual and so no row.
        var hit = System.Windows.Media.VisualTreeHelper.HitTest(_list, p)?.VisualHit;
        return RowFrom(hit);
    }

    private (SidebarRow? Row, FrameworkElement? Element) RowFrom(DependencyObject? from)
    {
        // Walks up from the hit element and returns the first visible element named as a folder or
        // item row that has a DataContext. Reaching the list itself ends the search.
        for (var d = from; d is not null && !ReferenceEquals(d, _list); d = Parent(d))
        {
            if (d is FrameworkElement el && (el.Name == FolderRowName || el.Name == ItemRowName) &&
                el.IsVisible && el.DataContext is not null)
            {
                return (_describe(el.DataContext), el);
            }
        }
        return (null, null);
    }

    private bool IsBelowContent(Point p)
    {
        // An empty list counts as below content, so the made-up Empty target is used.
        if (_list.Items.Count == 0) return true;
        // After a scroll the last container may be virtualised away.
        if (_list.ItemContainerGenerator.ContainerFromIndex(_list.Items.Count - 1) is not FrameworkElement last)
            return false;
        var r = RectOf(last);
        // True only when the pointer is below the bottom edge of the last container.
        return r is { } rr && p.Y > rr.Bottom;
    }

    private Rect? RectOf(FrameworkElement? element)
    {
        // A hidden or missing element has no rect, and Update then makes no plan for it.
        if (element is null || !element.IsVisible) return null;
        try
        {
            // Translated into list coordinates so it matches the pointer positions from
            // GetPosition(_list).
            return new Rect(element.TranslatePoint(new Point(0, 0), _list), new Size(element.ActualWidth, element.ActualHeight));
        }
        catch (InvalidOperationException) { return null; }      // element left the visual tree mid-drag
    }

    /// <summary>
    /// Uses the visual parent for visuals and the logical parent otherwise, so a walk that starts
    /// on a text element still reaches its row.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject d) =>
        d is Visual or System.Windows.Media.Media3D.Visual3D
            ? System.Windows.Media.VisualTreeHelper.GetParent(d)
            : LogicalTreeHelper.GetParent(d);

    /// <summary>
    /// The start element itself is checked first.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? from) where T : DependencyObject
    {
        for (var d = from; d is not null; d = Parent(d))
        {
            if (d is T found) return found;
        }
        return null;
    }

    /// <summary>
    /// Depth-first, returning the first match in child order.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T found) return found;
            var deeper = FindDescendant<T>(child);
            if (deeper is not null) return deeper;
        }
        return null;
    }

    // ----- indicator adorner --------------------------------------------------------

    /// <summary>The line / target box / drag chip, drawn in the adorner layer so
    /// nothing shifts while hovering.</summary>
    private sealed class DropAdorner : Adorner
    {
        private string _label = "";
        /// <summary>
        /// Y and starting x of the insertion line, in list coordinates; a line is drawn only when
        /// both are set.
        /// </summary>
        private double? _lineY, _lineX;
        private Rect? _box;
        private Point _at;
        private string? _second;
        private bool _refused;

        public DropAdorner(UIElement adorned) : base(adorned)
        {
            // Not hit-test visible, so the overlay never takes mouse input from the list under it.
            IsHitTestVisible = false;
            // Its colours are read while it draws, so a theme switch mid-drag repaints it.
            ThemeRepaint.Register(this);
        }

        public void Set(double? lineY, double? lineX, Rect? box, Point at, string label, string? second, bool refused)
        {
            _lineY = lineY; _lineX = lineX; _box = box; _at = at; _label = label; _second = second; _refused = refused;
            // Stores the values and asks for a repaint; drawing happens on the next render pass.
            InvalidateVisual();
        }

        /// <summary>
        /// Looks up theme brushes through the adorned list's resources and falls back to fixed
        /// colours when a key is missing.
        /// </summary>
        private Brush Res(string key, Brush fallback) =>
            (AdornedElement as FrameworkElement)?.TryFindResource(key) as Brush ?? fallback;

        protected override void OnRender(DrawingContext dc)
        {
            var accent = Res("Brush.Primary", Brushes.DodgerBlue);

            if (_box is { } box)
            {
                // Cloned so the 0.35 opacity goes on a private copy, because a resource brush may
                // be frozen or shared.
                var tint = Res("Brush.PrimaryTint", Brushes.Transparent).Clone();
                tint.Opacity = 0.35;
                // Inset by 1 pixel horizontally and 0.5 vertically so the 1.5-pixel pen stays
                // inside the row; width and height never go below zero.
                dc.DrawRectangle(tint,
                    new Pen(accent, 1.5), new Rect(box.Left + 1, box.Top + 0.5, Math.Max(0, box.Width - 2), Math.Max(0, box.Height - 1)));
            }
            if (_lineY is { } y && _lineX is { } x)
            {
                var pen = new Pen(accent, 2.0);
                // The line runs to 6 pixels short of the list's right edge, and a dot of radius 3
                // marks its start.
                dc.DrawLine(pen, new Point(x, y), new Point(((FrameworkElement)AdornedElement).ActualWidth - 6, y));
                dc.DrawEllipse(accent, null, new Point(x, y), 3, 3);
            }

            // The chip names what a release here will do and is kept inside the list's width.
            var fe = (FrameworkElement)AdornedElement;
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface(TextElement.GetFontFamily(fe), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            var main = Res("Brush.TextPrimary", Brushes.Black);
            var sub = _refused ? Res("Brush.Danger", Brushes.IndianRed) : Res("Brush.TextMuted", Brushes.Gray);
            var label = new FormattedText(_label, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, typeface, 12, main, dpi)
            { MaxTextWidth = 260, Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
            FormattedText? second = null;
            if (!string.IsNullOrEmpty(_second))
                second = new FormattedText(_second, System.Globalization.CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, new Typeface(typeface.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    11, sub, dpi) { MaxTextWidth = 260, MaxLineCount = 3, Trimming = TextTrimming.CharacterEllipsis };
            // The chip is the wider of the two texts plus 8 pixels of padding on each side. Its
            // height is the texts plus 10, plus a 2-pixel gap when there is a second line.
            var w = Math.Max(label.WidthIncludingTrailingWhitespace, second?.WidthIncludingTrailingWhitespace ?? 0) + 16;
            var h = label.Height + (second is not null ? second.Height + 2 : 0) + 10;
            // The chip sits 14 pixels right of the pointer but is pulled left to stay 4 pixels
            // inside the list, and never past 0. A 300-wide list, a 120-wide chip and pointer x
            // 250 give min(264, 176) = 176.
            var x0 = Math.Min(_at.X + MaxScrollStep, Math.Max(0, fe.ActualWidth - w - 4));
            // The chip always sits 12 pixels below the pointer.
            var y0 = _at.Y + 12;
            dc.DrawRoundedRectangle(Res("Brush.Surface", Brushes.White), new Pen(Res("Brush.Border", Brushes.Silver), 1),
                new Rect(x0, y0, w, h), 4, 4);
            dc.DrawText(label, new Point(x0 + 8, y0 + 5));
            if (second is not null) dc.DrawText(second, new Point(x0 + 8, y0 + 5 + label.Height + 2));
        }
    }
}
