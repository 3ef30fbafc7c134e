using System.Net;
using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

public class WakeOnLanTests
{
    // Send also broadcasts on every interface of the machine, so the test builds and aims the packet
    // without sending it: no packet may leave the loopback address here.
    [Fact]
    public void MagicPacketCarriesTheMacSixteenTimesAndAimsAtTheHost()
    {
        var packet = WakeOnLanService.BuildMagicPacket(WakeOnLanService.ParseMac("00-1A:2b:3C-4d:5E")!);

        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        var mac = new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };
        for (int copy = 1; copy <= 16; copy++) Assert.Equal(mac, packet[(copy * 6)..(copy * 6 + 6)]);
        Assert.Equal(new[] { IPAddress.Loopback }, WakeOnLanService.UnicastTargets("127.0.0.1"));
        Assert.Empty(WakeOnLanService.UnicastTargets("::1"));
        // A MAC that does not parse gives nothing to send.
        Assert.Null(WakeOnLanService.ParseMac("00-1A-2B"));
        Assert.False(WakeOnLanService.Send("00-1A-2B", "127.0.0.1"));
    }
}
