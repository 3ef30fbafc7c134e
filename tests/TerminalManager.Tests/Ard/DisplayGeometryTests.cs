using WelbeNo.Core;

namespace TerminalManager.Tests.Ard;

public class DisplayGeometryTests
{
    [Fact]
    public void LetterboxCentresTheScaledFrame()
    {
        Assert.Equal(new LetterboxRect(0, 50, 1000, 500), LetterboxLayout.Fit(1000, 600, 2000, 1000));
        // A frame just smaller than the view draws at actual size.
        Assert.Equal(new LetterboxRect(5, 5, 990, 590), LetterboxLayout.Fit(1000, 600, 990, 590));
        Assert.Equal(new LetterboxRect(0, 0, 0, 0), LetterboxLayout.Fit(double.NaN, 600, 10, 10));
    }

    [Fact]
    public void PointerMapsThroughTheLetterboxAndClampsToTheDisplay()
    {
        // The drawn frame is 1000x500 at y 50; its centre is the display's centre.
        Assert.Equal(((ushort)1000, (ushort)500),
            InputCoordinateMapper.MapUniformStretch(1000, 600, 2000, 1000, 2000, 1000, 500, 300));
        // A pointer on the lower border maps to the last row, not past it.
        Assert.Equal(((ushort)1919, (ushort)1079),
            InputCoordinateMapper.MapUniformStretch(1000, 600, 1920, 1080, 1920, 1080, 2000, 2000));
        Assert.Equal(((ushort)0, (ushort)0),
            InputCoordinateMapper.MapUniformStretch(0, 600, 1920, 1080, 1920, 1080, 10, 10));
    }

    [Fact]
    public void ScrollKeepsTheFractionAndDropsItOnReversal()
    {
        var scroll = new ScrollAccumulator();
        Assert.Equal((0, 7), scroll.Take(0, 7.6, precise: true));
        Assert.Equal((0, 1), scroll.Take(0, 0.5, precise: true));
        // Reversal: the pending 0.1 is discarded, not unwound first.
        Assert.Equal((0, -2), scroll.Take(0, -2.5, precise: true));
        // Wheel notches emit at most 50 clicks and keep the rest.
        var wheel = new ScrollAccumulator();
        Assert.Equal((0, 50), wheel.Take(0, 180, precise: false));
        Assert.Equal((0, 50), wheel.Take(0, 0, precise: false));
    }
}
