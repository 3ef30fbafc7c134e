using System.Text;
using Renci.SshNet;
using TerminalManager.Services.Ai;

namespace TerminalManager.Tests.Ai;

/// <summary>
/// A bash login on the local test sshd (tests/services/openssh.sh) behind the program's
/// TerminalTap, with the program's shell integration typed in, as an SSH tab sets it up.
/// </summary>
internal sealed class SshShell : IDisposable
{
    private readonly SshClient _client;
    private readonly ShellStream _shell;
    private readonly Decoder _utf8 = Encoding.UTF8.GetDecoder();

    public TerminalTap Tap { get; }

    private SshShell(SshClient client, ShellStream shell)
    {
        _client = client;
        _shell = shell;
        Tap = new TerminalTap(() => _client.IsConnected, text => { _shell.Write(text); _shell.Flush(); });
        // Everything the shell prints, from its first byte on, goes through the tap in order.
        _ = Task.Run(async () =>
        {
            var bytes = new byte[65536];
            var chars = new char[65536 + 8];
            int n;
            try
            {
                while ((n = await _shell.ReadAsync(bytes)) > 0)
                    Tap.Feed(new string(chars, 0, _utf8.GetChars(bytes, 0, n, chars, 0)));
            }
            catch (Exception) when (!_client.IsConnected) { }
            catch (ObjectDisposedException) { }
        });
    }

    public static async Task<SshShell> OpenAsync()
    {
        string Need(string name) => Environment.GetEnvironmentVariable(name)
            ?? throw new InvalidOperationException($"{name} is not set: run the tests through tests/run.sh.");
        var user = Need("TM_TEST_SSH_USER");
        var info = new ConnectionInfo("127.0.0.1", int.Parse(Need("TM_TEST_SSH_PORT")), user,
            new PrivateKeyAuthenticationMethod(user, new PrivateKeyFile(Need("TM_TEST_SSH_KEY"))),
            new PasswordAuthenticationMethod(user, Need("TM_TEST_SSH_PASSWORD")));
        var client = new SshClient(info);
        client.Connect();
        var shell = new SshShell(client, client.CreateShellStream("xterm", 160, 40, 1280, 640, 65536));
        // The completion marks give exit codes; the line is typed at the first idle prompt, as
        // MainWindow's TrySendShellIntegrationLine does.
        var line = ShellIntegration.BuildInjection(false, true, shell.Tap.CompletionNonce);
        var typed = false;
        for (int i = 0; i < 200 && !typed; i++)
        {
            await Task.Delay(100);
            if (DateTime.UtcNow - shell.Tap.LastOutputUtc < TimeSpan.FromMilliseconds(300) || !shell.Tap.IdleAtShellPrompt()) continue;
            if (!shell.Tap.TryBeginAutomation()) continue;
            try { shell.Tap.SendInput(line); typed = true; }
            finally { shell.Tap.EndAutomation(true); }
        }
        Assert.True(typed, "no idle prompt: " + shell.Tap.AutomationState);
        for (int i = 0; i < 200 && (!shell.Tap.MarksSupported || DateTime.UtcNow - shell.Tap.LastOutputUtc < TimeSpan.FromMilliseconds(300)); i++)
            await Task.Delay(50);
        Assert.True(shell.Tap.MarksSupported, "the shell sent no completion mark");
        return shell;
    }

    public void Dispose()
    {
        _shell.Dispose();
        _client.Dispose();
    }
}
