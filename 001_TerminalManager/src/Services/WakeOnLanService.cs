using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Formats.Asn1;

namespace TerminalManager.Services;

/// <summary>
/// Knowing a server's MAC address the program can send it a <b>Wake-on-LAN magic
/// packet</b>. That is how a computer that was switched off gets switched on again,
/// and it is why the MAC address belongs on the server record at all.
/// </summary>
/// <remarks>
/// <para><b>Why no library.</b> A magic packet is one UDP datagram: six bytes of 0xFF
/// followed by the target's MAC repeated sixteen times, broadcast on UDP port 9 (some
/// hardware listens on 7 as well). Building it is a dozen lines and pulling in a
/// dependency for that would be the part of this that is harder to review.</para>
///
/// <para><b>What this cannot do, said plainly.</b> A machine that is switched off is
/// not listening, so a magic packet can wake it only if its Ethernet interface is still
/// powered and the BIOS/firmware has Wake-on-LAN switched on.</para>
/// </remarks>
public static class WakeOnLanService
{
    /// <summary>
    /// Parses a MAC written the usual ways — six colon-groups (<c>aa:bb:cc:dd:ee:ff</c>),
    /// a dash form, or bare twelve-hex — into its six bytes. Case-insensitive.
    /// </summary>
    /// <remarks>
    /// Returns null rather than throwing for anything that does not come down to twelve
    /// hex digits, and for the all-zero and all-ones addresses.
    /// </remarks>
    public static byte[]? ParseMac(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac)) return null;
        // Each of the six groups may hold one or two hex digits, so "a:b:c:d:e:f" reads as
        // 0a:0b:0c:0d:0e:0f; colons and dashes may be mixed.
        var parts = mac.Trim().Split(':', '-');
        if (parts.Length == 6 && parts.All(p => p.Length is 1 or 2 && p.All(Uri.IsHexDigit)))
            return Usable(parts.Select(p => Convert.ToByte(p, 16)).ToArray());

        // Any other shape keeps only its hex digits, so "aabb.ccdd.eeff" or "aa bb cc dd ee ff"
        // still gives twelve; every hex letter in the text counts toward the twelve.
        var hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
        if (hex.Length != 12) return null;
        var bytes = new byte[6];
        for (var i = 0; i < 6; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return Usable(bytes);
    }

    /// <summary>Refuses the all-zero address (no host) and the all-ones one (the broadcast address, which is not a host at all).</summary>
    private static byte[]? Usable(byte[] mac) =>
        mac.All(b => b == 0) || mac.All(b => b == 0xFF) ? null : mac;

    /// <summary>Renders six bytes as lower-case colon groups; null when there are not six or all are zero.</summary>
    public static string? FormatMac(byte[]? mac) =>
        mac is { Length: 6 } && !mac.All(b => b == 0)
            ? string.Join(":", mac.Select(b => b.ToString("x2")))
            : null;

    /// <summary>True when the address's Locally Administered bit is set, i.e. it is a software MAC rather than a card's.</summary>
    public static bool IsPrivateAddress(string? mac)
    {
        var b = ParseMac(mac);
        // Bit 0x02 of the first octet: "02:00:00:00:00:01" is true, "00:1a:2b:3c:4d:5e" is false.
        // An unparsable MAC is false.
        return b is not null && (b[0] & 0x02) != 0;
    }

    /// <summary>
    /// Builds the 102-byte magic packet: six 0xFF bytes, then the target MAC sixteen
    /// times.
    /// </summary>
    public static byte[] BuildMagicPacket(byte[] target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var packet = new byte[6 + 16 * 6];
        for (var i = 0; i < 6; i++) packet[i] = 0xFF;
        // The copies start at offset 6, just after the header, so the last copy fills bytes 96 to
        // 101. BlockCopy throws when the target holds fewer than six bytes.
        for (var rep = 1; rep <= 16; rep++)
            Buffer.BlockCopy(target, 0, packet, rep * 6, 6);
        return packet;
    }

    /// <summary>
    /// The IPv4 addresses of <paramref name="host"/> a copy of the packet is sent to
    /// directly; empty when there is no host, it is not IPv4 or it does not resolve.
    /// </summary>
    public static IReadOnlyList<IPAddress> UnicastTargets(string? host)
    {
        string target = WakeBeforeConnect.HostOf(host);
        if (target.Length == 0) return Array.Empty<IPAddress>();

        // An IPv6 literal gives an empty list rather than going on to a DNS lookup.
        if (IPAddress.TryParse(target, out var direct))
        {
            return direct.AddressFamily == AddressFamily.InterNetwork
                ? new[] { direct }
                : Array.Empty<IPAddress>();
        }

        try
        {
            var targets = new List<IPAddress>();
            targets.AddRange(Dns.GetHostAddresses(target)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork));
            return targets;
        }
        catch { return Array.Empty<IPAddress>(); }
    }

    /// <summary>
    /// Broadcasts the packet for the given MAC. Returns whether it could be sent at
    /// all — it says nothing about the machine answering, which is the right level of
    /// honesty for a fire-and-forget protocol.
    /// </summary>
    public static bool Send(string? mac) => Send(mac, null);

    /// <summary>
    /// Sends the magic packet aimed first at <paramref name="host"/>'s own address
    /// (<see cref="UnicastTargets"/>) and then to the broadcast address and to the
    /// subnet's broadcast as well.
    /// </summary>
    public static bool Send(string? mac, string? host)
    {
        var target = ParseMac(mac);
        if (target is null) return false;

        var packet = BuildMagicPacket(target);
        var sentAny = false;

        // Copies aimed at the host go first. An address counts as sent only when both ports went
        // out without an exception.
        foreach (var address in UnicastTargets(host))
        {
            try
            {
                using var client = new UdpClient();
                foreach (var port in new[] { 9, 7 })
                    client.Send(packet, packet.Length, new IPEndPoint(address, port));
                sentAny = true;
            }
            catch { /* the remaining targets and the broadcasts may still work */ }
        }

        var sentBroadcast = false;
        foreach (var (address, subnetBroadcast) in BroadcastTargets())
        {
            try
            {
                // Binding to each local address sends the global broadcast out through that
                // interface and not just the one the OS would choose.
                using var client = new UdpClient(new IPEndPoint(address, 0)) { EnableBroadcast = true };
                foreach (var port in new[] { 9, 7 })
                {
                    client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, port));
                    if (subnetBroadcast is not null)
                        client.Send(packet, packet.Length, new IPEndPoint(subnetBroadcast, port));
                }
                sentBroadcast = true;
            }
            catch { /* an interface that refuses broadcast should not stop the others */ }
        }
        // This runs only when no interface broadcast succeeded, which includes an empty interface
        // list. The OS then picks the interface.
        if (!sentBroadcast)
            try
            {
                using var client = new UdpClient { EnableBroadcast = true };
                client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, 9));
                client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, 7));
                sentBroadcast = true;
            }
            catch { }
        // True only means some send did not throw. Nothing here waits for a reply.
        return sentAny || sentBroadcast;
    }

    private static List<(IPAddress Local, IPAddress? Subnet)> BroadcastTargets()
    {
        // 255.255.255.255 only reaches the segment of the interface the OS picks, which
        // on some networks is not the one with the machine attached. Also send to the
        // directed broadcast of every up IPv4 interface.
        var targets = new List<(IPAddress, IPAddress?)>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var u in nic.GetIPProperties().UnicastAddresses)
                {
                    if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    targets.Add((u.Address, SubnetBroadcastOf(u.Address, u.IPv4Mask)));
                }
            }
        }
        catch { /* fall back to the global broadcast the caller still tries */ }
        return targets;
    }

    private static IPAddress? SubnetBroadcastOf(IPAddress address, IPAddress? mask)
    {
        if (mask is null) return null;
        try
        {
            var a = address.GetAddressBytes();
            var m = mask.GetAddressBytes();
            if (a.Length != 4 || m.Length != 4) return null;
            var b = new byte[4];
            for (var i = 0; i < 4; i++) b[i] = (byte)(a[i] | ~m[i]);
            return new IPAddress(b);
        }
        catch { return null; }
    }
}
