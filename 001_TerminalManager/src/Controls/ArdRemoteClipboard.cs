namespace TerminalManager.Controls;

/// <summary>
/// Pure rules of the shared clipboard of the ARD viewer - separated from the control,
/// which depends on the real clipboard and a live session.
/// </summary>
internal static class ArdRemoteClipboard
{
    /// <summary>
    /// Maximum accepted number of characters of a text from the clipboard - 262 144.
    /// Longer text is truncated by <see cref="Cap"/>.
    /// </summary>
    public const int MaxAcceptedChars = 262144;

    /// <summary>
    /// Grace period (ms) - how long after my own input I still consider the focus
    /// to be mine. I insert text by Ctrl+V / Shift+Insert; by the time the clipboard poll reads it,
    /// keyboard focus has often already moved out of the viewer, and without this boundary the clipboard
    /// would never be written on the inserting side.
    /// </summary>
    public const int InputGraceMs = 2000;

    /// <summary>
    /// May we overwrite the clipboard LOCALLY with what came from the other side? Only while this viewer is
    /// visible and truly being used - otherwise a window sitting in the background would clobber what I copied
    /// elsewhere the moment a push arrives over the wire. "Being used" means focus within the viewer,
    /// OR (the window is active AND the video host is focused), OR input within the last
    /// <see cref="InputGraceMs"/> milliseconds.
    /// </summary>
    public static bool MayWriteLocalClipboard(bool visible, bool wpfFocusWithin, bool windowActive,
        bool videoHostFocused, long millisecondsSinceLastInput = long.MaxValue)
        => visible && (wpfFocusWithin || (windowActive && videoHostFocused)
            || millisecondsSinceLastInput <= InputGraceMs);

    /// <summary>
    /// Truncates the text to <see cref="MaxAcceptedChars"/> characters.
    /// </summary>
    public static string Cap(string text)
        => text.Length <= MaxAcceptedChars ? text : text[..MaxAcceptedChars];

    /// <summary>
    /// Text that I myself pushed to the Mac may come back in a later poll, either unchanged or in the
    /// Mac form produced by the clipboard codec. Writing it back would trigger another push: an oscillation
    /// at the poll rate. Both forms count as an echo.
    /// </summary>
    public static bool IsEchoOfOwnPush(string fromMac, string lastPushed)
        => lastPushed != null && (fromMac == lastPushed
            || fromMac == WelbeNo.Core.AppleClipboardCodec.ToMacText(lastPushed));
}
