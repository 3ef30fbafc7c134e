/*
 * Defines the string codes that name each refusal a PamApiException can carry, grouped by the area
 * they belong to, and publishes two lists of them. Gateway holds every constant declared before
 * WebBusy, Relay holds the two bare web codes busy and unavailable, and the constants from console
 * onward sit in neither list. PamApiException compares its code with these constants:
 * auth.kerberos decides its message and Reason, request.duplicate keeps its RequestId, and
 * token.invalid or token.expired make EndsTheSession true.
 */
namespace TerminalManager.Services.PamGateway;

public static class PamErrorCodes
{
    public const string RequestInvalid = "request.invalid";
    public const string AuthInvalid = "auth.invalid";
    public const string AuthLocked = "auth.locked";
    public const string AuthPasswordChange = "auth.password_change";
    public const string AuthMfaEnrol = "auth.mfa_enrol";
    public const string AuthConsentRequired = "auth.consent_required";
    public const string AuthNotAllowed = "auth.not_allowed";
    public const string AuthChallenge = "auth.challenge";
    public const string AuthCode = "auth.code";
    /// <summary>
    /// TokenInvalid, together with TokenExpired further down, is one of the two codes for which
    /// PamApiException.EndsTheSession is true.
    /// </summary>
    public const string TokenInvalid = "token.invalid";
    public const string TicketDenied = "ticket.denied";
    public const string TicketHostKey = "ticket.hostkey";
    public const string GatewayLocked = "gateway.locked";
    public const string RateLimited = "rate.limited";
    public const string ServerError = "server.error";
    public const string DirectoryUnavailable = "directory.unavailable";
    public const string AuthNegotiate = "auth.negotiate";
    /// <summary>
    /// AuthKerberos is the only code whose exception message comes from a known reason rather than
    /// from the server message and fix, and the only one for which the exception keeps a Reason.
    /// </summary>
    public const string AuthKerberos = "auth.kerberos";

    public const string DbClientOutdated = "db.client_outdated";
    public const string DbCertUnconfirmed = "db.cert_unconfirmed";
    public const string DbUnavailable = "db.unavailable";

    public const string DbUserTooLong = "db.user_too_long";

    // Licence refusals.
    public const string LicenceInactive = "licence.inactive";
    public const string LicenceLimit = "licence.limit";

    public const string RdpTargetNtlmRefused = "rdp.target_ntlm_refused";
    public const string RdpCertUnconfirmed = "rdp.cert_unconfirmed";

    // Request-access refusals.
    public const string RequestNotOffered = "request.not_offered";
    /// <summary>
    /// RequestDuplicate is the only code for which PamApiException keeps the RequestId parsed from
    /// the error body; for every other code RequestId is null.
    /// </summary>
    public const string RequestDuplicate = "request.duplicate";
    public const string RequestAlreadyAllowed = "request.already_allowed";
    public const string RequestNoApprover = "request.no_approver";
    public const string RequestLimit = "request.limit";
    public const string RequestReasonRequired = "request.reason_required";
    public const string RequestTooLong = "request.too_long";
    public const string RequestTicketInvalid = "request.ticket_invalid";
    public const string RequestNotPending = "request.not_pending";

    // Break-glass refusals.
    public const string BreakglassNotAllowed = "breakglass.not_allowed";
    public const string BreakglassLimit = "breakglass.limit";

    // VNC/RFB tunnel (kind `vnc`).
    public const string VncClientOutdated = "vnc.client_outdated";
    public const string VncCertUnconfirmed = "vnc.cert_unconfirmed";
    public const string VncUnavailable = "vnc.unavailable";

    public const string SessionLimit = "session.limit";

    // Remote PowerShell over WinRM (kind `winrm`).
    public const string WinrmTargetNtlmRefused = "winrm.target_ntlm_refused";
    public const string WinrmCertUnconfirmed = "winrm.cert_unconfirmed";

    // Application channel (kind `app`).
    public const string AppClientOutdated = "app.client_outdated";
    public const string AppHostBusy = "app.host_busy";
    public const string AppHostInactive = "app.host_inactive";

    public const string TicketChannelOff = "ticket.channel_off";

    // Web publication.
    public const string WebClientOutdated = "web.client_outdated";
    public const string WebPublicationInactive = "web.publication_inactive";

    public const string WebPinUnconfirmed = "web.pin_unconfirmed";
    public const string WebPerPersonCap = "web.per_person_cap";

    /// <summary>
    /// Unlike the dotted codes above, these values carry no area prefix, so the string compared is
    /// ticket_invalid and not web.ticket_invalid; request.ticket_invalid is a separate code held by
    /// RequestTicketInvalid.
    /// </summary>
    public const string WebTicketInvalid = "ticket_invalid";
    public const string WebAttachRefused = "attach_refused";
    public const string WebAccessRevoked = "access_revoked";

    /// <summary>
    /// busy and unavailable are listed in Relay, not in Gateway.
    /// </summary>
    public const string WebBusy = "busy";

    public const string WebUnavailable = "unavailable";

    /// <summary>
    /// The constants from here to the end appear in neither Gateway nor Relay, so a lookup in those
    /// lists will not find them, yet TokenExpired still ends the session in PamApiException.
    /// </summary>
    public const string FixConsole = "console";
    public const string FixDirectory = "directory";
    public const string Network = "network";
    public const string Protocol = "protocol";
    public const string TokenExpired = "token.expired";
    public const string TlsUnknown = "tls.unknown";
    public const string TlsChanged = "tls.changed";
    public const string TlsPins = "tls.pins";
    public const string SshHostKey = "ssh.hostkey";
    public const string VncBadAnswer = "vnc.bad_answer";
    public const string WebBadAnswer = "web.bad_answer";

    /// <summary>
    /// The list is built once, when the class is first used, and every caller shares that same
    /// instance.
    /// </summary>
    public static IReadOnlyList<string> Relay { get; } = [WebBusy, WebUnavailable];

    /// <summary>
    /// A new gateway code has to be added here as well as declared above, or it will be missing
    /// from this list.
    /// </summary>
    public static IReadOnlyList<string> Gateway { get; } =
    [
        RequestInvalid, AuthInvalid, AuthLocked, AuthPasswordChange, AuthMfaEnrol,
        AuthConsentRequired, AuthNotAllowed, AuthChallenge, AuthCode, TokenInvalid,
        TicketDenied, TicketHostKey, GatewayLocked, RateLimited, ServerError,
        DirectoryUnavailable, AuthNegotiate, AuthKerberos, DbClientOutdated,
        DbCertUnconfirmed, DbUnavailable, DbUserTooLong, LicenceInactive, LicenceLimit,
        RdpTargetNtlmRefused, RdpCertUnconfirmed, RequestNotOffered, RequestDuplicate,
        RequestAlreadyAllowed, RequestNoApprover, RequestLimit, RequestReasonRequired,
        RequestTooLong, RequestTicketInvalid, RequestNotPending, BreakglassNotAllowed,
        BreakglassLimit, VncClientOutdated, VncCertUnconfirmed, VncUnavailable,
        WinrmTargetNtlmRefused, WinrmCertUnconfirmed, SessionLimit, AppClientOutdated,
        AppHostBusy, AppHostInactive, TicketChannelOff, WebClientOutdated,
        WebPublicationInactive, WebPinUnconfirmed, WebPerPersonCap, WebAttachRefused,
        WebAccessRevoked, WebTicketInvalid,
    ];
}
