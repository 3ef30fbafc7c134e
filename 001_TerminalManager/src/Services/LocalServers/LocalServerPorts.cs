using System.Net;
using System.Net.Sockets;

namespace TerminalManager.Services.LocalServers;

/// <summary>Finds a port a server can move to when its own is taken.</summary>
public static class LocalServerPorts
{
    /// <summary>
    /// The protocol's alternative port when it is free on the server's address, else the first
    /// free port above it (up to 100 tried); null when none is.
    /// </summary>
    public static int? SuggestFree(LocalServerOptions options)
    {
        int first = LocalServerDefaults.AlternativePort(options.Kind);
        for (int port = first; port < first + 100 && port <= 65535; port++)
            if (port != options.Port && IsFree(options, port)) return port;
        return null;
    }

    private static bool IsFree(LocalServerOptions options, int port)
    {
        var address = IPAddress.TryParse(options.BindAddress, out var a) ? a : IPAddress.Any;
        try
        {
            using var socket = options.Kind == LocalServerKind.Tftp
                ? new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
                : new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.ExclusiveAddressUse = OperatingSystem.IsWindows();
            socket.Bind(new IPEndPoint(address, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
