using System.Text.RegularExpressions;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// How a gateway RDP launch differs from an ordinary ticket, kept free of windows and of the session so the tests pin
/// every rule: the engine is RenlaNia, the account is the one that was granted, and redirections never exceed what
/// both the engineer and the grant allow.
/// </summary>
public static class PamRdpLaunch
{
    /// <summary>
    /// The options for a hand-over, derived from the engineer's own options and the grant.
    ///
    /// The grant supplies the domain, the gateway host and UDP; the engineer's own options supply the rest.
    /// Redirections are the intersection of the two, so the server can never switch a redirection on after the
    /// engineer switched it off and can never switch one on that the grant did not allow.
    /// </summary>
    public static RdpOptions Options(PamRdpTarget target, RdpOptions own)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(own);

        // The grant is asked for the redirections it allows given the engineer's own ones, so a
        // redirection is on only when both permit it.
        var effective = target.RedirectionsFor(OwnRedirections(own));
        // The engineer's options are cloned so that the gateway settings never write back into the
        // saved profile.
        var options = own.Clone();

        // EngineChoiceMade is also set, so the forced engine does not look like an unset default.
        options.Engine = "renlania";
        options.EngineChoiceMade = true;
        // Setting LocalAccount to false means the granted account is always used with the grant's
        // domain.
        options.AuthLevel = 1;
        options.EnableUdp = target.EnableUdp;
        options.Domain = target.Domain;
        options.LocalAccount = false;
        options.GatewayHost = target.GatewayHost;

        // A connection through the gateway is not an administrator's session.
        options.AdminSession = false;

        options.RedirectClipboard = effective.Clipboard;
        options.RedirectDrives = effective.Drives;
        options.RedirectPrinters = effective.Printers;
        options.RedirectSmartcards = effective.Smartcards;
        options.CaptureAudio = effective.AudioCapture;

        // A manual choice to play audio on the remote computer survives; otherwise audio plays locally only when the
        // grant passes audio, and not at all when it does not.
        options.AudioMode = string.Equals(own.AudioMode, "remote", StringComparison.Ordinal)
            ? "remote"
            : effective.AudioPlayback
                ? "local"
                : "none";

        return options;
    }

    /// <summary>
    /// The toolbar caption of an application session: the fixed prefix, the account and the remote application,
    /// followed by the work computer when it is known.
    /// </summary>
    public static string AppToolbarLabel(string account, string app, string host) =>
        "  app  " + account + "@" + app
        + (PamCatalogMapper.DisplayOrEmpty(host).Length == 0 ? "" : " · " + PamErrorText.ApplicationOn(host));

    /// <summary>The redirections the engineer's own options allow.</summary>
    public static PamRdpRedirections OwnRedirections(RdpOptions own) => new(
        own.RedirectClipboard,
        own.RedirectDrives,
        own.RedirectPrinters,
        own.RedirectSmartcards,
        own.CaptureAudio,
        !string.Equals(own.AudioMode, "none", StringComparison.Ordinal));

    /// <summary>
    /// Why this computer cannot take the hand-over at all, or <c>null</c>.
    /// </summary>
    public static string? EngineRefusal(bool engineAvailable) => engineAvailable
        ? null
        : LocalizationService.T(
            "Through the gateway, RDP needs the RenlaNia engine, which is not available on this computer.");

    /// <summary>Whether the server has closed the entry itself, so the client must stop offering to wait for it.</summary>
    public static bool IsFinalRefusal(string? code) =>
        string.Equals(code, "rate.limited", StringComparison.Ordinal) || IsChannelOff(code);

    /// <summary>Whether the server reports the channel as switched off.</summary>
    public static bool IsChannelOff(string? code) =>
        string.Equals(code, "ticket.channel_off", StringComparison.Ordinal);

    /// <summary>
    /// The sentence for the engine outcome where the remote computer would not take the sign-in. The entry is spent,
    /// so "try again" means connecting again.
    /// </summary>
    public static string LogonRefusalSentence() => LocalizationService.T(
        "The gateway did not accept the sign-in. Its one-time code lives 60 seconds; connect again.");

    /// <summary>
    /// The expression matches the eight hexadecimal digits in brackets at the very end of the
    /// message, for example "... [0x00020009]".
    /// </summary>
    static readonly Regex EngineCode = new(
        @"\[0x([0-9A-Fa-f]{8})\]\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Whether the engine's own message is one of the sign-in refusals. The message ends with the numeric code, and it
    /// is matched on the number rather than on the text, because the text may be in another language.
    /// </summary>
    public static bool IsLogonRefusal(string? engineError)
    {
        if (string.IsNullOrWhiteSpace(engineError))
        {
            return false;
        }

        var match = EngineCode.Match(engineError.Trim());
        if (!match.Success)
        {
            return false;
        }

        var code = Convert.ToUInt32(match.Groups[1].Value, 16);
        // Only these codes count as sign-in refusals: 0x20009, 0x2000E to 0x20010, and 0x20012 to
        // 0x2001B. 0x20011 is outside the set.
        return code is 0x20009 or >= 0x2000E and <= 0x20010 or >= 0x20012 and <= 0x2001B;
    }

    /// <summary>The failure text for an engine error, with the logon case told apart from the rest.</summary>
    public static string FailureText(string? engineError) => IsLogonRefusal(engineError)
        ? LogonRefusalSentence()
        : LocalizationService.T("RDP connection failed:\n{0}", engineError ?? "");
}
