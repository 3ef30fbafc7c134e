using TerminalManager.Services;
using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Sessions;

public class TmuxSessionTests
{
    [Fact]
    public void InjectionLinePrintsTheMarkOnlyWhenRunNotWhenEchoed()
    {
        var line = TmuxSession.InjectionLine("ops; rm -rf ~", "ab12");
        // The shell's echo of the typed line must never hold a real mark, only its printf escapes.
        Assert.DoesNotContain('\u001b', line);
        Assert.Contains("-s 'ops-rm--rf'", line);
        Assert.EndsWith("\r", line);
        // Run by a shell with no tmux on its path, the line prints the "missing" mark with the nonce.
        var output = TestServers.Run("/bin/sh", "-c", "PATH=/nonexistent; " + line.TrimEnd('\r'));
        Assert.Equal("\u001b]7770;tmux=missing;ab12\u0007", output);
        // The tab's echo filter knows the line by its start and takes the shell's echo of it away.
        var echo = new ShellIntegrationEchoFilter();
        echo.Expect("true __FENNENEX_TMUX__;");
        Assert.Equal("\r\n$ ", echo.Feed(line.TrimEnd('\r') + "\r\n$ "));
    }
}
