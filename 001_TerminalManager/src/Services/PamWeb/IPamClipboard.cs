namespace TerminalManager.Services.PamWeb;

/// <summary>
/// Clipboard writer that asks clipboard history (Windows 11 Win+V) not to
/// keep what we put there.
/// </summary>
public interface IPamClipboard
{
    /// <summary>
    /// Writes <paramref name="text"/> so no process that reads the clipboard
    /// persistently records it: clipboard history, Cloud Clipboard, and any
    /// enterprise <c>ExcludeClipboardContentFromMonitorProcessing</c> monitor.
    /// Latest-value-wins — the next write replaces this one; the store keeps
    /// no history of its own.
    /// </summary>
    void SetExcluded(string text);

    /// <summary>
    /// Windows' own clipboard sequence number. Read it before writing to know
    /// which write is ours; read it after to know whether anything has written
    /// since, without holding the text again.
    /// </summary>
    uint Sequence { get; }

    /// <summary>Clear the clipboard iff nothing has written since our own write.</summary>
    void Clear();
}
