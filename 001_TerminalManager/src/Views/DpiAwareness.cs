using System.Runtime.InteropServices;

namespace TerminalManager.Views;

/// <summary>How the process is scaled by Windows, for the log.</summary>
public static class DpiAwareness
{
    /// <summary>"unaware", "system", "per-monitor", "per-monitor v2" or "unknown".</summary>
    public static string State
    {
        get
        {
            try
            {
                var context = GetThreadDpiAwarenessContext();
                if (AreDpiAwarenessContextsEqual(context, new IntPtr(-4)))
                    return "per-monitor v2";
                return GetAwarenessFromDpiAwarenessContext(context) switch
                {
                    0 => "unaware",
                    1 => "system",
                    2 => "per-monitor",
                    _ => "unknown",
                };
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return "unknown";
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetThreadDpiAwarenessContext();

    [DllImport("user32.dll")]
    private static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);

    [DllImport("user32.dll")]
    private static extern bool AreDpiAwarenessContextsEqual(IntPtr a, IntPtr b);
}
