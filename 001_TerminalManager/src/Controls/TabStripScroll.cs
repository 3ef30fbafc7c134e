using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TerminalManager.Controls;

/// <summary>
/// Keeps the selected tab in view inside the strip's scroll area: when the
/// selection moves off-screen, the strip scrolls to it rather than leaving
/// it cut off at an edge. Attach to the TabPanel's ScrollViewer.
/// </summary>
public static class TabStripScroll
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(TabStripScroll),
            new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject element, bool value) =>
        element.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject element) =>
        (bool)element.GetValue(EnabledProperty);

    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(TabStripScroll),
            new PropertyMetadata(false));

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Setting Enabled to false does nothing; the handlers stay attached once added.
        if (d is not ScrollViewer scroller || e.NewValue is not true) return;

        scroller.PreviewMouseWheel += OnWheel;
        scroller.SizeChanged += (_, _) => BringSelectedIntoView(scroller);

        // The hookup waits for Loaded because TemplatedParent is only reliable once the template
        // is in the tree.
        scroller.Loaded += (_, _) =>
        {
            // The owning TabControl is found through TemplatedParent.
            if (scroller.TemplatedParent is not TabControl tabs) return;
            // Hooked is stored on the TabControl so reloading the scroller does not subscribe
            // SelectionChanged twice.
            if (tabs.GetValue(HookedProperty) is true) return;
            tabs.SetValue(HookedProperty, true);

            tabs.SelectionChanged += (_, args) =>
            {
                // Selection changes also bubble from nested selectors;
                // only the TabControl's own ones count.
                if (args.OriginalSource != tabs) return;
                BringSelectedIntoView(scroller);
            };
            BringSelectedIntoView(scroller);
        };
    }

    // Post-layout so new tab containers are realised and tabs added while
    // another tab is selected land in view too.
    private static void BringSelectedIntoView(ScrollViewer scroller) =>
        scroller.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            if (scroller.TemplatedParent is not TabControl tabs) return;
            if (tabs.SelectedItem == null) return;
            // The selected item may itself be the container, as with TabItems; otherwise the
            // generator is asked for it, which returns nothing for an unrealised item.
            var container = tabs.SelectedItem as FrameworkElement
                ?? tabs.ItemContainerGenerator.ContainerFromItem(tabs.SelectedItem) as FrameworkElement;
            container?.BringIntoView();
        });

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Only a strip that can scroll sideways takes the wheel; otherwise the event passes on
        // untouched.
        if (sender is not ScrollViewer scroller || scroller.ScrollableWidth <= 0) return;
        // A wheel notch up (positive Delta) moves the strip left by the Delta value in pixels.
        scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset - e.Delta);
        e.Handled = true;
    }
}
