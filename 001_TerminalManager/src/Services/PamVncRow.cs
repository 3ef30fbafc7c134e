using TerminalManager.Models;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// A VNC ticket turned into what the VNC session takes: the operator's own VNC defaults narrowed by
/// the ticket (view-only without remote input, the clipboard only the ways it allows, always over
/// TLS), the ticket credentials, and the gateway's refusal in words.
/// </summary>
public static class PamVncRow
{
    public static VncOptions Options(PamVncOpen ticket, AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(settings);
        return new VncOptions
        {
            ViewOnly = !ticket.RemoteInput,
            ScalingQuality = settings.VncScalingQuality,
            MaxUpdateRate = settings.VncMaxUpdateRate,
            HideLocalCursor = settings.VncHideLocalCursor,
            ShareDesktop = settings.VncShareDesktop,
            PreferredEncoding = settings.VncPreferredEncoding,
            ConnectTimeoutSeconds = settings.VncConnectTimeoutSeconds,
            // "in" lets the local clipboard into the remote desktop, "out" lets the remote one out.
            SendClipboard = ticket.Clipboard is "in" or "both",
            AcceptClipboard = ticket.Clipboard is "out" or "both",
            // The gateway's VNC leg is TLS, pinned by the ticket's key.
            Encryption = "require",
        };
    }

    public static PamVncCredentials Credentials(PamVncOpen ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        return new PamVncCredentials(ticket.User, ticket.Ticket, ticket.SpkiSha256);
    }

    /// <summary>The gateway's own refusal, cleaned for display; a general sentence when it gave none.</summary>
    public static string GatewayReason(string? message) =>
        PamErrorText.CleanSentence(message) is { Length: > 0 } sentence ? sentence : PamErrorText.For("vnc.unavailable");
}
