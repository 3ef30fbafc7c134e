using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Controls;

/// <summary>
/// Stops an indeterminate progress bar's endless animation while its window is minimised, where
/// nobody sees it, and starts it again when the window comes back.
/// </summary>
public static class IndeterminateBar
{
    public static void PauseWhileMinimized(ProgressBar bar)
    {
        Window? window = null;
        bool paused = false;

        void Sync(object? sender, EventArgs e)
        {
            if (window is null) return;
            if (window.WindowState == WindowState.Minimized)
            {
                if (!bar.IsIndeterminate) return;
                paused = true;
                bar.IsIndeterminate = false;
            }
            else if (paused)
            {
                paused = false;
                bar.IsIndeterminate = true;
            }
        }

        // The bar finds its window once it is in the tree, and lets go of it when it leaves.
        bar.Loaded += (_, _) =>
        {
            if (window is not null) window.StateChanged -= Sync;
            window = Window.GetWindow(bar);
            if (window is null) return;
            window.StateChanged += Sync;
            Sync(null, EventArgs.Empty);
        };
        bar.Unloaded += (_, _) =>
        {
            if (window is null) return;
            window.StateChanged -= Sync;
            window = null;
            if (paused) { paused = false; bar.IsIndeterminate = true; }
        };
    }
}
