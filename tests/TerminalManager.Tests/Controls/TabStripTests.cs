using TerminalManager.Controls;

namespace TerminalManager.Tests.Controls;

public class TabStripTests
{
    [Fact]
    public void TabsShareTheRoomBetweenTheirMinimumAndMaximum()
    {
        double Each(double room, int count) =>
            ChromeTabWidths.Each(room, count, ChromeTabPanel.MinTabWidth, ChromeTabPanel.MaxTabWidth);

        Assert.Equal(220, Each(1000, 3));                  // room to spare: full width
        Assert.Equal(166, Each(1000, 6));                  // shared in whole pixels
        Assert.Equal(72, Each(1000, 40));                  // past the minimum the strip scrolls
        Assert.Equal(220, Each(double.PositiveInfinity, 5));
        Assert.Equal(72, Each(-5, 2));
        Assert.Equal(0, Each(1000, 0));
    }
}
