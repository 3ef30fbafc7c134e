using System.Collections.Concurrent;
using System.Text;
using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

public class TelnetTerminalServiceTests
{
    [Fact]
    public void LogsInRunsACommandAndEndsCleanly()
    {
        var output = new StringBuilder();
        var ended = new ConcurrentQueue<bool>();
        using var telnet = new TelnetTerminalService();
        telnet.DataReceived += text => { lock (output) output.Append(text); };
        // The flag tells a clean end from a dropped connection.
        telnet.Disconnected += clean => ended.Enqueue(clean);
        string Seen() { lock (output) return output.ToString(); }

        telnet.Connect("127.0.0.1", TestServers.Port("TM_TEST_TELNET_PORT"),
            TestServers.Env("TM_TEST_TELNET_USER"), TestServers.Env("TM_TEST_TELNET_PASSWORD"));
        // Set before login; the server learns the size over NAWS, and stty size prints rows first,
        // hence "40 132".
        telnet.Resize(132, 40);
        // The login and password prompts are answered by the service itself.
        TestServers.WaitFor(() => Seen().Contains('$'), "the shell prompt", 30);
        telnet.SendInput("stty size; echo tm-$((6*7))\r");
        TestServers.WaitFor(() => Seen().Contains("tm-42"), "the command's output");
        // The window size went over NAWS.
        Assert.Contains("40 132", Seen());
        telnet.SendInput("exit\r");
        TestServers.WaitFor(() => !ended.IsEmpty, "the end of the session");
        // Exactly one Disconnected event, and a clean one.
        Assert.True(ended.Single());
        Assert.Contains("[Connection closed]", Seen());
    }
}
