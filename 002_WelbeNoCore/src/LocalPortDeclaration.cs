using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace WelbeNo.Core;

/// <summary>
/// Binds the connection's own socket to a local port, declares the port
/// through the supplied callback, then connects.
///
/// A refused declaration throws. When the connect fails after the port was
/// declared, the port is forgotten again through the options' callback.
///
/// UDP sockets are declared and forgotten the same way by their owners.
/// </summary>
internal static class LocalPortDeclaration
{
    /// <summary>
    /// With a declaration callback the socket is created IPv4-only, because it is later bound to
    /// the IPv4 loopback address before connecting.
    /// </summary>
    public static TcpClient NewTcpClient(ConnectionOptions options)
        => options.DeclareLocalPort is null
            ? new TcpClient { NoDelay = true }
            : new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };

    public static async Task ConnectAsync(
        TcpClient client, ConnectionOptions options, CancellationToken cancellationToken)
    {
        var addresses = await ResolveAsync(options.Host, cancellationToken).ConfigureAwait(false);

        if (options.DeclareLocalPort is { } declare)
        {
            // Binding to port 0 lets the system pick a free port, which is read back so it can be
            // declared before any traffic flows.
            client.Client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var port = ((IPEndPoint)client.Client.LocalEndPoint!).Port;

            // Declared before connecting: if the connect fails, the
            // declaration is withdrawn again.
            Declare(declare, ProtocolType.Tcp, port);
            try
            {
                await client.ConnectAsync(addresses, options.Port, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Only this declared TCP port is withdrawn; the exception is rethrown unchanged so
                // the caller sees the original connect failure.
                options.ForgetLocalPort?.Invoke(ProtocolType.Tcp, port);
                throw;
            }

            return;
        }

        await client.ConnectAsync(addresses, options.Port, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves DIRECTLY rather than through TcpClient.ConnectAsync(string):
    /// the bind has to happen between resolution and the connect.
    /// </summary>
    public static async Task<IPAddress[]> ResolveAsync(string host, CancellationToken cancellationToken)
    {
        // Literals pass through unresolved: no needless lookup for an address
        // that is already given.
        if (IPAddress.TryParse(host, out var literal))
        {
            return [literal];
        }

        var resolved = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(false);
        // IPv4 comes first so a multi-address connect tries the family the bound socket can use
        // before any others.
        return PreferIPv4(resolved);
    }

    /// <summary>
    /// Orders the IPv4 addresses first, followed by all other addresses in
    /// their original order.
    /// </summary>
    public static IPAddress[] PreferIPv4(IPAddress[] addresses)
    {
        var ordered = new System.Collections.Generic.List<IPAddress>();
        // Where keeps source order, so the sort is stable within each family; an empty input gives
        // an empty array.
        ordered.AddRange(addresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork));
        ordered.AddRange(addresses.Where(a => a.AddressFamily != AddressFamily.InterNetwork));
        return ordered.ToArray();
    }

    /// <summary>
    /// Returns 0 when there is no callback, which ForgetUdp later skips as "nothing declared".
    /// </summary>
    public static int DeclareUdp(Func<ProtocolType, int, bool>? declare, UdpClient socket)
    {
        if (declare is null)
        {
            return 0;
        }

        var port = ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
        Declare(declare, ProtocolType.Udp, port);
        return port;
    }

    public static void ForgetUdp(Action<ProtocolType, int>? forget, params int[] ports)
    {
        if (forget is null)
        {
            return;
        }

        // Ports of 0 or below were never declared and are skipped.
        foreach (var port in ports.Where(p => p > 0))
        {
            try
            {
                forget(ProtocolType.Udp, port);
            }
            catch
            {
                // Forgetting is best effort; disposal must not fail over it.
            }
        }
    }

    private static void Declare(Func<ProtocolType, int, bool> declare, ProtocolType kind, int port)
    {
        // A false result is treated as refusal and throws, so no connection proceeds on an
        // undeclared port.
        if (!declare(kind, port))
        {
            throw new System.IO.IOException(
                $"The tunnel did not accept this connection's local {kind} port.");
        }
    }
}
