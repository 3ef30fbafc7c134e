/*
 * Builds the browser argument string that sends all tab traffic, loopback included, through the
 * HTTP relay on 127.0.0.1.
 */
using System;
using System.Globalization;

namespace TerminalManager.Services.PamWeb;

/// <summary>The tab's browser arguments.</summary>
public static class PamWebTabArguments
{
    /// <summary>HTTP proxy to gateway relay; no loopback exemption.</summary>
    public static string For(int relayPort)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(relayPort, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(relayPort, 65535);
        return "--proxy-server=http://127.0.0.1:" + relayPort.ToString(CultureInfo.InvariantCulture)
            + " --proxy-bypass-list=<-loopback>"
            + " --disable-quic"
            + " --force-webrtc-ip-handling-policy=disable_non_proxied_udp"
            + " --host-resolver-rules=\"MAP * ~NOTFOUND , EXCLUDE 127.0.0.1\"";
    }
}
