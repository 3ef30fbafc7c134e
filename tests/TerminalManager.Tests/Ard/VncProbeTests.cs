using WelbeNo.Core;

namespace TerminalManager.Tests.Ard;

/// <summary>The probe against Debian's TigerVNC server (tests/services/vnc.sh).</summary>
public class VncProbeTests
{
    [Fact]
    public async Task APlainVncServerRoutesToRfbVnc()
    {
        var port = int.Parse(Environment.GetEnvironmentVariable("TM_TEST_VNC_PORT")
                             ?? throw new InvalidOperationException("TM_TEST_VNC_PORT is not set: the VNC server is not running."));
        var probe = await new AppleScreenShareClient().ProbeAsync(ConnectionOptions.Create("127.0.0.1", port, "", ""));
        Assert.Equal("RFB 003.008\n", probe.ServerVersion);
        Assert.Contains((byte)2, probe.OfferedSecurityTypes);
        // VncAuth (2) and None (1) are not Apple types, so the server is plain VNC.
        Assert.Empty(probe.AppleSecurityTypes);
        Assert.False(probe.IsAppleHighPerformance);
        Assert.Equal(ArdRoute.RfbVnc, ArdRouting.DecideRoute(probe.AppleSecurityTypes, preferHighPerformance: true));
    }
}
