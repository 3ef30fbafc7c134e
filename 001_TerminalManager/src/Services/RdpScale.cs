using System;

namespace TerminalManager.Services;

/// <summary>
/// The arithmetic between a pane's size on screen and the desktop an RDP
/// server is asked for: device pixels, the desktop scale in percent, and the
/// limits the protocol puts on both.
/// </summary>
public static class RdpScale
{
    /// <summary>Smallest desktop side the protocol accepts.</summary>
    public const int MinSide = 200;

    /// <summary>Largest desktop side the protocol accepts.</summary>
    public const int MaxSide = 8192;

    /// <summary>Lowest and highest desktop scale the protocol accepts, in percent.</summary>
    public const int MinScale = 100, MaxScale = 500;

    /// <summary>A desktop size in pixels with its scale in percent.</summary>
    public readonly record struct Size(int W, int H, int Scale);

    /// <summary>A length in device pixels rounded to a whole pixel.</summary>
    public static double Px(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The desktop for a pane of the given device-pixel size. With HiDPI on the
    /// desktop has every device pixel and the screen's scale; with it off it has
    /// the logical size at 100 %.
    /// </summary>
    public static Size FromPhysical(int physW, int physH, double dpiX, bool hiDpi)
    {
        double dpi = dpiX > 0 ? dpiX : 1;
        if (hiDpi)
        {
            int scale = Math.Clamp((int)Px(dpi * 100), MinScale, MaxScale);
            return new Size(Width(physW), Height(physH), scale);
        }
        return new Size(Width((int)Px(physW / dpi)), Height((int)Px(physH / dpi)), 100);
    }

    /// <summary>The desktop for a pane measured in DIPs.</summary>
    public static Size Target(double dipW, double dipH, double dpiX, bool hiDpi)
    {
        double dpi = dpiX > 0 ? dpiX : 1;
        return FromPhysical((int)Px(dipW * dpi), (int)Px(dipH * dpi), dpi, hiDpi);
    }

    /// <summary>The size a desktop of the given scale has at 100 %.</summary>
    public static (int W, int H) Logical(int w, int h, int scale)
    {
        if (scale <= 0) scale = 100;
        return (Width(w * 100 / scale), Height(h * 100 / scale));
    }

    /// <summary>Device-pixel size of a monitor area given in DIPs.</summary>
    public static (int W, int H) Monitor(double dipW, double dipH, double dpiX, double dpiY)
    {
        double sx = dpiX > 0 ? dpiX : 1;
        double sy = dpiY > 0 ? dpiY : 1;
        return ((int)Px(dipW * sx), (int)Px(dipH * sy));
    }

    /// <summary>A width within the protocol's limits; the protocol takes even widths only.</summary>
    private static int Width(int px) => Math.Clamp(px, MinSide, MaxSide) & ~1;

    /// <summary>A height within the protocol's limits.</summary>
    private static int Height(int px) => Math.Clamp(px, MinSide, MaxSide);
}
