using System.Text;
using TerminalManager.Services.WinRm;
using TerminalManager.Services.WinRm.Psrp;
using WinRmStandIn;

namespace TerminalManager.Tests.Sessions;

public class WinRmSessionTests
{
    private static WinRmConnectOptions Options(WinRmStandInServer server, string password, string shell, string? folder = null)
        => new() { Host = "127.0.0.1", Port = server.Port, Username = "tmuser", Password = password, Shell = shell, WorkingDirectory = folder };

    private static async Task WaitForAsync(StringBuilder output, Func<string, bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(15);
        while (DateTime.UtcNow < until)
        {
            lock (output) if (done(output.ToString())) return;
            await Task.Delay(50);
        }
        lock (output) throw new TimeoutException("Output so far: " + output);
    }

    [Fact]
    public async Task CmdShellRunsALineOverSealedNtlmAndReportsItsEnd()
    {
        await using var server = new WinRmStandInServer("tmuser", "tm-pass-1");
        var output = new StringBuilder();
        var ended = new TaskCompletionSource<bool>();
        int? exit = null;
        using var session = new WinRmSession();
        session.DataReceived += t => { lock (output) output.Append(t); };
        session.CommandFinished += c => exit = c;
        session.Disconnected += lost => ended.TrySetResult(lost);
        await session.ConnectAsync(Options(server, "tm-pass-1", "cmd"));

        session.SendInput("echo tm-$((6*7))\r");
        await WaitForAsync(output, o => o.Contains("tm-42"));
        session.SendInput("exit 3\r");
        // The shell ending on its own is no lost connection.
        Assert.False(await ended.Task.WaitAsync(TimeSpan.FromSeconds(15)));
        Assert.Equal(3, exit);
    }

    [Fact]
    public async Task PowerShellRemotingRunsALineBetweenPrompts()
    {
        await using var server = new WinRmStandInServer("tmuser", "tm-pass-1");
        var folder = Directory.CreateTempSubdirectory("tm-winrm-").FullName;
        var prompt = "PS " + folder + "> ";
        var output = new StringBuilder();
        int? exit = null;
        Assert.True(WinRmProtocolChoice.UsesPowerShellRemoting("powershell"));
        using var session = new PsrpSession();
        session.DataReceived += t => { lock (output) output.Append(t); };
        session.CommandFinished += c => exit = c;
        // The session starts in the folder asked for, and the prompt names it.
        await session.ConnectAsync(Options(server, "tm-pass-1", "powershell", folder));
        await WaitForAsync(output, o => o.Contains(prompt));

        // Typed keys gather into one line, Backspace included.
        session.SendInput("echo tm-$((6*7))x\b\r");
        await WaitForAsync(output, o => o.Contains("tm-42") && o.Split(prompt).Length > 2);
        Assert.DoesNotContain("tm-42x", output.ToString());
        // The server echoes nothing, so the session shows the typed line itself, Backspace included.
        Assert.Contains(prompt + "echo tm-$((6*7))x\b \b\r\n", output.ToString());
        // Ctrl+C at the prompt drops the line and shows a fresh prompt.
        session.SendInput("dir\u0003");
        await WaitForAsync(output, o => o.Contains("dir^C\r\nPS"));

        // A line the assistant types is shown by the tab once: the session's echo of it is expected.
        var editor = new WinRmLineEditor("powershell", localEditing: false);
        var assistant = new WinRmCommandTerminal(session, "powershell") { Editor = editor };
        var shown = new StringBuilder();
        session.DataReceived += t => { lock (shown) shown.Append(editor.FilterEcho(t)); };
        assistant.SendInput("echo tm-ai\r");
        await WaitForAsync(shown, o => o.Contains("tm-ai\r\n" + prompt));
        Assert.DoesNotContain("echo tm-ai", shown.ToString());
        Assert.Equal(0, exit);
        Directory.Delete(folder);
    }
}
