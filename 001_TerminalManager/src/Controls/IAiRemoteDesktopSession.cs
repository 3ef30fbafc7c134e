namespace TerminalManager.Controls;

/// <summary>
/// What the assistant may do on a remote desktop: look at it, click, type, press key chords, and
/// pass text through the remote clipboard. Kept free of WPF so the agent can be tested without it.
/// </summary>
public interface IAiRemoteDesktopSession
{
    /// <summary>Whether clipboard text can go to and come from the remote.</summary>
    bool AiClipboardAvailable { get; }

    /// <summary>Pixel size of the current remote frame.</summary>
    (int Width, int Height) FrameSize { get; }

    /// <summary>A PNG of the current frame, or null when there is none yet.</summary>
    byte[]? CapturePng();

    /// <summary>Clicks <paramref name="button"/> ("left", "right" or "middle") at a frame pixel.</summary>
    bool AiClick(int x, int y, string button);

    /// <summary>Types text as key strokes.</summary>
    bool AiTypeText(string text);

    /// <summary>Presses the keys together and lets them go in reverse order.</summary>
    bool AiHotkey(IReadOnlyList<string> keys);

    /// <summary>Puts text on the remote clipboard, keeping what was there to restore.</summary>
    bool AiSetClipboardText(string text);

    /// <summary>Puts back the clipboard text kept by <see cref="AiSetClipboardText"/>.</summary>
    bool AiRestoreClipboard();

    /// <summary>Waits for the remote clipboard to carry <paramref name="marker"/>; the text, or null on timeout.</summary>
    Task<string?> WaitForAiClipboardAsync(string marker, TimeSpan timeout, CancellationToken cancellationToken);
}
