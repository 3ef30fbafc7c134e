using System;

namespace WelbeNo.Core;

/// <summary>
/// Maps a pointer position from the video view to the remote logical display.
///
/// The view size and the pointer position share one coordinate space. The
/// drawn rectangle comes from LetterboxLayout.Fit — the same function the
/// renderer draws with — so the destination rectangle is never maintained as
/// two parallel rules.
/// </summary>
public static class InputCoordinateMapper
{
    /// <summary>
    /// The logical position under the pointer, clamped to the display, or
    /// (0, 0) when the mapping is undefined.
    /// </summary>
    public static (ushort X, ushort Y) MapUniformStretch(
        double viewWidth, double viewHeight,
        int frameWidth, int frameHeight,
        ushort logicalWidth, ushort logicalHeight,
        double pointerX, double pointerY)
    {
        // A non-finite or empty view cannot be mapped; (0, 0) is returned rather than throwing,
        // since pointer events arrive regardless.
        if (viewWidth <= 0 || viewHeight <= 0
            || !double.IsFinite(viewWidth) || !double.IsFinite(viewHeight))
        {
            return (0, 0);
        }

        if (frameWidth <= 0 || frameHeight <= 0 || logicalWidth == 0 || logicalHeight == 0)
        {
            return (0, 0);
        }

        // The drawn rectangle, in the same units as the pointer: the only
        // place the letterbox geometry is computed.
        var rect = LetterboxLayout.Fit(viewWidth, viewHeight, frameWidth, frameHeight);
        var drawWidth = rect.Width;
        var drawHeight = rect.Height;
        var offsetX = rect.X;
        var offsetY = rect.Y;

        // Fit can still yield an empty rectangle when its own inputs are degenerate, so the
        // division below is guarded here too.
        if (drawWidth <= 0 || drawHeight <= 0)
        {
            return (0, 0);
        }

        // Clamping to 0..1 makes a pointer over the borders map to the nearest display edge
        // instead of outside it.
        var relativeX = Math.Clamp((pointerX - offsetX) / drawWidth, 0.0, 1.0);
        var relativeY = Math.Clamp((pointerY - offsetY) / drawHeight, 0.0, 1.0);

        // Truncation plus the upper clamp keeps relativeX of exactly 1.0 on the last pixel: with
        // width 1440, 1.0 maps to 1439, not 1440.
        var x = (ushort)Math.Clamp((int)(relativeX * logicalWidth), 0, logicalWidth - 1);
        var y = (ushort)Math.Clamp((int)(relativeY * logicalHeight), 0, logicalHeight - 1);

        return (x, y);
    }
}
