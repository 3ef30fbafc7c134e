using System.Runtime.InteropServices;

namespace ZaltaRix.Rdp;

/// <summary>A rectangle of the desktop in pixels. Mirrors struct brdp_rect.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct RenlaNiaRect
{
    public int X, Y, W, H;
}
