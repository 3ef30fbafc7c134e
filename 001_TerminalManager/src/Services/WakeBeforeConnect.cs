using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TerminalManager.Services;

/// <summary>
/// What "Switch on before connecting" does: when a server with a MAC address cannot
/// be reached as the user is about to connect, a WOL packet goes out and the
/// connection waits for the server to come back. A server that is already reachable
/// is never woken.
/// </summary>
public static class WakeBeforeConnect
{
    /// <summary>Sixty seconds: long enough for a sleeping machine to come back, short enough that the user is not staring at nothing for long when the server is actually off.</summary>
    public const int WaitSeconds = 60;

    /// <summary>
    /// SendARP returns 0 on success and takes the IPv4 address as a uint holding its bytes in
    /// network order.
    /// </summary>
    [DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
    private static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref int physicalAddrLen);

    /// <summary>
    /// Whether a wake packet should be sent right now: only to a server that is
    /// <b>not</b> already reachable, and only when there is a MAC to send it to.
    /// </summary>
    public static bool ShouldWake(string? mac, bool reachable) =>
        !reachable && WakeOnLanService.ParseMac(mac) is not null;

    /// <summary>
    /// The first physical MAC that appears in <paramref name="output"/> (an ARP/neighbour
    /// table line), normalised, or null — skipping the all-zero and broadcast
    /// addresses that would be no use to anyone.
    /// </summary>
    public static string? MacFromShellOutput(string? output)
    {
        if (string.IsNullOrWhiteSpace(output)) return null;
        // The lookarounds reject a match inside a longer run of hex, colons or dashes, so an IPv6
        // address or a seven-group string is not read as a MAC. One-digit groups are allowed
        // because some arp output drops leading zeros.
        foreach (Match m in Regex.Matches(output,
                     @"(?<![0-9A-Fa-f:-])(?:[0-9A-Fa-f]{1,2}[:-]){5}[0-9A-Fa-f]{1,2}(?![0-9A-Fa-f:-])"))
        {
            var groups = m.Value.Split(':', '-');
            if (groups.Length != 6) continue;
            var mac = WakeOnLanService.ParseMac(
                string.Concat(groups.Select(p => p.PadLeft(2, '0'))));
            if (mac is null) continue;
            if (mac.All(b => b == 0) || mac.All(b => b == 0xFF)) continue;
            return WakeOnLanService.FormatMac(mac);
        }
        return null;
    }

    /// <summary>
    /// Whether <paramref name="host"/> is accepting TCP connections on <paramref name="port"/>
    /// within <paramref name="timeout"/>. Any failure, a refused port as much as a
    /// timeout, counts as not reachable.
    /// </summary>
    public static async Task<bool> IsReachableAsync(string host, int port, TimeSpan timeout, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        try
        {
            using var client = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token ends ConnectAsync on either the caller's cancellation or the
            // timeout. Both surface as exceptions, and the catch turns them into false rather than
            // rethrowing.
            cts.CancelAfter(timeout);
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Wakes <paramref name="host"/> and waits up to <paramref name="timeout"/> for its
    /// server on <paramref name="port"/> to accept a connection. Returns whether the
    /// server became reachable. A server that answers without any packet being sent
    /// returns true at once and is never woken.
    /// </summary>
    public static async Task<bool> WakeAndWaitAsync(string host, int port, string mac,
        TimeSpan timeout, Action<string>? progress = null, CancellationToken ct = default,
        bool alreadyFoundUnreachable = false)
    {
        // A caller that has just probed can skip this 2-second probe.
        var reachable = alreadyFoundUnreachable ? false :
                        await IsReachableAsync(host, port, TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
        if (reachable) return true;
        // Without a parsable MAC there is nothing to send, so this returns false without waiting.
        if (!ShouldWake(mac, false)) return false;

        var shown = ConnectionRoutingPins.SafeForDisplay(host);
        var elapsed = Stopwatch.StartNew();
        TimeSpan? lastSent = null;
        var sent = 0;

        while (!ct.IsCancellationRequested && elapsed.Elapsed < timeout)
        {
            // The first pass sends at once, then again every RepeatEvery (10 s). One pass can take
            // up to about 3 s (a 2 s probe plus a 1 s pause), so the gaps are 10 s or a little
            // more.
            if (lastSent is null || elapsed.Elapsed - lastSent.Value >= RepeatEvery)
            {
                lastSent = elapsed.Elapsed;
                // Send does blocking DNS and socket work, so it runs off the calling thread.
                var can = await Task.Run(() => WakeOnLanService.Send(mac, host)).ConfigureAwait(false);
                progress?.Invoke(can
                    ? $"wake: magic packet {++sent} sent to " + WakeOnLanService.FormatMac(WakeOnLanService.ParseMac(mac)) + $" for {shown}"
                    : $"wake: no interface could send a magic packet to {WakeOnLanService.FormatMac(WakeOnLanService.ParseMac(mac))} for {shown}");
            }

            if (await IsReachableAsync(host, port, TimeSpan.FromSeconds(2), ct).ConfigureAwait(false))
            {
                progress?.Invoke($"wake: {shown}:{port} answered after {(int)elapsed.Elapsed.TotalSeconds}s");
                return true;
            }
            // Delay throws on cancellation; the loop ends and the "did not answer" message below
            // is skipped.
            try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
            catch { break; }
        }

        if (!ct.IsCancellationRequested) progress?.Invoke($"wake: {shown}:{port} did not answer within {(int)timeout.TotalSeconds}s");
        return false;
    }

    private static readonly TimeSpan RepeatEvery = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The host part of what someone typed as a connection address: a plain host,
    /// <c>host:port</c>, a bare IPv6 literal, a bracketed <c>[v6]:port</c> or a URL,
    /// reduced to the name or address on its own, without a port and without the
    /// brackets an IPv6 literal wears to take one. Empty for empty input.
    /// </summary>
    public static string HostOf(string? typed)
    {
        var a = (typed ?? "").Trim();
        // Unbracketed IP literals return unchanged here, before any colon is read as a port
        // separator. Bracketed ones go on so that their brackets are removed.
        if (a.Length == 0 || (!a.StartsWith('[') && IPAddress.TryParse(a, out _))) return a;
        var stop = a.IndexOf("://", StringComparison.Ordinal);
        // stop > 0 requires a scheme before "://".
        if (stop > 0) a = a.Substring(stop + 3);
        stop = a.IndexOfAny(new[] { '/', '?', '#' });
        if (stop >= 0) a = a.Substring(0, stop);
        var at = a.LastIndexOf('@'); // a URL's user info is not the host
        if (at >= 0) a = a.Substring(at + 1);
        if (a.StartsWith('[')) // a bracketed IPv6 literal takes its port after its whole address
        {
            var close = a.IndexOf(']');
            // "[fe80::1]:3389" gives "fe80::1". An unclosed bracket is returned as it stands.
            return close > 0 ? a.Substring(1, close - 1) : a;
        }
        if (IPAddress.TryParse(a, out _)) return a;
        var colon = a.LastIndexOf(':'); // an unbracketed IPv6 literal is its own answer
        // Exactly one colon means host:port: "server:3389" gives "server". A string with more
        // colons is returned unchanged.
        return colon > 0 && a.IndexOf(':') == colon ? a.Substring(0, colon) : a;
    }

    /// <summary>
    /// Looks the hardware address of <paramref name="host"/> up in the local neighbour
    /// table, trying each of its IPv4 addresses in turn; null when none is found.
    /// </summary>
    public static async Task<string?> LookupMacAsync(string host, CancellationToken ct = default)
    {
        host = HostOf(host);
        if (string.IsNullOrWhiteSpace(host)) return null;

        // IPv4s only, in the order Dns gave them, and the first one the table holds wins.
        IPAddress[] addresses;
        if (IPAddress.TryParse(host.Trim(), out var single))
        {
            addresses = [single];
        }
        else
        {
            try
            {
                addresses = (await Dns.GetHostAddressesAsync(host.Trim(), ct).ConfigureAwait(false))
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
            }
            catch { return null; }
        }
        foreach (var address in addresses)
        {
            ct.ThrowIfCancellationRequested();
            // Skips an IPv6 literal that came through the parse above.
            if (address.AddressFamily != AddressFamily.InterNetwork) continue;
            var mac = await Task.Run(() => ArpLookup(address, ct), ct).ConfigureAwait(false);
            if (mac != null) return mac;
        }
        return null;
    }

    /// <summary>
    /// Looks one address up in the machine's table. The ping is what puts the neighbour
    /// in the table the lookup below reads. Any failure is an answer of "no".
    /// </summary>
    private static string? ArpLookup(IPAddress address, CancellationToken ct = default)
    {
        // The ping's result is ignored, and so is any failure; it is only there to fill the table.
        try { using var ping = new Ping(); ping.Send(address, 1000); } catch { }
        ct.ThrowIfCancellationRequested();
        if (System.OperatingSystem.IsWindows()) return WindowsArp(address);
        if (System.OperatingSystem.IsLinux()) return LinuxArp(address);
        if (System.OperatingSystem.IsMacOS()) return MacArp(address);
        return null;
    }

    /// <summary>Windows answers the neighbour table through iphlpapi's SendARP.</summary>
    private static string? WindowsArp(IPAddress address)
    {
        var mac = new byte[6];
        var macLen = mac.Length;
        try
        {
            // GetAddressBytes is in network order. Reading it into a uint keeps those bytes in
            // memory in the same order, which is the layout SendARP takes.
            uint ip = BitConverter.ToUInt32(address.GetAddressBytes(), 0);
            if (SendARP(ip, 0, mac, ref macLen) != 0) return null;
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
        if (macLen != 6) return null;
        // An all-zero result is treated as no answer.
        return mac.All(b => b == 0) ? null : WakeOnLanService.FormatMac(mac);
    }

    /// <summary>Linux answers it from the kernel's own table at <c>/proc/net/arp</c>.</summary>
    private static string? LinuxArp(IPAddress address)
    {
        try
        {
            var wanted = address.ToString();
            foreach (var line in File.ReadLines("/proc/net/arp").Skip(1)) // a header row first
            {
                var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries); // ip, hw type, flags, mac, mask, device
                if (f.Length < 4 || f[0] != wanted) continue;
                // An all-zero MAC is rejected there, so the scan goes on to later lines.
                var physical = MacFromShellOutput(f[3]);
                if (physical is not null) return physical;
            }
        }
        catch { }
        return null;
    }

    /// <summary>macOS answers it through <c>arp -n</c>, read under short deadlines.</summary>
    private static string? MacArp(IPAddress address)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("/usr/sbin/arp")
            {
                ArgumentList = { "-n", address.ToString() },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null) return null;
            // Both streams are read before waiting, so a full pipe cannot stall arp while we wait
            // for it to exit.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // After 3 s the process tree is killed, and the readers get 500 ms to finish before
            // the lookup gives up.
            if (!process.WaitForExit(3000))
            {
                try { process.Kill(true); } catch { }
                try { Task.WhenAll(stdout, stderr).Wait(500); } catch { }
                return null;
            }
            try { stderr.Wait(1000); } catch { }
            // Output that has not finished within a second counts as no answer.
            return MacFromShellOutput(stdout.Wait(1000) ? stdout.Result : null);
        }
        catch { return null; }
    }
}
