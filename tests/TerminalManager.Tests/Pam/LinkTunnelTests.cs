using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;

namespace TerminalManager.Tests.Pam;

public class LinkTunnelTests
{
    /// <summary>Records which kind of tunnel was asked for, and opens none.</summary>
    private sealed class AskedSource : IBraromexLinkTunnelSource
    {
        public List<string> Asked { get; } = new();

        public string Scope => "test";

        public Task<BraromexLinkTunnel> OpenTunnelAsync(int connectionId, string agentId, CancellationToken ct) => Ask("tcp");

        public Task<BraromexLinkTunnel> OpenSocksTunnelAsync(int connectionId, string agentId, CancellationToken ct) => Ask("socks");

        public Task<BraromexLinkTunnel> OpenUdpTunnelAsync(int connectionId, string agentId, CancellationToken ct) => Ask("udp");

        private Task<BraromexLinkTunnel> Ask(string kind)
        {
            Asked.Add(kind);
            return Task.FromException<BraromexLinkTunnel>(new BraromexLinkException(BraromexLinkFailure.AgentUnreachable));
        }
    }

    [Fact]
    public async Task FtpAndWebPagesGetTheSocksTunnelTheirClientsSpeak()
    {
        var source = new AskedSource();
        var resolver = new LinkEndpointResolver(source, c => c.Id);
        var agent = new string('a', 64);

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
        var tunnel = new BraromexLinkTunnel(null!, agent, _ => { });
        var options = new SshConnectOptions { Host = "db.internal", Port = 22, Username = "ops" };

        var routed = LinkEndpointResolver.Route(options, new LinkEndpoint("127.0.0.1", 40022, tunnel));

        Assert.Equal(("127.0.0.1", 40022), (routed.Host, routed.Port));
        // Known hosts and the prompts read the identity host, and show its plain host.
        Assert.Equal(LinkEndpointResolver.IdentityHost("db.internal", agent), routed.HostKeyHost);
        Assert.Equal("db.internal", LinkEndpointResolver.HostOfIdentity(routed.HostKeyHost));
        Assert.Equal(22, routed.HostKeyPort);
    }
}
