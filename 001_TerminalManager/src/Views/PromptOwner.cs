using System.Windows;

namespace TerminalManager.Views;

/// <summary>Choosing who owns a prompt or failure dialog.</summary>
/// <remarks>Prefer a foreground window that is neither the main window nor a session
/// tab, else the given session tab while it is open and visible, else the active
/// window or the main window.</remarks>
internal static class PromptOwner
{
    /// <summary>
    /// A foreground dialog that is not the main window or a tab wins, so a prompt never ends up
    /// behind another dialog.
    /// </summary>
    public static Window? ForSession(Window? active, SessionWindow? dialWindow, Window main)
    {
        if (active is not null && !ReferenceEquals(active, main) && active is not SessionWindow) return active;
        // A tab that has been closed for good or hidden cannot own the prompt, even while the
        // object is still alive.
        if (dialWindow is not null && !dialWindow.IsClosedForGood && dialWindow.IsVisible) return dialWindow;
        return active ?? main;
    }

    public static Window ForApp(Window? from, Window? active, Window main)
    {
        // Hidden windows are skipped, because a hidden owner would keep the dialog from showing.
        if (from is not null && from.IsVisible) return from;
        if (active is not null && active.IsVisible) return active;
        return main;
    }

    /// <summary>Who should own a failure dialog with no visual anchor of its own.</summary>
    /// <remarks>Taken from the caller's arguments; the main window is chosen only while
    /// it is visible and not minimised.</remarks>
    public static Window ForFailure(SessionWindow? tabWindow, Window? active, Window main)
    {
        if (active is not null && !ReferenceEquals(active, main) && active is not SessionWindow) return active;
        if (tabWindow is not null && !tabWindow.IsClosedForGood && tabWindow.IsVisible) return tabWindow;
        // A minimised main window is passed over here; the last fallback may still return it, and
        // Uncovered can restore it.
        if (main.IsVisible && main.WindowState != WindowState.Minimized) return main;
        return active ?? main;
    }

    /// <summary>"Which connection is this failure about" for the title bar.</summary>
    /// <remarks>The plain title when no connection name is given.</remarks>
    public static string FailureCaption(string title, string? connectionName)
    {
        // Whitespace-only names count as missing. For example, "Error" and "  db1 " give "Error —
        // db1".
        return string.IsNullOrWhiteSpace(connectionName)
            ? title
            : title + " — " + connectionName.Trim();
    }

    /// <remarks>Restores a minimised owner so that a dialog it owns can be seen.</remarks>
    public static Window Uncovered(Window owner)
    {
        if (owner.WindowState == WindowState.Minimized) owner.WindowState = WindowState.Normal;
        return owner;
    }
}
