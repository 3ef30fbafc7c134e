using System.Security.Cryptography;
using Renci.SshNet;
using Stubs.PamGateway;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Tests.Pam;

public sealed partial class PamGatewayTests
{
    [Fact]
    public async Task AnSshTicketOpensATerminalOnTheGatewaysSshLeg()
    {
        // The port comes from the test environment; outside tests/run.sh this fails with a clear
        // message.
        var port = int.Parse(Environment.GetEnvironmentVariable("TM_TEST_PAM_SSH_PORT")
                             ?? throw new InvalidOperationException("TM_TEST_PAM_SSH_PORT is not set: run through tests/run.sh."));
        _gateway.SshLeg = new PamGatewayStandIn.Leg("127.0.0.1", port, Environment.GetEnvironmentVariable("TM_TEST_PAM_SSH_HOSTKEY")!);
        _gateway.TicketFolder = Environment.GetEnvironmentVariable("TM_TEST_PAM_TICKETS");
        var (server, account) = _gateway.AddServer("app-01", null, "ssh", "ops");
        var session = await SignInAsync();
        await session.RefreshCatalogAsync();
        var row = session.Tree.Rows.Single(r => r.ServerId == server);

        var options = await session.OpenTicketAsync(row, account, 10, 15, "xterm-256color");

        Assert.Equal(PamGatewayStandIn.TicketUser, options.Username);
        Assert.Equal("strict", options.HostKeyPolicy);
        string? seen = null;
        var connection = new ConnectionInfo(options.Host, options.Port, options.Username,
            new PasswordAuthenticationMethod(options.Username, options.Password));
        using var ssh = new SshClient(connection);
        ssh.HostKeyReceived += (_, e) =>
        {
            // The fingerprint is unpadded base64 of the host key's SHA-256, compared with the pin.
            seen = Convert.ToBase64String(SHA256.HashData(e.HostKey)).TrimEnd('=');
            // Any other key is refused, so Connect throws.
            e.CanTrust = seen == options.PinnedHostKeySha256;
        };
        ssh.Connect();
        // Confirms the handler ran and saw the pinned key.
        Assert.Equal(options.PinnedHostKeySha256, seen);
        using var shell = ssh.CreateShellStream(options.TerminalType, 80, 24, 0, 0, 4096);
        // Only the shell's arithmetic prints "pam-42"; an echo of the typed line would not match.
        shell.WriteLine("echo pam-$((6*7))");
        Assert.NotNull(shell.Expect("pam-42", TimeSpan.FromSeconds(10)));
    }
}
