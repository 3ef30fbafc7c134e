using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// Keeps a window cloaked by the desktop window manager: it exists, takes no space on screen
/// and is not drawn, until released. A short wait can so end before its dialog ever shows.
/// Where the window manager refuses (no composition), the window simply shows as usual.
/// </summary>
internal static class WindowCloak
{
    private const int DwmwaCloak = 13;

    /// <summary>Cloaks the window; call once it has a handle (OnSourceInitialized).</summary>
    public static void Hold(Window window) => Set(window, true);

    /// <summary>Shows a cloaked window again.</summary>
    public static void Release(Window window) => Set(window, false);

    private static void Set(Window window, bool cloaked)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == nint.Zero) return;
        int value = cloaked ? 1 : 0;
        try
        {
            DwmSetWindowAttribute(handle, DwmwaCloak, ref value, sizeof(int));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            AppLog.Write("ui", "the window could not be cloaked: " + ex.GetType().Name);
        }
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}
