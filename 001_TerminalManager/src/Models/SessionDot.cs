namespace TerminalManager.Models;

/// <summary>
/// The state a session's dot shows; None (the default) is a row with no open session.
/// </summary>
public enum SessionDot { None, Connected, ViaJumpHost, ViaLink, Connecting, Disconnected }

public static class SessionDots
{
    /// <summary>
    /// The link flag outranks the jump-host flag when both are set.
    /// </summary>
    public static SessionDot Of(bool connected, bool disconnected, bool viaJumpHost, bool viaLink = false)
        => !connected ? (disconnected ? SessionDot.Disconnected : SessionDot.Connecting)
         : viaLink ? SessionDot.ViaLink
         : viaJumpHost ? SessionDot.ViaJumpHost
         : SessionDot.Connected;

    /// <summary>
    /// This relies on declaration order, where a lower value ranks higher: Connected beats
    /// Disconnected. None (no session) loses to any state. Reordering the enum changes this result.
    /// </summary>
    public static SessionDot Best(SessionDot a, SessionDot b)
        => a != SessionDot.None && (b == SessionDot.None || (int)a <= (int)b) ? a : b;

    /// The WPF resource key of the state's brush; null for an unknown state.
    public static string? BrushKey(SessionDot dot) => dot switch
    {
        SessionDot.Connected => "Brush.SessionOk",
        SessionDot.ViaJumpHost => "Brush.SessionJump",
        SessionDot.ViaLink => "Brush.SessionLink",
        SessionDot.Connecting => "Brush.SessionWait",
        SessionDot.Disconnected => "Brush.SessionDown",
        _ => null,
    };

    public static string Tip(SessionDot dot) => dot switch
    {
        SessionDot.Connected => "Connected",
        SessionDot.ViaJumpHost => "Connected via jump host",
        SessionDot.ViaLink => "Connected via BURSUlink",
        SessionDot.Disconnected => "Disconnected",
        _ => "Connecting...",
    };
}
