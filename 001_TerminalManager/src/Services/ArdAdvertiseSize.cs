using System;

namespace TerminalManager.Services;

/// <summary>Keeps ARD's advertised desktop size inside Apple's accepted geometry.</summary>
public static class ArdAdvertiseSize
{
    public const int MinWidth = 800;
    public const int MinHeight = 600;
    public const int MaxWidth = 3840;
    public const int MaxHeight = 2160;

    /// <summary>Uses the real desktop size when present, then clamps it to the accepted limits.</summary>
    public static (int Width, int Height) Choose(
        double surfaceWidth,
        double surfaceHeight,
        double fallbackWidth,
        double fallbackHeight)
    {
        // Both sides must be usable; one bad side discards the surface size entirely so width and
        // height come from the same source.
        var realBounds = IsUsable(surfaceWidth) && IsUsable(surfaceHeight);
        var width = realBounds ? surfaceWidth : fallbackWidth;
        var height = realBounds ? surfaceHeight : fallbackHeight;
        return (
            Even(Clamp(width, MinWidth, MaxWidth)),
            Even(Clamp(height, MinHeight, MaxHeight)));
    }

    /// <summary>Advertises the desktop in logical pixels at its device scale, shrunk so that the
    /// native size stays within 4K, and returns the scale alongside.</summary>
    public static (int Width, int Height, double BackingScale) ChooseScaled(
        double surfaceWidth,
        double surfaceHeight,
        double fallbackWidth,
        double fallbackHeight,
        double dpiScale,
        bool hiDpi)
    {
        // Without HiDPI or with a non-finite scale, one logical pixel is one device pixel;
        // otherwise the scale is kept between 1 and 4.
        var scale = hiDpi && double.IsFinite(dpiScale)
            ? Math.Clamp(dpiScale, 1.0, 4.0)
            : 1.0;
        var realBounds = IsUsable(surfaceWidth) && IsUsable(surfaceHeight);
        var logicalWidth = (realBounds ? surfaceWidth : fallbackWidth) / scale;
        var logicalHeight = (realBounds ? surfaceHeight : fallbackHeight) / scale;
        if (IsUsable(logicalWidth) && IsUsable(logicalHeight))
        {
            // Shrinks both sides by one factor so the aspect ratio holds; capped at 1.0 so small
            // desktops are never enlarged. Example: 5120x2880 at scale 2 gives 2560x1440 logical,
            // fit min(0.75, 0.75)=0.75, advertised 1920x1080, native 3840x2160.
            var nativeFit = Math.Min(Math.Min(
                MaxWidth / scale / logicalWidth,
                MaxHeight / scale / logicalHeight), 1.0);
            logicalWidth *= nativeFit;
            logicalHeight *= nativeFit;
        }
        return (
            Even(Clamp(logicalWidth, MinWidth, MaxWidth)),
            Even(Clamp(logicalHeight, MinHeight, MaxHeight)),
            scale);
    }

    private static bool IsUsable(double value) => double.IsFinite(value) && value >= 1.0;

    private static int Clamp(double value, int low, int high)
    {
        // A non-finite value falls back to the lower bound.
        if (!double.IsFinite(value)) { return low; }
        return Math.Clamp((int)Math.Round(value), low, high);
    }

    /// <summary>
    /// Clears the lowest bit, rounding down to even; the bounds are even, so a clamped value stays
    /// in range.
    /// </summary>
    private static int Even(int value) => value & ~1;
}
