using TerminalManager.Models;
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
}
