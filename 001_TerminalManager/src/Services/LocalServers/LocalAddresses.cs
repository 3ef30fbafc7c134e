using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TerminalManager.Services.LocalServers;

/// <summary>The addresses other machines can reach this PC on.</summary>
public static class LocalAddresses
{
    /// <summary>The IPv4 addresses of the network interfaces that are up, loopback excluded, in interface order.</summary>
    public static IReadOnlyList<string> List()
    {
        var list = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && !list.Contains(unicast.Address.ToString()))
                        list.Add(unicast.Address.ToString());
            }
        }
        catch (NetworkInformationException)
        {
        }
        return list;
    }
}
