using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace TerminalManager.Controls;

/// <summary>
/// Toolbar panel that measures its children at their full width and arranges
/// only the ones that fit, moving the rest into the More menu.
/// </summary>
public sealed class OverflowToolbarPanel : Panel
{
    /// <summary>
    /// Attached priority of a child; higher values stay on the bar longer, and the default 0 is the
    /// first candidate to overflow. Changing it remeasures the parent panel.
    /// </summary>
    public static readonly DependencyProperty KeepProperty =
        DependencyProperty.RegisterAttached(
            "Keep", typeof(int), typeof(OverflowToolbarPanel),
            new FrameworkPropertyMetadata(0,
                FrameworkPropertyMetadataOptions.AffectsParentMeasure));

    /// <summary>Priority saying never overflow.</summary>
    public const int Pinned = int.MaxValue;

    /// <summary>
    /// Read-only so that only the panel decides which buttons are in the menu; outside code can
    /// read it but not set it.
    /// </summary>
    private static readonly DependencyPropertyKey IsOverflowedKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "IsOverflowed", typeof(bool), typeof(OverflowToolbarPanel),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsOverflowedProperty =
        IsOverflowedKey.DependencyProperty;

    /// <summary>
    /// Overflowed children are still arranged, just far off to the left, and ClipToBounds keeps
    /// them from drawing.
    /// </summary>
    private const double Offstage = -100000;
    private bool _showMore;

    public static void SetKeep(UIElement element, int value)
        => element.SetValue(KeepProperty, value);

    public static int GetKeep(UIElement element)
        => (int)element.GetValue(KeepProperty);

    /// <summary>Whether the child is currently in the More menu.</summary>
    public static bool GetIsOverflowed(UIElement element)
        => (bool)element.GetValue(IsOverflowedProperty);

    /// <summary>The overflow button, exposed so a template can style it.</summary>
    public Button MoreButton { get; }

    public OverflowToolbarPanel()
    {
        // Without clipping, the offstage children could be painted outside the panel.
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Right;

        MoreButton = new Button
        {
            Content = new Icon
            {
                Data = Application.Current?.TryFindResource("Icon.dots") as System.Windows.Media.Geometry,
                Size = 16,
                Thickness = 2.6
            },
            Margin = new Thickness(0, 0, 8, 0)
        };
        MoreButton.Click += (_, _) => OpenMenu();
        // The overflow button itself is never one of the buttons it hides –
        // it has to stay reachable, whatever else is removed.
        SetKeep(MoreButton, Pinned);
        Children.Add(MoreButton);
    }

    /// <summary>The buttons that can be moved into the menu (not the More button).</summary>
    private IEnumerable<UIElement> Buttons()
        => InternalChildren.Cast<UIElement>().Where(c => c != MoreButton);

    /// <summary>The current overflow set.</summary>
    public IReadOnlyList<UIElement> Overflowed
        => Buttons().Where(GetIsOverflowed).ToList();

    protected override Size MeasureOverride(Size availableSize)
    {
        // Infinite width gives each child its full natural width, which is what the overflow rules
        // compare against the space on offer.
        var measureChild = new Size(double.PositiveInfinity, availableSize.Height);
        foreach (UIElement child in InternalChildren)
            child.Measure(measureChild);

        var buttons = Buttons().ToList();
        // Hidden holds indexes into buttons, so the list order here has to match the loop below.
        var hidden = ToolbarOverflowRules.Hidden(
            availableSize.Width,
            buttons.Select(b => new ToolbarOverflowRules.Item(
                b.DesiredSize.Width, GetKeep(b), GetKeep(b) == Pinned)).ToList(),
            MoreButton.DesiredSize.Width);

        // Hidden buttons leave the tab order; shown ones come back to it.
        for (int i = 0; i < buttons.Count; i++)
        {
            bool nowHidden = hidden.Contains(i);
            // Only changed buttons are touched, so a remeasure where nothing moves leaves focus
            // and tab stops alone.
            if (GetIsOverflowed(buttons[i]) == nowHidden)
                continue;

            buttons[i].SetValue(IsOverflowedKey, nowHidden);
            KeyboardNavigation.SetIsTabStop(buttons[i], !nowHidden);

            // A button that is hidden while it holds focus hands the focus
            // to the More button.
            if (nowHidden && buttons[i].IsKeyboardFocusWithin)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checked when the callback runs, not when it is queued: if a later measure
                    // has emptied the menu again, the More button is not shown and must not take
                    // focus.
                    if (_showMore)
                        MoreButton.Focus();
                }));
        }

        // Set after the loop, so the queued focus callbacks see the final value.
        _showMore = hidden.Count > 0;

        double width = Buttons().Where(b => !GetIsOverflowed(b)).Sum(b => b.DesiredSize.Width)
                       + (_showMore ? MoreButton.DesiredSize.Width : 0);

        double height = InternalChildren.Cast<UIElement>()
                            .Select(c => c.DesiredSize.Height).DefaultIfEmpty(0)
                            .Max();

        // Unbounded width, as in a StackPanel or ScrollViewer, returns the natural width;
        // otherwise the result is clamped so the panel never asks for more than it was given.
        return new Size(double.IsInfinity(availableSize.Width)
                            ? width
                            : Math.Min(width, availableSize.Width),
                        height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0;
        void Place(UIElement child, bool onBar)
        {
            var size = child.DesiredSize;
            child.Arrange(new Rect(
                onBar ? x : Offstage, 0,
                size.Width, Math.Max(size.Height, finalSize.Height)));
            if (onBar) x += size.Width;
        }

        // The More button goes first, so it sits at the left edge of the visible buttons.
        Place(MoreButton, _showMore);
        foreach (UIElement child in Buttons())
            Place(child, !GetIsOverflowed(child));

        return finalSize;
    }

    private void OpenMenu()
    {
        var menu = new ContextMenu
        {
            PlacementTarget = MoreButton,
            Placement = PlacementMode.Bottom
        };

        foreach (UIElement overflowed in Overflowed)
        {
            // Collapsed or hidden buttons get no menu entry, and anything that is not a button
            // cannot be pressed from the menu.
            if (overflowed is not ButtonBase button || button.Visibility != Visibility.Visible)
                continue;

            var item = new MenuItem
            {
                Header = button.Content is string s ? s
                    : !string.IsNullOrEmpty(AutomationProperties.GetName(button)) ? AutomationProperties.GetName(button)
                    : button.ToolTip as string ?? button.Content?.ToString(),
                IsEnabled = button.IsEnabled,
                ToolTip = button.ToolTip,
            };
            // A toggle in the menu mirrors and drives the toggle on the bar.
            if (button is ToggleButton toggle)
            {
                item.IsCheckable = true;
                item.IsChecked = toggle.IsChecked == true;
            }
            item.Click += (_, _) => Press(button);
            menu.Items.Add(item);
        }

        // An empty popup is not opened, for example when every overflowed child is collapsed.
        if (menu.Items.Count > 0)
            menu.IsOpen = true;
    }

    /// <summary>
    /// Lets the original button's Click handlers run; a toggle is flipped first.
    /// </summary>
    public static void Press(ButtonBase button)
    {
        // Same guard as a real click: a disabled button does nothing, even from the menu.
        if (!button.IsEnabled)
            return;

        // Raising Click alone does not flip a toggle, so it is flipped here first, and its
        // handlers see the new state.
        if (button is ToggleButton toggle)
            toggle.IsChecked = toggle.IsChecked != true;

        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
    }
}
