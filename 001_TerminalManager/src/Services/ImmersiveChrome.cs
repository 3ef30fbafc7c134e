using System.Windows;
using System.Windows.Shell;

namespace TerminalManager.Services;

/// <summary>
/// Hides a window's caption and resize border and restores exactly what was hidden.
/// </summary>
public sealed class ImmersiveChrome
{
    // Captured when the chrome is turned off: what turning it on hands back.
    private (double Height, Thickness Border)? _saved;

    /// <summary>True while the chrome is off; a second Off keeps the first saved values.</summary>
    public bool IsOff => _saved != null;

    public void Off(WindowChrome chrome)
    {
        // A second Off would save the zeros it set, and On could then never restore the real
        // values.
        if (_saved != null) return;
        _saved = (chrome.CaptionHeight, chrome.ResizeBorderThickness);
        chrome.CaptionHeight = 0;
        chrome.ResizeBorderThickness = new Thickness(0);
    }

    public void On(WindowChrome chrome)
    {
        // On without a prior Off leaves the chrome untouched.
        if (_saved is not { } saved) return;
        chrome.CaptionHeight = saved.Height;
        chrome.ResizeBorderThickness = saved.Border;
        // Cleared only after restoring, so the next Off saves fresh values.
        _saved = null;
    }
}
