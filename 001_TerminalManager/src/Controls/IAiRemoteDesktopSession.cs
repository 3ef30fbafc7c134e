namespace TerminalManager.Controls;

/// <summary>
/// A remote desktop the RDP assistant can see and drive: a screenshot of the current frame and
/// its pixel size, clicks, typed text, shortcuts, and the redirected clipboard that carries the
/// persistent PowerShell session. Every action returns false when it could not be sent.
/// </summary>
public interface IAiRemoteDesktopSession
{
    bool AiClipboardAvailable { get; }
    bool AiClick(int x, int y, string button);
    bool AiTypeText(string text);
    bool AiHotkey(IReadOnlyList<string> keys);
    bool AiSetClipboardText(string text);
    bool AiRestoreClipboard();
    /// <summary>Waits for remote clipboard text that starts with the marker and returns the rest, or null on timeout.</summary>
    Task<string?> WaitForAiClipboardAsync(string marker, TimeSpan timeout, CancellationToken cancellationToken);
    byte[]? CapturePng();
    (int W, int H) FrameSize { get; }
}
