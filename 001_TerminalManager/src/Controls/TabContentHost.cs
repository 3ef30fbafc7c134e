using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TerminalManager.Services;

namespace TerminalManager.Controls;

/// <summary>
/// Renders a TabControl's tab contents in a host the tabs do NOT control.
///
/// This host owns a second panel; each content is shown by binding its
/// ContentPresenter's Content to the TabItem's Content, with nothing
/// ref-counted and nothing else touched.
/// </summary>
public sealed class TabContentHost : Grid
{
    public static readonly DependencyProperty OwnerTabsProperty =
        DependencyProperty.Register(nameof(OwnerTabs), typeof(TabControl), typeof(TabContentHost),
            new PropertyMetadata(null, (d, e) =>
                ((TabContentHost)d).Attach((TabControl?)e.OldValue, (TabControl?)e.NewValue)));

    public TabControl? OwnerTabs
    {
        get => (TabControl?)GetValue(OwnerTabsProperty);
        set => SetValue(OwnerTabsProperty, value);
    }

    // One presenter per tab, keyed by the TabItem so the pairing survives
    // collection restructuring.
    private readonly Dictionary<TabItem, ContentPresenter> _hosts = new();

    /// <summary>
    /// Detaching clears every presenter binding before the children go, so no content of the
    /// previous owner stays bound; the layout records are dropped too, since they refer to that
    /// owner's controls.
    /// </summary>
    private void Attach(TabControl? old, TabControl? now)
    {
        if (old != null)
        {
            ((INotifyCollectionChanged)old.Items).CollectionChanged -= OnItemsChanged;
            old.SelectionChanged -= OnSelectionChanged;
        }
        foreach (var p in _hosts.Values)
            BindingOperations.ClearBinding(p, ContentPresenter.ContentProperty);
        _hosts.Clear();
        _laidOut.Clear();
        Children.Clear();
        // A null owner leaves the host empty and unsubscribed.
        if (now == null) return;
        ((INotifyCollectionChanged)now.Items).CollectionChanged += OnItemsChanged;
        now.SelectionChanged += OnSelectionChanged;
        Sync();
    }

    // The tabs own SelectedIndex, so visibility follows from that here.
    // SelectionChanged bubbles from nested selectors as well; only the
    // owner's own event refreshes.
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Comparing with OwnerTabs ignores SelectionChanged events bubbling up from selectors
        // inside a tab's content.
        if (e.OriginalSource == OwnerTabs) ShowSelected();
    }

    // Tabs must arrive as presenters immediately, even if a cleanup pass is
    // still queued behind them.
    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        AddNew();
        ShowSelected();
        // Many collection changes in one burst share a single queued Sync; the flag is reset
        // before Sync runs so a change during it can queue another.
        if (_cleanupPosted) return;
        _cleanupPosted = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, () =>
        {
            _cleanupPosted = false;
            Sync();
        });
    }

    private bool _cleanupPosted;

    /// <summary>
    /// Track the tab collection now: remove presenters for closed tabs
    /// (clearing their bindings so a closed content is not held) and add
    /// one per new tab. Never re-render anything.
    /// </summary>
    internal void Sync()
    {
        var owner = OwnerTabs;
        if (owner == null) return;

        // A set gives constant-time membership checks while stale keys are collected; the ToList
        // copy lets the dictionary be changed inside the loop.
        var present = owner.Items.OfType<TabItem>().ToHashSet();
        foreach (var tab in _hosts.Keys.Where(t => !present.Contains(t)).ToList())
        {
            var p = _hosts[tab];
            BindingOperations.ClearBinding(p, ContentPresenter.ContentProperty);
            // Content is nulled after clearing the binding so the removed presenter drops its
            // reference to the closed tab's content.
            p.Content = null;
            Children.Remove(p);
            _hosts.Remove(tab);
        }

        // Drop laid-out records for controls no remaining presenter holds.
        var held = _hosts.Values
            .SelectMany(p => new[] { p.Content as UIElement, ContentOf(p) })
            .OfType<UIElement>().ToHashSet();
        // A control counts as held if it is either a presenter's Content or its first visual
        // child, so records for moved controls survive.
        _laidOut.RemoveWhere(c => !held.Contains(c));

        AddNew();
        ShowSelected();
    }

    private void AddNew()
    {
        var owner = OwnerTabs;
        if (owner == null) return;
        foreach (var tab in owner.Items.OfType<TabItem>())
        {
            if (_hosts.ContainsKey(tab)) continue;
            // New presenters start collapsed; ShowSelected decides which one becomes visible.
            var p = new ContentPresenter { Visibility = Visibility.Collapsed };
            p.SetBinding(ContentPresenter.ContentProperty,
                new Binding(nameof(TabItem.Content)) { Source = tab });
            _hosts[tab] = p;
            Children.Add(p);
            // ApplyTemplate creates the visual child now, so ContentOf can find it in the next
            // arrange pass.
            p.ApplyTemplate();
            InvalidateArrange();
        }
    }

    // Controls already measured and arranged; each control is laid out
    // once, and the record follows the control.
    private readonly HashSet<UIElement> _laidOut = new();

    private static UIElement? ContentOf(ContentPresenter p) =>
        VisualTreeHelper.GetChildrenCount(p) > 0 ? VisualTreeHelper.GetChild(p, 0) as UIElement : null;

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // The base arrange runs first so the visible presenter is placed before tabs behind are
        // handled.
        var result = base.ArrangeOverride(arrangeSize);
        LayOutTabsBehind(arrangeSize);
        return result;
    }

    private void LayOutTabsBehind(Size area)
    {
        var owner = OwnerTabs;
        // Sizes under one pixel are skipped so hidden tabs are not measured against an empty area.
        if (owner == null || area.Width < 1 || area.Height < 1) return;
        foreach (var (tab, p) in _hosts)
        {
            var content = ContentOf(p);
            if (content == null || _laidOut.Contains(content)) continue;

            // The host's own arrange just gave the selected control its room.
            // Only controls this host has never given room get hand-measured.
            if (p.Visibility == Visibility.Visible) { _laidOut.Add(content); continue; }
            // A tab removed but not yet cleaned up by the queued Sync is not laid out.
            if (!owner.Items.Contains(tab)) continue;

            // The control is recorded before the attempt, so a tab that throws is not retried on
            // every arrange.
            _laidOut.Add(content);
            // Laying out a tab that was never measured can throw; that tab
            // is logged and skipped.
            try
            {
                content.Measure(area);
                content.Arrange(new Rect(area));
            }
            catch (Exception ex)
            {
                AppLog.Write("tabs", $"a tab behind could not be laid out: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    // Only the selected tab's presenter is visible.
    private void ShowSelected()
    {
        var selected = OwnerTabs?.SelectedItem;
        foreach (var (tab, p) in _hosts)
        {
            // ReferenceEquals matches the TabItem instance itself; with no selection every
            // presenter collapses.
            p.Visibility = ReferenceEquals(tab, selected)
                ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
