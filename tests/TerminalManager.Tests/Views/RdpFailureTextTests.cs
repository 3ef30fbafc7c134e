using TerminalManager.Services;

namespace TerminalManager.Tests.Views;

/// <summary>Which RDP engine failures get the server-identity hint: the TLS failure code at the end of the message only.</summary>
public class RdpFailureTextTests
{
    [Fact]
    public void OnlyTheTlsFailureCodeAtTheEndCountsAsAnIdentityFailure()
    {
        Assert.True(RdpFailureText.IsIdentityFailure("TLS connect failed [0x00020008]"));
        Assert.True(RdpFailureText.IsIdentityFailure("Échec de la connexion TLS [0x00020008]  "));
        Assert.False(RdpFailureText.IsIdentityFailure("Authentication failed [0x00020009]"));
        Assert.False(RdpFailureText.IsIdentityFailure("[0x00020008] then the server closed the connection"));
        Assert.False(RdpFailureText.IsIdentityFailure("The server closed the connection."));
        Assert.False(RdpFailureText.IsIdentityFailure(null));
    }
}
