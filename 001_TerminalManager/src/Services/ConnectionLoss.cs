using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Renci.SshNet.Common;

namespace TerminalManager.Services;

/// <summary>
/// Whether a server going away should count as a lost session, one rule per
/// kind of connection, and the reason shown for it.
/// </summary>
public static class ConnectionLoss
{
    /// <summary>
    /// The SSH session ended the user's way: the transport did not fail, and
    /// either an exit status was seen or the session could not report one.
    /// </summary>
    public static bool SshEndedByUser(bool exitStatusSeen, bool exitStatusObservable,
        bool transportFailed)
        => (exitStatusSeen || !exitStatusObservable) && !transportFailed;

    /// <summary>A telnet session is lost only when it did not end cleanly.</summary>
    public static bool TelnetLost(bool clean) => !clean;

    /// <summary>A WinRM session is lost only when it did not end cleanly.</summary>
    public static bool WinRmLost(bool clean) => !clean;

    /// <summary>
    /// An FTP NOOP reply code means the session is alive unless it is
    /// missing, 421 (the server timed it out or is shutting down) or 530
    /// (the server no longer knows the session).
    /// </summary>
    public static bool FtpNoopMeansAlive(string? code)
        => !string.IsNullOrEmpty(code) && code != "421" && code != "530";

    /// <summary>A serial port going away always counts as lost.</summary>
    public static bool SerialLost() => true;

    /// <summary>An RDP session is lost when its last disconnect was not clean.</summary>
    public static bool RdpLost(bool lastDisconnectWasClean)
        => !lastDisconnectWasClean;

    /// <summary>An RDP session is lost when its last disconnect was not clean
    /// and the reason allows a retry.</summary>
    public static bool RdpLost(bool lastDisconnectWasClean, bool retryable)
        => !lastDisconnectWasClean && retryable;

    /// <summary>A display session going away always counts as lost.</summary>
    public static bool DisplayLost() => true;

    /// <summary>A file tab's session going away always counts as lost.</summary>
    public static bool FileTabLost() => true;

    /// <summary>The countdown starts only for a lost session that had been up.</summary>
    public static bool StartsCountdown(bool lost, bool sessionWasUp) => lost && sessionWasUp;

    /// <summary>
    /// The reason shown for a lost session: a generic one when the transport
    /// gave none, a timeout in whole seconds for the socket timeout messages,
    /// and otherwise the transport's text with its whitespace collapsed.
    /// </summary>
    public static string? Reason(string? transportError)
    {
        // An empty or whitespace-only error gets a generic reason, never null.
        if (string.IsNullOrWhiteSpace(transportError)) return Localization.LocalizationService.T("The server closed the session.");
        var text = Regex.Replace(transportError.Trim(), @"\s+", " ");
        var socketTimeout = Regex.Match(text,
            @"^(?:Connection failed to establish within|Socket read operation has timed out after) (\d+) milliseconds\.?$");
        // A matched number too large for long falls back to the raw text.
        if (!socketTimeout.Success || !long.TryParse(socketTimeout.Groups[1].Value, out var milliseconds))
            return text;
        return Localization.LocalizationService.N(
            "The host did not answer within {0} second.|The host did not answer within {0} seconds.",
            Math.Max(1, (milliseconds + 999) / 1000));
    }

    public static bool IsTransportFailure(Exception error)
    {
        // The whole inner-exception chain is checked, so a wrapped socket or SSH failure still
        // counts as a transport failure.
        for (var e = error; e != null; e = e.InnerException)
            if (e is SocketException or SshConnectionException or
                SshOperationTimeoutException or TimeoutException) return true;
        return false;
    }
}
