using System.Windows.Input;

namespace TerminalManager.Controls;

// Input types and rules for the remote desktop viewer, kept free of WPF elements and
// native surfaces so they can be exercised on their own.

/// <summary>
/// Left and right state of a pair of modifier keys.
/// </summary>
internal readonly record struct ArdSides(bool Left, bool Right);

/// <summary>
/// One keyboard event -- an X11 keysym and whether it went down or up.
/// </summary>
internal readonly record struct ArdKeyEvent(uint Keysym, bool Down);

/// <summary>
/// A dead key: the key, the spacing text it stands for, and the platform's own state for it.
/// </summary>
internal sealed record ArdDeadKey(Key Key, string Spacing, object? OsState);

/// <summary>
/// What one physical press of a key printed: the modifiers held, the text produced,
/// and the dead key it completes, if any.
/// </summary>
internal readonly record struct ArdTypedKey(ArdKeyModifiers Modifiers, string Produced, ArdDeadKey? Dead = null);

/// <summary>
/// Whether the viewer lets go of the keyboard when WPF focus moves: only when the new
/// focus is outside the control, the host is not taking focus, and the host has no
/// native focus.
/// </summary>
internal static class ArdFocusRules
{
    /// <summary>
    /// Focus is kept while any of the three holds, so moving focus into the native host surface
    /// does not drop the keyboard. Only a move to some element outside the control, with the host
    /// neither taking nor holding native focus, releases it.
    /// </summary>
    public static bool ReleaseOnWpfFocusLoss(
        bool newFocusInsideControl,
        bool hostTakingFocus,
        bool hostHasNativeFocus)
        => !newFocusInsideControl && !hostTakingFocus && !hostHasNativeFocus;
}
