using System.Windows;
using System.Windows.Interop;
using WF = System.Windows.Forms;

namespace TerminalManager.Services;

/// <summary>
/// The monitors' work areas (the screen less the taskbar), in the units each caller needs,
/// and the height cap that keeps a tall dialog on its monitor.
/// </summary>
public static class MonitorWorkAreas
{
    /// <summary>Every monitor's work area in device-independent units of the primary monitor.</summary>
    public static IReadOnlyList<Rect> All()
    {
        var scale = PrimaryScale();
        return WF.Screen.AllScreens
            .Select(s => new Rect(s.WorkingArea.Left / scale, s.WorkingArea.Top / scale,
                s.WorkingArea.Width / scale, s.WorkingArea.Height / scale))
            .ToList();
    }

    /// <summary>
    /// Every monitor's work area in pixels, in workspace coordinates: the frame the saved window
    /// placements use, where 0,0 is the top left of the primary monitor's work area.
    /// </summary>
    public static IReadOnlyList<(int left, int top, int right, int bottom)> InWorkspaceCoordinates()
    {
        var primary = WF.Screen.PrimaryScreen;
        int dx = primary is null ? 0 : primary.WorkingArea.Left - primary.Bounds.Left;
        int dy = primary is null ? 0 : primary.WorkingArea.Top - primary.Bounds.Top;
        return WF.Screen.AllScreens
            .Select(s => (s.WorkingArea.Left - dx, s.WorkingArea.Top - dy,
                s.WorkingArea.Right - dx, s.WorkingArea.Bottom - dy))
            .ToList();
    }

    /// <summary>
    /// Keeps <paramref name="window"/> no taller than the work area of the monitor it opens on,
    /// so its buttons stay reachable; the cap is set again when it moves to another monitor.
    /// </summary>
    public static void CapHeightToMonitor(Window window)
    {
        void Cap()
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;
            var area = WF.Screen.FromHandle(handle).WorkingArea;
            var scale = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformToDevice.M22 ?? 1;
            window.MaxHeight = area.Height / (scale > 0 ? scale : 1);
        }
        window.SourceInitialized += (_, _) => Cap();
        window.DpiChanged += (_, _) => Cap();
        window.LocationChanged += (_, _) => Cap();
    }

    private static double PrimaryScale()
    {
        var main = Application.Current?.MainWindow;
        var scale = main is null ? 1 : PresentationSource.FromVisual(main)?.CompositionTarget?.TransformToDevice.M11 ?? 1;
        return scale > 0 ? scale : 1;
    }
}
