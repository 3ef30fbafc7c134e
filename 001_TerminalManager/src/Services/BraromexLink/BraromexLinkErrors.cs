/*
 * Turns BURSUlink and BURSUcloud failures into localized sentences for the user, each one passed
 * through LocalizationService.T. Describe is the hub: it sorts an exception by its type and
 * failure kind, and HighPerformanceFallback and TunnelReason build on it. For a live tunnel,
 * TunnelReason prefers the tunnel's recorded pass refusal, which it runs through Describe.
 * Otherwise it maps the tunnel's LastError code text to the same sentences Describe gives for the
 * matching cloud errors, so the main window and the connection window read alike.
 * NoCertificateReason adds a closed-tunnel sentence when TunnelReason has nothing to say.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// Turns BURSUlink's failures into words a person can act on.
/// </summary>
public static class BraromexLinkErrors
{
    /// <summary>
    /// The arms are tried top to bottom, so their order matters. Link exceptions come first. The
    /// two-factor check runs before the status-code arms, so a cloud error carrying the
    /// two_factor_required code gets the sign-in-again text even when its status is 429 or 403. A
    /// 403 with a blank message becomes "No access", and any other cloud error shows its own
    /// message. HighPerformanceRefused is matched on the prefix of Detail, and an unknown prefix
    /// falls back to the generic could-not-start text with the detail. Transport, timeout,
    /// cancellation and JSON errors read as BURSUcloud being unreachable.
    /// </summary>
    public static string Describe(Exception ex) => ex switch
    {
        BraromexLinkException link => link.Failure switch
        {
            BraromexLinkFailure.Unavailable =>
                LocalizationService.T("BURSUlink is not available on this computer: {0}", link.Detail ?? ""),
            BraromexLinkFailure.NotSignedIn =>
                LocalizationService.T("Sign in to BURSUcloud to connect through BURSUlink."),
            BraromexLinkFailure.AgentUnknown =>
                LocalizationService.T("The BURSUlink agent of this connection is no longer in this database. Choose another agent in the connection's settings."),
            BraromexLinkFailure.AgentUnreachable =>
                Unreachable(link),
            BraromexLinkFailure.NotSupported =>
                LocalizationService.T("{0} connections cannot go through BURSUlink. Connect directly, or choose another connection type.", (link.Detail ?? "").ToUpperInvariant()),
            BraromexLinkFailure.TwoRoutes =>
                LocalizationService.T("This connection is set to go through a BURSUlink agent and through a jump host or an RD Gateway. Only one route is supported: remove one of them in the connection's settings."),
            BraromexLinkFailure.NotSaved =>
                LocalizationService.T("Save this connection before connecting through BURSUlink."),
            BraromexLinkFailure.AgentTooOld =>
                LocalizationService.T("This connection needs BURSUlink agent 1.0.0 or newer. Update the agent on the computer it runs on."),
            BraromexLinkFailure.HighPerformanceRefused => (link.Detail ?? "") switch
            {
                var detail when detail.StartsWith("hp_relay_off", StringComparison.Ordinal) =>
                    LocalizationService.T("High Performance through BURSUlink works on a direct path. To use it over a relay too, turn on \"Allow High Performance over a relay\" in the agent's settings on the portal."),
                var detail when detail.StartsWith("hp_busy", StringComparison.Ordinal) =>
                    LocalizationService.T("Another High Performance session already goes through this BURSUlink agent."),
                var detail when detail.StartsWith("hp_no_address", StringComparison.Ordinal) =>
                    LocalizationService.T("The computer of this BURSUlink agent has no network address for High Performance."),
                var detail => LocalizationService.T("BURSUlink could not start: {0}", detail),
            },
            _ => LocalizationService.T("BURSUlink could not start: {0}", link.Detail ?? ""),
        },
        _ when IsTwoFactor(ex) =>
            LocalizationService.T("Your BURSUcloud account asks for a two-factor code. Sign out, sign in again with the code, then connect."),
        BraromexCloudApiException { StatusCode: 429 } =>
            LocalizationService.T("Too many attempts. Wait a few minutes and try again."),
        BraromexCloudApiException { StatusCode: 403 } cloud when string.IsNullOrWhiteSpace(cloud.Message) =>
            LocalizationService.T("No access"),
        BraromexCloudApiException cloud => cloud.Message,
        HttpRequestException or TaskCanceledException or TimeoutException
            or IOException or SocketException or JsonException =>
            LocalizationService.T("BURSUcloud cannot be reached, so BURSUlink cannot open the connection."),
        _ => ex.Message,
    };

    /// <summary>
    /// Picks one of three wordings from the agent facts carried on the exception, with no lookup.
    /// </summary>
    private static string Unreachable(BraromexLinkException link)
    {
        // A blank or missing agent name is shown as the localized "Unknown".
        var name = string.IsNullOrWhiteSpace(link.AgentName) ? LocalizationService.T("Unknown") : link.AgentName;

        // AgentOnline defaults to true on the exception. Unless the thrower cleared it, the agent
        // counts as online, and the text says it did not answer rather than that it is offline.
        if (link.AgentOnline)
        {
            return LocalizationService.T("The BURSUlink agent \"{0}\" did not answer — it may have just gone offline, or no relay can reach it.", name);
        }

        // An offline agent with no known last-seen time gets the plain offline sentence.
        if (link.AgentLastSeenUtc is not { } seen)
        {
            return LocalizationService.T("The BURSUlink agent \"{0}\" is offline.", name);
        }

        // The last-seen time goes through LastUsedText.AsUtc and is converted to the machine's
        // local zone. It is written as day.month.year hours:minutes with the invariant culture,
        // followed by the zone's offset text. The offset is taken at the last-seen moment, so a
        // time before a daylight-saving change shows the offset that applied then. For example,
        // 14:30 UTC in a zone two hours ahead is written as 16:30.
        var utc = LastUsedText.AsUtc(seen);
        var zone = TimeZoneInfo.Local;
        var local = TimeZoneInfo.ConvertTimeFromUtc(utc, zone).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
            + " " + LastUsedText.Offset(zone.GetUtcOffset(utc));
        return LocalizationService.T("The BURSUlink agent \"{0}\" is offline (last seen {1}).", name, local);
    }

    /// <summary>
    /// What took a High Performance session down after it had started, in words a person can
    /// act on. Null when the reason is not one to show.
    /// </summary>
    public static string? HighPerformanceEnded(string lastError) => lastError switch
    {
        null or "" => null,
        _ when lastError.StartsWith("hp_idle", StringComparison.Ordinal) =>
            LocalizationService.T("The BURSUlink agent ended High Performance: nothing passed through it for a while. Reconnect to start it again."),
        _ when lastError.StartsWith("hp_relay_off", StringComparison.Ordinal) =>
            LocalizationService.T("High Performance through BURSUlink works on a direct path. To use it over a relay too, turn on \"Allow High Performance over a relay\" in the agent's settings on the portal."),
        _ when lastError.StartsWith("tunnel closed", StringComparison.Ordinal) =>
            LocalizationService.T("The connection to the BURSUlink agent was lost."),
        _ => null,
    };

    /// <summary>
    /// The reason a connection could not use High Performance, followed by the note that it
    /// goes on in the standard AppleRD mode.
    /// </summary>
    public static string HighPerformanceFallback(Exception ex) =>
        Describe(ex) + "\n\n" + LocalizationService.T("The connection uses the standard AppleRD mode.");

    /// <summary>True when the portal asked for a second-factor code.</summary>
    public static bool IsTwoFactor(Exception ex) =>
        ex is BraromexCloudApiException { ErrorCode: "two_factor_required" };

    /// <summary>True when a live tunnel reports that the pass was refused for this reason.</summary>
    public static bool IsTwoFactor(BraromexLinkTunnel? tunnel) =>
        tunnel is not null
        && ((tunnel.LastPassRefusal is { } refusal && IsTwoFactor(refusal))
            || tunnel.LastError == "pass:-3");

    /// <summary>
    /// The main-window wording of a tunnel's last failure, or null when it has none. The prefix
    /// says which program stopped working and the rest is the same sentence the connection
    /// window shows.
    /// </summary>
    public static string? TunnelReason(BraromexLinkTunnel? tunnel)
    {
        if (tunnel is null)
        {
            return null;
        }

        // A recorded pass refusal wins over LastError and is worded exactly as Describe would word
        // it.
        if (tunnel.LastPassRefusal is { } pass)
        {
            return LocalizationService.T("BURSUlink: {0}", Describe(pass));
        }

        // The codes pass:-2 to pass:-5 reuse, in that order, the texts Describe gives for a blank
        // 403, a two-factor demand, an unreachable cloud and a 429. An empty or missing error
        // means there is nothing to report.
        switch (tunnel.LastError)
        {
            case null or "":
                return null;
            case "pass:-2":
                return LocalizationService.T("BURSUlink: {0}",
                    LocalizationService.T("No access"));
            case "pass:-3":
                return LocalizationService.T("BURSUlink: {0}",
                    LocalizationService.T("Your BURSUcloud account asks for a two-factor code. Sign out, sign in again with the code, then connect."));
            case "pass:-4":
                return LocalizationService.T("BURSUlink: {0}",
                    LocalizationService.T("BURSUcloud cannot be reached, so BURSUlink cannot open the connection."));
            case "pass:-5":
                return LocalizationService.T("BURSUlink: {0}",
                    LocalizationService.T("Too many attempts. Wait a few minutes and try again."));
        }

        // LastError is non-empty here. Any error starting with "tunnel closed" reads as a lost
        // connection, as in HighPerformanceEnded.
        if (tunnel.LastError.StartsWith("tunnel closed", StringComparison.Ordinal))
        {
            return LocalizationService.T("BURSUlink: {0}",
                LocalizationService.T("The connection to the BURSUlink agent was lost."));
        }

        // An unrecognized code is shown raw after the prefix, so the user still sees something.
        return LocalizationService.T("BURSUlink: {0}", tunnel.LastError);
    }

    /// <summary>
    /// Why the connection got no server certificate: the tunnel's last failure, or that the
    /// tunnel closed before the server answered.
    /// </summary>
    public static string NoCertificateReason(BraromexLinkTunnel? tunnel) =>
        TunnelReason(tunnel)
        ?? LocalizationService.T("BURSUlink: {0}",
            LocalizationService.T("The tunnel closed the connection before the server answered."));
}
