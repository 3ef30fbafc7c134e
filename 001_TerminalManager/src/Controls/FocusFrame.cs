using System.Windows;
using System.Windows.Input;

namespace TerminalManager.Controls;

/// <summary>
/// Suppresses the dotted keyboard-focus frame inside one element: whatever
/// element or content element gets keyboard focus within it loses its focus
/// visual style. WPF puts the frame on whatever holds logical focus
/// regardless of input device - on a row button, a grid cell, the whole
/// panel.
/// </summary>
public static class FocusFrame
{
    public static readonly DependencyProperty HideProperty =
        DependencyProperty.RegisterAttached(
            "Hide", typeof(bool), typeof(FocusFrame),
            new PropertyMetadata(false, OnHideChanged));

    /// <summary>
    /// One shared delegate, so RemoveHandler can take off exactly what AddHandler added.
    /// </summary>
    private static readonly KeyboardFocusChangedEventHandler ClearHandler = Clear;

    public static void SetHide(DependencyObject element, bool value) =>
        element.SetValue(HideProperty, value);

    public static bool GetHide(DependencyObject element) => (bool)element.GetValue(HideProperty);

    private static void OnHideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }
        // Removed first so toggling Hide on repeatedly never stacks handlers.
        element.RemoveHandler(Keyboard.PreviewGotKeyboardFocusEvent, ClearHandler);
        if (e.NewValue is true)
        {
            // handledEventsToo is true so the style is cleared even when a child already handled
            // the focus event.
            element.AddHandler(Keyboard.PreviewGotKeyboardFocusEvent, ClearHandler, true);
        }
    }

    /// <summary>
    /// Runs in the preview phase, before the focus frame is drawn on the new element; the change is
    /// permanent on that element.
    /// </summary>
    private static void Clear(object sender, KeyboardFocusChangedEventArgs e)
    {
        switch (e.NewFocus)
        {
            case FrameworkElement element:
                element.FocusVisualStyle = null;
                break;
            case FrameworkContentElement contentElement:
                contentElement.FocusVisualStyle = null;
                break;
        }
    }
}
