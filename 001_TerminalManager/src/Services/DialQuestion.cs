using System.Windows;

namespace TerminalManager.Services;

/// <summary>
/// Questions the offline watcher checks before it asks the user something, shared by the hosts.
/// </summary>
public static class DialQuestion
{
    /// <summary>
    /// Set while a sign-out is waiting; <see cref="AnsweredTooLate"/> checks it before any dialog test.
    /// </summary>
    public static volatile bool SignOutWaits;

    /// <summary>
    /// Refuses the prompt through the gate when there is no tracked window, or when the tracked
    /// window is still presented, and no dialog is open over it.
    /// </summary>
    /// <param name="owner">null when no window was tracked.</param>
    /// <param name="dialOver">reports whether a dialog is open on the target window.</param>
    /// <returns>true, unless the prompt was refused; then the gate's answer.</returns>
    public static bool NobodyToAsk(Window? owner, Func<bool>? dialOver)
    {
        // A non-null PresentationSource means the owner is still shown. A shown owner with an open
        // dialog, or a closed owner with one, skips the gate and returns true.
        if ((owner is null || PresentationSource.FromVisual(owner) is not null)
            && (dialOver is null || !dialOver()))
            return AutoReconnectGate.RefusePrompt();
        return true;
    }

    /// <summary>
    /// Whether a prompt decided now comes too late: true while a sign-out waits, otherwise whether
    /// a dialog is open. Evaluated on the owner's dispatcher (or the application's), and directly
    /// when there is none.
    /// </summary>
    /// <remarks>
    /// The sign-out test runs before the dialog test, so an open dialog never decides while a
    /// sign-out waits.
    /// </remarks>
    public static bool AnsweredTooLate(Window? owner, Func<bool>? dialOver)
    {
        var owningUi = owner?.Dispatcher ?? System.Windows.Application.Current?.Dispatcher;
        // With no dispatcher at all, the same test runs on the calling thread in the same order.
        if (owningUi is null) return SignOutWaits || (dialOver?.Invoke() ?? false);

        // Invoke blocks until the UI thread has run the test, so SignOutWaits and dialOver are
        // read together there.
        return owningUi.Invoke(() =>
        {
            // Ordered before the dialog test.
            if (SignOutWaits) return true;
            return dialOver?.Invoke() ?? false;
        });
    }
}
