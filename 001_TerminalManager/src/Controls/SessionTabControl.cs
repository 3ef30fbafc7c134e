using System.Collections.Specialized;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace TerminalManager.Controls;

/// <summary>
/// TabControl that handles Home and End only when they come from its tab
/// headers, and refreshes its automation peer's children when tabs are
/// removed, replaced or reset.
/// </summary>
public sealed class SessionTabControl : TabControl
{
    // Set while a refresh is queued, so a burst of changes raises one reset
    // of the automation peer's children rather than one per change.
    private bool _peerRefreshQueued;

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        // The base call runs first so the tab items are already updated when the peer's children
        // are rebuilt.
        base.OnItemsChanged(e);
        // Adds and moves are left out; only removals, replacements and resets queue a rebuild of
        // the peer's children.
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Move ||
            _peerRefreshQueued)
            return;
        // With no peer created yet there is nothing to refresh, so no work is queued.
        if (UIElementAutomationPeer.FromElement(this) is null)
            return;
        _peerRefreshQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Cleared before the reset, so a change made during it can queue another refresh.
            _peerRefreshQueued = false;
            UIElementAutomationPeer.FromElement(this)?.ResetChildrenCache();
        }));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Home and End from inside a tab's content are left to the base class untouched, so a text
        // box keeps its own caret keys.
        if ((e.Key == Key.End || e.Key == Key.Home) && !IsFromTabHeader(e.OriginalSource as DependencyObject))
            return;
        base.OnKeyDown(e);
    }

    private bool IsFromTabHeader(DependencyObject? element)
    {
        // This control's own tab items count as header, and so does the
        // header host the template names.
        var headerHost = Template?.FindName("TabHeaderHost", this) as DependencyObject;
        // Visual parents are followed where they exist and logical parents otherwise, so content
        // elements such as runs still reach their container. The walk stops at this control.
        for (var d = element; d != null && !ReferenceEquals(d, this); d = d is Visual or Visual3D
            ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is TabItem t && ItemsControl.ItemsControlFromItemContainer(t) == this ||
                headerHost is not null && ReferenceEquals(d, headerHost))
                return true;
        return false;
    }
}
