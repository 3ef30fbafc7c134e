using TerminalManager.Services.PamGateway;

namespace TerminalManager.Tests.Pam;

public class PamOpenLinkTests
{
    private const string Server = "6f1c2f0e-8b1a-4c4e-9d55-0a7e3c1b2d44";
    private const string Account = "0b9e7a1c-2d3f-4e5a-8b6c-7d8e9f0a1b2c";

    [Fact]
    public void ALinkNamesItsGatewayServerAndAccount()
    {
        // gw is host:port with the colon percent-encoded as %3A.
        Assert.True(PamOpenLink.TryParse($"fennenex-pam://open/?gw=gw.example.test%3A8443&server={Server}&account={Account}", out var link));

        Assert.Equal("gw.example.test:8443", link!.Gateway);
        Assert.Equal(Guid.Parse(Server), link.ServerId);
        Assert.Equal(Guid.Parse(Account), link.AccountId);
        Assert.True(PamGatewayAddress.TryParse("https://gw.example.test:8443", out var address, out _));
        // The link must name the same gateway as an address parsed from its https form.
        Assert.True(link.Names(address!));
    }

    /// <summary>
    /// In order, these are refused for a missing account, a repeated parameter, a space in the host
    /// ('+' in a query), port 0, the empty Guid as account, a fragment, another scheme, and a
    /// non-ASCII host.
    /// </summary>
    [Theory]
    [InlineData($"fennenex-pam://open?gw=gw.example.test%3A8443&server={Server}")]
    [InlineData($"fennenex-pam://open?gw=gw.example.test%3A8443&server={Server}&server={Server}&account={Account}")]
    [InlineData($"fennenex-pam://open?gw=gw+x%3A8443&server={Server}&account={Account}")]
    [InlineData($"fennenex-pam://open?gw=gw.example.test%3A0&server={Server}&account={Account}")]
    [InlineData($"fennenex-pam://open?gw=gw.example.test%3A8443&server={Server}&account=00000000-0000-0000-0000-000000000000")]
    [InlineData($"fennenex-pam://open?gw=gw.example.test%3A8443&server={Server}&account={Account}#x")]
    [InlineData($"other-scheme://open?gw=gw.example.test%3A8443&server={Server}&account={Account}")]
    [InlineData($"fennenex-pam://open?gw=gw.exämple.test%3A8443&server={Server}&account={Account}")]
    public void AMalformedLinkIsRefused(string text)
    {
        Assert.False(PamOpenLink.TryParse(text, out var link));
        Assert.Null(link);
    }
}
