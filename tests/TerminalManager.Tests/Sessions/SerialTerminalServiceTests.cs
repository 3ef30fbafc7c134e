using System.Text;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

/// <summary>A serial line over the socat pty pair tests/services/serial.sh starts.</summary>
public class SerialTerminalServiceTests
{
    [Fact]
    public void CarriesTextBothWaysOverTheLine()
    {
        var output = new StringBuilder();
        using var serial = new SerialTerminalService();
        serial.DataReceived += text => { lock (output) output.Append(text); };
        string Seen() { lock (output) return output.ToString(); }
        using var peer = new FileStream(TestServers.Env("TM_TEST_SERIAL_PEER"), FileMode.Open, FileAccess.ReadWrite);

        // A pty has no modem lines, so the line is opened with RTS/CTS and DTR is left alone.
        serial.Connect(TestServers.Env("TM_TEST_SERIAL_PORT"), 115200, new SerialOptions { FlowControl = "rtscts" });
        Assert.True(serial.IsConnected);
        Assert.Contains("115200 8N1", Seen());

        serial.SendInput("AT\r");
        var buffer = new byte[16];
        var read = peer.ReadAsync(buffer, 0, buffer.Length);
        Assert.True(read.Wait(TimeSpan.FromSeconds(10)), "nothing reached the other end");
        Assert.Equal("AT\r", Encoding.UTF8.GetString(buffer, 0, read.Result));

        peer.Write(Encoding.UTF8.GetBytes("OK ✓\r\n"));
        peer.Flush();
        TestServers.WaitFor(() => Seen().Contains("OK ✓"), "the device's answer");
    }
}
