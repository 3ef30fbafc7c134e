using System;

namespace WelbeNo.Core;

/// <summary>
/// The single source of the video area's letterbox geometry. Fit computes the
/// uniform-scale, centred destination rectangle once; the renderer draws into
/// it and the input coordinate mapper derives from it, so the destination
/// rectangle is not maintained as two parallel rules.
/// </summary>
public readonly record struct LetterboxRect(double X, double Y, double Width, double Height);

public static class LetterboxLayout
{
    /// <summary>
    /// The near-one band: a scale above 1× but below 1 + NearOne snaps to
    /// exactly 1×, so a frame only slightly smaller than the view still draws
    /// at actual size, centred, without blur.
    /// </summary>
    public const double NearOne = 0.02;

    /// <summary>
    /// Returns the whole view when either size is zero or negative, or an empty rectangle when one
    /// is non-finite. Example: view 1000×600, frame 1920×1080 gives scale 0.5208, size 1000×563,
    /// origin (0, 18).
    /// </summary>
    public static LetterboxRect Fit(
        double viewWidth, double viewHeight, double frameWidth, double frameHeight)
    {
        if (!double.IsFinite(viewWidth) || !double.IsFinite(viewHeight)
            || !double.IsFinite(frameWidth) || !double.IsFinite(frameHeight))
        {
            // A non-finite dimension would poison every later comparison and
            // the drawn size. Nothing is drawn (and nothing is mappable).
            return new LetterboxRect(0, 0, 0, 0);
        }

        if (viewWidth <= 0 || viewHeight <= 0 || frameWidth <= 0 || frameHeight <= 0)
        {
            // An unusable size leaves the rectangle at the view's origin and size, clamped at
            // zero, so a negative view never yields a negative width.
            return new LetterboxRect(0, 0, Math.Max(0, viewWidth), Math.Max(0, viewHeight));
        }

        var scale = Math.Min(viewWidth / frameWidth, viewHeight / frameHeight);
        if (scale > 1.0 && scale < 1.0 + NearOne)
        {
            scale = 1.0;
        }

        // Rounding the scaled size could exceed the view by a fraction; capping at the floored
        // view keeps the rectangle inside it.
        var width = Math.Min(Math.Round(frameWidth * scale), Math.Floor(viewWidth));
        var height = Math.Min(Math.Round(frameHeight * scale), Math.Floor(viewHeight));

        // floor, not round: a fractional excess would otherwise be split into
        // two unequal halves and the video would drift off-centre. floor
        // centres it to within the unavoidable single pixel.
        var x = Math.Floor((viewWidth - width) / 2.0);
        var y = Math.Floor((viewHeight - height) / 2.0);

        return new LetterboxRect(x, y, width, height);
    }
}
