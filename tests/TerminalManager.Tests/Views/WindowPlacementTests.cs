using TerminalManager.Services;

namespace TerminalManager.Tests.Views;

/// <summary>The stored window frames: what parses, and how a frame is brought back onto a monitor.</summary>
public class WindowPlacementTests
{
    [Theory]
    [InlineData("-1920,0,-100,1000", true)]
    [InlineData("10,20,810", false)]
    [InlineData("10,20,x,620", false)]
    [InlineData("800,20,10,620", false)]
    [InlineData("10,20,810,20", false)]
    [InlineData("", false)]
    public void ParseTakesOnlyFourIntegersWithAPositiveSize(string text, bool parses)
    {
        Assert.Equal(parses, WindowPlacementStore.Parse(text).HasValue);
    }

    [Fact]
    public void DecodeReadsTheMaximizedSuffixAndRefusesABrokenFrame()
    {
        Assert.Equal(("0,0,800,600", true), SessionWindowPlacement.Decode("0,0,800,600,max"));
        Assert.Equal(("0,0,800,600", false), SessionWindowPlacement.Decode("0,0,800,600"));
        Assert.Null(SessionWindowPlacement.Decode("0,0,max"));
    }

    [Fact]
    public void AFrameOffEveryMonitorIsMovedIntoTheNearestWorkArea()
    {
        var areas = new[] { (0, 0, 1920, 1040), (1920, 0, 3840, 1040) };
        // Mostly on the second monitor, hanging off its right edge.
        Assert.Equal("3040,100,3840,700", SessionWindowPlacement.FitToWorkArea("3500,100,4300,700", areas));
        // Larger than the monitor: shrunk to the work area.
        Assert.Equal("0,0,1920,1040", SessionWindowPlacement.FitToWorkArea("-50,-50,2000,1200", new[] { (0, 0, 1920, 1040) }));
    }
}
