namespace TerminalManager.Views;

/// <summary>
/// Pointer and window access for a tab drag.
/// </summary>
/// <remarks>
/// Two things live behind the seam, and they are the two a test must not touch:
/// the pointer and the window.
/// </remarks>
internal interface ITabDragScript
{
    /// <summary>
    /// Read from the seam rather than the OS, so tests can drive a drag without a real pointer.
    /// </summary>
    TerminalManager.Services.ScreenPoint Cursor { get; }
    bool PrimaryButtonDown { get; }
    bool EscapeDown { get; }

    /// <summary>
    /// Null when no work area is found at the point.
    /// </summary>
    TerminalManager.Services.ScreenRect? WorkAreaAt(TerminalManager.Services.ScreenPoint p);
    /// <summary>
    /// Null leaves the answer undetermined rather than yes or no.
    /// </summary>
    bool? ShowsWindowAt(nint target, TerminalManager.Services.ScreenPoint p);

    /// <summary>
    /// Join the OS move loop with <paramref name="hwnd"/> as the mover and return when it
    /// ends. Win32 refuses to start the capture unless the calling thread owns that window
    /// and pumps its queue.
    /// </summary>
    void MoveLoop(nint hwnd);
}
