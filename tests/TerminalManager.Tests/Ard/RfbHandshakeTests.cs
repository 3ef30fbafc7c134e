using System.Text;
using WelbeNo.Core;

namespace TerminalManager.Tests.Ard;

public class RfbHandshakeTests
{
    [Fact]
    public void BannerIsAcceptedOnlyInTheExactForm()
    {
        // Only the full 12 bytes are accepted: "RFB ", three digits, a dot, three digits, then a
        // newline.
        Assert.Equal("RFB 003.889\n", RfbHandshake.ParseBanner(Encoding.ASCII.GetBytes("RFB 003.889\n")));
        Assert.Throws<RfbProtocolException>(() => RfbHandshake.ParseBanner(Encoding.ASCII.GetBytes("RFB 003.8a9\n")));
        Assert.Throws<RfbProtocolException>(() => RfbHandshake.ParseBanner(Encoding.ASCII.GetBytes("SSH-2.0-x\r\n")));
        // Without the trailing newline the banner is rejected.
        Assert.Throws<RfbProtocolException>(() => RfbHandshake.ParseBanner(Encoding.ASCII.GetBytes("RFB 003.008")));
    }

    [Fact]
    public void SecurityTypesNeedTheirExactCount()
    {
        // The first byte is the count, followed by exactly that many types.
        Assert.Equal(new byte[] { 1, 2 }, RfbHandshake.ParseSecurityTypes(new byte[] { 2, 1, 2 }));
        // A zero count throws rather than being read as an empty list.
        Assert.Throws<RfbProtocolException>(() => RfbHandshake.ParseSecurityTypes(new byte[] { 0 }));
        Assert.Throws<RfbProtocolException>(() => RfbHandshake.ParseSecurityTypes(new byte[] { 2, 1 }));
        // A count of 1 followed by two types is rejected, as is a count of 2 with only one.
        Assert.Throws<RfbProtocolException>(() => RfbHandshake.ParseSecurityTypes(new byte[] { 1, 1, 2 }));
        Assert.Throws<RfbProtocolException>(() => RfbHandshake.ParseSecurityTypes([]));
    }
}
