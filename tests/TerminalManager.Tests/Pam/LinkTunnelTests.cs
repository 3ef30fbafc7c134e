using System.Runtime.InteropServices;
using System.Text;
using Stubs.BraromexCloud;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;
using TerminalManager.Tests.Sessions;

namespace TerminalManager.Tests.Pam;

/// <summary>
/// Link tunnels; the ones that open run on the library stand-in tests/services/link.sh builds and
/// the cloud stand-in's relay. A cloud-mode database keeps process-wide state, so these run in the
/// collection that runs alone.
/// </summary>
[Collection("PostgreSQL server")]
public class LinkTunnelTests
{
    /// <summary>Records which kind of tunnel was asked for, and opens none.</summary>
    private sealed class AskedSource : IBraromexLinkTunnelSource
    {
        /// <summary>
        /// Filled in the order the resolver asks, which the test compares with a list.
        /// </summary>
        public List<string> Asked { get; } = new();

        public string Scope => "test";

        public Task<BraromexLinkTunnel> OpenTunnelAsync(int connectionId, string agentId, CancellationToken ct) => Ask("tcp");

        public Task<BraromexLinkTunnel> OpenSocksTunnelAsync(int connectionId, string agentId, CancellationToken ct) => Ask("socks");

        public Task<BraromexLinkTunnel> OpenUdpTunnelAsync(int connectionId, string agentId, CancellationToken ct) => Ask("udp");

        private Task<BraromexLinkTunnel> Ask(string kind)
        {
            Asked.Add(kind);
            // Every open fails, so ResolveAsync throws right after the kind is recorded.
            return Task.FromException<BraromexLinkTunnel>(new BraromexLinkException(BraromexLinkFailure.AgentUnreachable));
        }
    }

    [Fact]
    public async Task FtpAndWebPagesGetTheSocksTunnelTheirClientsSpeak()
    {
        var source = new AskedSource();
        var resolver = new LinkEndpointResolver(source, c => c.Id);
        var agent = new string('a', 64);

        // All types use port 21, so only the type decides which tunnel is asked for.
        foreach (var type in new[] { "ssh", "ftp", "ftps", "web" })
            await Assert.ThrowsAsync<BraromexLinkException>(() =>
                resolver.ResolveAsync(new Client { Id = 7, Type = type, Host = "h", Port = 21, LinkAgentId = agent }, CancellationToken.None));

        // The FTP panel and the web tab hand the port on as a SOCKS5 proxy; a terminal dials it.
        Assert.Equal(["tcp", "socks", "socks", "socks"], source.Asked);
    }

    [Fact]
    public void AnSshDialThroughALinkJudgesTheHostKeyUnderTheIdentityHost()
    {
        var agent = new string('b', 64);
        // The null library is never reached: Route only reads the tunnel's agent id.
        var tunnel = new BraromexLinkTunnel(null!, agent, _ => { });
        var options = new SshConnectOptions { Host = "db.internal", Port = 22, Username = "ops" };

        var routed = LinkEndpointResolver.Route(options, new LinkEndpoint("127.0.0.1", 40022, tunnel));

        Assert.Equal(("127.0.0.1", 40022), (routed.Host, routed.Port));
        // Known hosts and the prompts read the identity host, and show its plain host.
        Assert.Equal(LinkEndpointResolver.IdentityHost("db.internal", agent), routed.HostKeyHost);
        Assert.Equal("db.internal", LinkEndpointResolver.HostOfIdentity(routed.HostKeyHost));
        Assert.Equal(22, routed.HostKeyPort);
    }

    /// <summary>The node secret kept for the test's session only.</summary>
    private sealed class KeptSecret : IBraromexLinkSecretStore
    {
        /// <summary>
        /// Kept in memory only, so no secret outlives the test.
        /// </summary>
        private string? _secret;

        public string? Load() => _secret;

        public void Save(string secretHex) => _secret = secretHex;
    }

    /// <summary>The link library's stand-in that tests/services/link.sh built.</summary>
    private static BraromexLinkNative Library() => new(TestServers.Env("TM_TEST_LINK_DIR"));

    [Fact]
    public async Task ASavedSshConnectionBehindAnAgentRunsACommandThroughTheRelay()
    {
        await using var portal = new BraromexCloudStandIn();
        portal.AddAccount("ops@example.test", "pw");
        var agent = new string('c', 64);
        var db = portal.AddDatabase("ops@example.test", "Operations", "ops", "owner", new BraromexCloudStandIn.LinkAgent(agent, "rack", "tcp", "online"));
        var api = new BraromexCloudAccountClient(portal.Url);
        var login = await api.LoginAsync("ops@example.test", "pw");
        var settings = new AppSettings
        {
            DatabaseMode = AppSettings.BraromexCloudDatabaseMode, BraromexCloudPortalUrl = portal.Url,
            BraromexCloudDatabaseId = db, BraromexCloudAccountEmail = login.User!.Email,
        };
        settings.SetBraromexCloudApiToken(login.Session!.AccessToken);
        var sshPort = TestServers.Port("TM_TEST_SSH_PORT");
        // Written through one service and read through another, so the row passes through the
        // cloud database.
        new DatabaseService(settings).Insert(new Client { Name = "app-1", Type = "ssh", Host = "127.0.0.1", Port = sshPort, LinkAgentId = agent });
        var saved = Assert.Single(new DatabaseService(settings).GetAll());
        using var session = new BraromexLinkSession(Library(), () => new BraromexLinkAccount("ops", api), new KeptSecret(), "test node");
        var resolver = new LinkEndpointResolver(new SessionTunnelSource(session, () => db), c => c.Id);

        using var endpoint = await resolver.ResolveAsync(saved, CancellationToken.None);
        var output = new StringBuilder();
        using var ssh = new SshTerminalService();
        ssh.DataReceived += text => { lock (output) output.Append(text); };
        // echo link-$((6*7)) prints link-42 only when a shell evaluates it, so the match shows the
        // remote shell ran the command rather than echoing its text.
        ssh.Connect(LinkEndpointResolver.Route(new SshConnectOptions
        {
            Host = saved.Host, Port = saved.Port, HostKeyPolicy = "off", StartupCommand = "echo link-$((6*7))",
            Username = TestServers.Env("TM_TEST_SSH_USER"), Password = TestServers.Env("TM_TEST_SSH_PASSWORD"),
        }, endpoint));

        // The endpoint is the local end of the tunnel, never the SSH server's own port.
        Assert.NotEqual(sshPort, endpoint.Port);
        TestServers.WaitFor(() => { lock (output) return output.ToString().Contains("link-42"); }, "the command's output through the tunnel");
    }

    [Fact]
    public async Task ThePassARelayDidNotIssueIsRefused()
    {
        await using var portal = new BraromexCloudStandIn();
        var native = Library();
        // The probe loads the library from its folder; the calls below are bound to that copy.
        Assert.Null(native.UnavailableReason);
        var client = native.ClientNew(native.GenerateSecret(), "[]", out _);
        // Writes a pass the relay never issued: 24 bytes encode to 32 Base64 characters, 33 bytes
        // are copied with the NUL, and 32 is returned.
        BraromexLinkPassCallback forged = (_, passOut, cap) =>
        {
            var pass = Encoding.UTF8.GetBytes(Convert.ToBase64String(new byte[24]) + "\0");
            Marshal.Copy(pass, 0, passOut, pass.Length);
            return pass.Length - 1;
        };

        var tunnel = native.TunnelOpen(client, new string('d', 64), portal.Url + "/relay", forged, 0, 5000, out var port, out var error);
        // Freed only after TunnelOpen has returned.
        native.ClientFree(client);
        // Keeps the delegate alive until here, so it is not collected while native code may still
        // call it.
        GC.KeepAlive(forged);

        // A refused open yields a zero handle and port 0, with the reason in the error text.
        Assert.Equal((nint.Zero, (ushort)0), (tunnel, port));
        Assert.StartsWith("pass_refused:", error);
    }
}
