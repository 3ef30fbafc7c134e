using System.Text;
using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

/// <summary>
/// What a session does on its own once the SSH server of tests/services/openssh.sh has let it
/// in: the saved startup command, and the remote system's name.
/// </summary>
public class SshStartupAndProbeTests
{
    private static SshConnectOptions Server() => new()
    {
        Host = "127.0.0.1",
        Port = TestServers.Port("TM_TEST_SSH_PORT"),
        Username = TestServers.Env("TM_TEST_SSH_USER"),
        Password = TestServers.Env("TM_TEST_SSH_PASSWORD"),
        HostKeyPolicy = "off",
    };

    [Fact]
    public void TypesTheStartupCommandOnceAtThePrompt()
    {
        var output = new StringBuilder();
        var typed = new List<string>();
        using var ssh = new SshTerminalService();
        ssh.DataReceived += text => { lock (output) output.Append(text); };
        ssh.StartupLineTyped += line => { lock (typed) typed.Add(line); };
        string Seen() { lock (output) return output.ToString(); }

        // Padding is trimmed; only the shell's own arithmetic prints the number.
        ssh.Connect(Server() with { StartupCommand = "  echo tm-start-$((6*7))  " });

        TestServers.WaitFor(() => Seen().Contains("tm-start-42"), "the startup command's output");
        lock (typed) Assert.Equal(new[] { "echo tm-start-$((6*7))\r" }, typed);
    }

    [Fact]
    public void NeverTypesMoreThanOneLineNorIntoAPinnedOrAttachedSession()
    {
        var opt = Server() with { StartupCommand = "uptime" };
        Assert.Equal("uptime\r", SshStartupCommand.LineToType(opt));
        // A second line, or a mark that turns the text around as drawn, is refused and said so.
        Assert.Null(SshStartupCommand.LineToType(opt with { StartupCommand = "uptime\nreboot" }));
        Assert.True(SshStartupCommand.IsRefusedFor(opt with { StartupCommand = "uptime\u202Ereboot" }));
        // A blank command is no command, not a refused one.
        Assert.False(SshStartupCommand.IsRefusedFor(opt with { StartupCommand = "   " }));
        // Sessions pinned to a host key, or attached to tmux or a command channel, type nothing.
        Assert.Null(SshStartupCommand.LineToType(opt with { PinnedHostKeySha256 = "SHA256:x" }));
        Assert.Null(SshStartupCommand.LineToType(opt with { Tmux = true }));
        Assert.Null(SshStartupCommand.LineToType(opt with { CommandControl = true }));
    }

    [Fact]
    public async Task NamesTheServersSystemFromItsReleaseFile()
    {
        using var ssh = new SshTerminalService();
        ssh.Connect(Server());

        var found = await ssh.ProbeServerOsAsync();

        Assert.Equal(ServerOsProbe.Verdict.Detected, found.Verdict);
        Assert.Equal("debian", found.System);
    }
}
