using System.Net;
using System.Net.Sockets;
using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

public class WakeOnLanTests
{
    [Fact]
    public async Task MagicPacketReachesTheHostsOwnAddress()
    {
        // The discard port the packet is aimed at, on the loopback address standing in for the machine.
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));
        Assert.True(WakeOnLanService.Send("00-1A:2b:3C-4d:5E", "127.0.0.1"));
        var packet = (await receiver.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;

        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        var mac = new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };
        for (int copy = 1; copy <= 16; copy++) Assert.Equal(mac, packet[(copy * 6)..(copy * 6 + 6)]);
        // Nothing is sent for a MAC that does not parse.
        Assert.False(WakeOnLanService.Send("00-1A-2B", "127.0.0.1"));
    }
}
