using TerminalManager.Models;
using WelbeNo.Core;

namespace TerminalManager.Tests.Ard;

/// <summary>The per-connection options as the settings dialog resolves them and the library checks them.</summary>
public class ArdOptionsTests
{
    [Fact]
    public void TheBitrateCeilingResolvesFromTheBoxThenTheSessionThenTheDefault()
    {
        Assert.Null(ArdOptions.ResolveMaxBitrateMbps(false, "50", 30));
        Assert.Equal(100, ArdOptions.ResolveMaxBitrateMbps(true, " 250 ", null));
        Assert.Equal(35, ArdOptions.ResolveMaxBitrateMbps(true, "-5", 35.4));
        Assert.Equal(ArdOptions.DefaultMaxBitrateMbps, ArdOptions.ResolveMaxBitrateMbps(true, "", 500));
        Assert.Equal("mirror", ArdOptions.NormalizeScreenMode(" Mirror "));
        Assert.Equal("h264", ArdOptions.NormalizeVideoCodec("jpeg"));
    }

    [Fact]
    public void TheLibraryRefusesAnUnsetRefreshRateAndANonFiniteCeiling()
    {
        var options = ConnectionOptions.Create(" mac.local ", 5900, "alice", "pw");
        Assert.Equal("mac.local", options.Host);
        options.Validate();
        Assert.Throws<ArgumentOutOfRangeException>(() => (options with { MaxBitrateMbps = double.NaN }).Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => (options with { RefreshRate = 0 }).Validate());
        Assert.DoesNotContain("pw", options.ToString());
    }
}
