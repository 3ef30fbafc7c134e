using System.Text;
using Renci.SshNet.Common;
using TerminalManager.Services;

namespace TerminalManager.Tests.Sessions;

/// <summary>SSH sessions against the OpenSSH server tests/services/openssh.sh starts.</summary>
public class SshTerminalServiceTests
{
    private static SshConnectOptions Server() => new()
    {
        Host = "127.0.0.1",
        Port = TestServers.Port("TM_TEST_SSH_PORT"),
        Username = TestServers.Env("TM_TEST_SSH_USER"),
        HostKeyPolicy = "off",
    };

    /// <summary>Connects, runs one command and returns what the shell printed.</summary>
    private static string RunInShell(SshConnectOptions opt)
    {
        var output = new StringBuilder();
        using var ssh = new SshTerminalService();
        ssh.DataReceived += text => { lock (output) output.Append(text); };
        string Seen() { lock (output) return output.ToString(); }
        ssh.Connect(opt);
        Assert.True(ssh.IsConnected);
        ssh.SendInput("echo tm-$((6*7))\n");
        TestServers.WaitFor(() => Seen().Contains("tm-42"), "the command's output");
        return Seen();
    }

    [Fact]
    public void SignsInWithTheKeyFile()
        => RunInShell(Server() with
        {
            UseKeyAuth = true,
            PrivateKeyPath = TestServers.Env("TM_TEST_SSH_KEY"),
            OfferKeyboardInteractive = false,
        });

    [Fact]
    public void ReachesTheHostThroughAJumpHost()
    {
        // The jump host is the same server: the session's own connection runs through the
        // local forward the tunnel opens on it.
        var hop = Server() with { Password = TestServers.Env("TM_TEST_SSH_PASSWORD") };
        RunInShell(hop with { JumpHost = hop });
    }

    [Fact]
    public void RefusesAChangedHostKeyAndTakesThePinnedOne()
    {
        var opt = Server() with
        {
            Password = TestServers.Env("TM_TEST_SSH_PASSWORD"),
            HostKeyPolicy = "tofu",
            HostKeyHost = "pin-" + Guid.NewGuid().ToString("N"),
        };
        // First contact with nobody to ask: trusted and remembered.
        RunInShell(opt);
        string? known = KnownHostsService.GetFingerprint(opt.HostKeyHost!, opt.Port);
        Assert.NotNull(known);
        // Another key remembered for this host stands for a changed server key: refused.
        KnownHostsService.Trust(opt.HostKeyHost!, opt.Port, "SHA256:" + Convert.ToBase64String(new byte[32]).TrimEnd('='));
        using (var ssh = new SshTerminalService())
            Assert.ThrowsAny<SshConnectionException>(() => ssh.Connect(opt));
        // The pin of the real key lets the session in.
        RunInShell(opt with { PinnedHostKeySha256 = known });
    }
}

/// <summary>The known-hosts store of a profile whose file does not open here. It switches the
/// profile root, so it runs in the collection that runs alone.</summary>
[Collection("PostgreSQL server")]
public class KnownHostsStoreTests
{
    [Fact]
    public void AStoreThatDoesNotOpenIsReportedAndKeptAsItIs()
    {
        var root = ProfilePaths.Root;
        ProfilePaths.Configure(Directory.CreateTempSubdirectory("tm-hosts-").FullName);
        try
        {
            var path = ProfilePaths.In("known_hosts.json");
            File.WriteAllText(path, "dpapi:AAAA");
            Assert.False(KnownHostsService.StoreReadable());
            KnownHostsService.Trust("srv.example", 22, "SHA256:new");
            Assert.Equal("dpapi:AAAA", File.ReadAllText(path));
        }
        finally
        {
            ProfilePaths.Configure(root);
        }
    }
}
