using System.Buffers.Binary;
using System.Threading;
using System.Threading.Tasks;

namespace TerminalManager.Services;

/// <summary>
/// Reads an RDP server's answer to the X.224 Connection Request (MS-RDPBCGR 2.2.1.2): the TPKT
/// frame, the Connection Confirm, and the RDP_NEG_RSP or RDP_NEG_FAILURE inside it.
/// </summary>
public static class RdpNegotiation
{
    private const byte ConnectionConfirm = 0xD0;
    private const byte NegotiationResponse = 0x02;
    private const byte NegotiationFailure = 0x03;
    /// <summary>SSL_NOT_ALLOWED_BY_SERVER: the code a server that only speaks the old security layer stands for.</summary>
    private const int SslNotAllowedByServer = 2;

    /// <summary>
    /// Returns when the server accepted TLS or CredSSP; throws <see cref="RdpNegotiationRefusedException"/>
    /// with the server's failure code when it refused, and <see cref="IOException"/> when the answer
    /// is not an RDP Connection Confirm.
    /// </summary>
    public static async Task ExpectAcceptedAsync(Stream stream, CancellationToken ct)
    {
        var tpkt = new byte[4];
        await stream.ReadExactlyAsync(tpkt, ct);
        int length = BinaryPrimitives.ReadUInt16BigEndian(tpkt.AsSpan(2));
        if (tpkt[0] != 3 || length < 11 || length > 1024)
            throw new IOException("The server did not answer as an RDP server.");
        var x224 = new byte[length - 4];
        await stream.ReadExactlyAsync(x224, ct);
        if ((x224[1] & 0xF0) != ConnectionConfirm)
            throw new IOException("The server did not confirm the RDP connection.");

        // Length indicator, code, two references and the class take 7 bytes; the negotiation
        // answer follows. A server that sends none only speaks the old RDP security layer.
        if (x224.Length < 7 + 8)
            throw new RdpNegotiationRefusedException(SslNotAllowedByServer);
        var negotiation = x224.AsSpan(7, 8);
        int value = BinaryPrimitives.ReadInt32LittleEndian(negotiation[4..]);
        switch (negotiation[0])
        {
            case NegotiationFailure:
                throw new RdpNegotiationRefusedException(value);
            case NegotiationResponse when value != 0:
                return;
            case NegotiationResponse:
                // PROTOCOL_RDP chosen: no TLS to read a certificate from.
                throw new RdpNegotiationRefusedException(SslNotAllowedByServer);
            default:
                throw new IOException("The server's RDP negotiation answer is not readable.");
        }
    }
}

/// <summary>The RDP server refused the security negotiation with <see cref="Code"/> (RDP_NEG_FAILURE).</summary>
public sealed class RdpNegotiationRefusedException : Exception
{
    public RdpNegotiationRefusedException(int code)
        : base($"The RDP server refused the security negotiation (code {code}).")
        => Code = code;

    public int Code { get; }
}

/// <summary>An RD Gateway address as typed: a host with an optional port, a URL form accepted.</summary>
public static class RdpGatewayAddress
{
    /// <summary>
    /// Host and port of <paramref name="address"/> ("gw", "gw:8443", "[::1]:443", "https://gw/path");
    /// the port is 443 when none is given. Null when no host can be read.
    /// </summary>
    public static (string Host, int Port)? Parse(string? address)
    {
        var text = (address ?? "").Trim();
        int scheme = text.IndexOf("://", StringComparison.Ordinal);
        if (scheme >= 0) text = text[(scheme + 3)..];
        int slash = text.IndexOf('/');
        if (slash >= 0) text = text[..slash];
        if (text.Length == 0) return null;

        string host = text;
        string? port = null;
        if (text.StartsWith('['))
        {
            int close = text.IndexOf(']');
            if (close < 0) return null;
            host = text[1..close];
            if (close + 1 < text.Length)
            {
                if (text[close + 1] != ':') return null;
                port = text[(close + 2)..];
            }
        }
        else if (text.Count(c => c == ':') == 1)
        {
            host = text[..text.IndexOf(':')];
            port = text[(text.IndexOf(':') + 1)..];
        }
        if (host.Length == 0) return null;
        if (port is null) return (host, 443);
        return int.TryParse(port, out int p) && p is > 0 and <= 65535 ? (host, p) : null;
    }
}
