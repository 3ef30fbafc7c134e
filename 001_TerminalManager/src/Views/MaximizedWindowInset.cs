using System.Windows;

namespace TerminalManager.Views;

/// <summary>
/// A window drawn with its own caption is, when maximized, made larger than the monitor by
/// its resize border on every side. This keeps the content (and the popups placed against it)
/// inside the visible area by giving the root element a margin of that border while maximized.
/// </summary>
public static class MaximizedWindowInset
{
    public static void Attach(Window window, FrameworkElement root)
    {
        void Apply()
        {
            if (window.WindowState != WindowState.Maximized)
            {
                root.Margin = new Thickness(0);
                return;
            }
            root.Margin = SystemParameters.WindowResizeBorderThickness;
        }
        window.StateChanged += (_, _) => Apply();
        window.SourceInitialized += (_, _) => Apply();
        window.DpiChanged += (_, _) => Apply();
    }
}
