using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace TerminalManager.Views;

/// <summary>
/// Releases a dialog's owner while the dialog closes, and hands the focus back
/// to that owner if the dialog was the active window, so closing it does not
/// bring some other window to the front.
///
/// If the dialog is still on screen afterwards (another handler cancelled the
/// close), the owner is attached again.
/// </summary>
public static class OwnerStaysForward
{
    /// <summary>Hook a dialog that may become owned. Call once, before ShowDialog.</summary>
    public static void Attach(Window window) => window.Closing += OnClosing;

    private static void OnClosing(object? sender, CancelEventArgs e)
    {
        // A close that another handler has already cancelled, or a window with no owner, is left
        // alone.
        if (e.Cancel || sender is not Window window || window.Owner is not { } owner)
            return;

        // Must be read before the owner is cleared, because releasing the owner can change which
        // window is active.
        bool WasActiveDialog = window.IsActive;
        window.Owner = null;                // owner released; restored below if the dialog stays
        // The owner is only activated when the dialog held the focus, so closing a background
        // dialog does not steal focus.
        if (WasActiveDialog && owner.IsVisible)
            owner.Activate();

        // Runs once the closing has run its course: only a dialog that is still
        // shown, next to a still-shown owner, gets its owner back.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
        {
            // The owner is given back only when the dialog is still unowned and both windows still
            // have a presentation source, meaning neither has been closed.
            if (window.Owner is not null || PresentationSource.FromVisual(window) is null
                || PresentationSource.FromVisual(owner) is null)
            {
                return;
            }

            // Setting Owner can throw InvalidOperationException, for example while a window is
            // closing; the dialog then just stays unowned.
            try { window.Owner = owner; }
            catch (InvalidOperationException) { }
        });
    }
}
