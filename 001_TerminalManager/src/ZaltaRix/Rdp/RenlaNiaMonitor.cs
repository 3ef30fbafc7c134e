using System.Runtime.InteropServices;

namespace ZaltaRix.Rdp;

/// <summary>One monitor of a multi-monitor session, in desktop pixels. Mirrors struct brdp_monitor.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RenlaNiaMonitor
{
    public int X, Y, W, H;

    /// <summary>Non-zero for the primary monitor, which sits at (0,0).</summary>
    public int IsPrimary;
}
