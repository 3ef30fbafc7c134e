namespace TerminalManager.Services.PamGateway;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TerminalManager.Localization;

/// <summary>
/// The console's words for PAM gateway failures, and only for them.
///
/// This is where every answer the gateway means becomes the sentence the administrator can act on.
///
/// What this is not
///   Only a string mapping: no state, no wire code.
///
/// What a translator must not change
///   The code is what the program branches on and the {0} inside the fallback is replaced at
///   run time.
/// </summary>
public static class PamErrorText
{
    /// The sentence shown when the password must be changed in the web console.
    private const string ConsolePasswordChangeInEnglish =
        "Your password must be changed in the web console first.";

    /// <summary>
    /// Overload with no fix. See the comment on the call below for what that means for
    /// auth.password_change.
    /// </summary>
    public static string For(string code) => For(code, "", null);

    public static string For(string code, string serverMessage)
    {
        // Without a fix, auth.password_change shows the directory's own words when it wrote any,
        // and the console sentence otherwise.
        return For(code, serverMessage, null);
    }

    /// <param name="fix">The documented action of that code, when the answer carries one. It decides
    /// which door `auth.password_change` points at; unknown or absent falls back to the words the
    /// gateway sent.</param>
    public static string For(string code, string serverMessage, string? fix)
    {
        // For many codes the gateway's own cleaned-up words win when it sent some; otherwise the
        // code's own sentence is shown.
        string sentence = code switch
        {
            "request.invalid" => LocalizationService.T(
                "The request is not valid."),
            "auth.invalid" => LocalizationService.T("Incorrect login or password."),
            "auth.locked" => Clean(serverMessage) is { Length: > 0 } locked
                ? locked
                : LocalizationService.T(
                    "The account is temporarily locked. Try again later."),
            "auth.password_change" => KnownFix(fix) switch
            {
                "console" => ConsolePasswordChange(),
                "directory" => Clean(serverMessage) is { Length: > 0 } directory
                    ? directory
                    : LocalizationService.T("The gateway refused the request ({0}).", code),
                // No fix: the code alone cannot tell which door, so the sentence is the directory's
                // own words when they were written and the console's sentence when they were not.
                _ => DirectoryPasswordSentence(serverMessage) ?? ConsolePasswordChange(),
            },
            "directory.unavailable" => LocalizationService.T(
                "The directory is not available. Try again later or contact the administrator."),
            "auth.mfa_enrol" => LocalizationService.T(
                "Two-factor sign-in is not set up for your account. Set it up in the web console first."),
            "auth.consent_required" => LocalizationService.T(
                "You must accept the gateway's access policy in the web console first."),
            "auth.not_allowed" => LocalizationService.T(
                "Your account is not yet allowed on this gateway. Ask the administrator."),
            "auth.challenge" => LocalizationService.T(
                "The sign-in step has expired. Sign in again."),
            "auth.code" => LocalizationService.T("The code did not match."),
            "token.invalid" or "token.expired" => LocalizationService.T(
                "Your sign-in has ended. Sign in again."),
            "ticket.denied" => LocalizationService.T(
                "You do not have access to this server account."),
            "ticket.channel_off" => Clean(serverMessage) is { Length: > 0 } channelOff
                ? channelOff
                : ChannelOffSentence(),
            "ticket.hostkey" => LocalizationService.T(
                "The server's host key has not been confirmed or has changed. Contact the administrator."),
            "db.client_outdated" => Clean(serverMessage) is { Length: > 0 } dbClient
                ? dbClient
                : LocalizationService.T(
                    "Update FenneNex to connect to databases through this gateway."),
            "db.cert_unconfirmed" => Clean(serverMessage) is { Length: > 0 } dbCert
                ? dbCert
                : LocalizationService.T(
                    "The server's certificate is not confirmed yet. Ask the administrator to confirm the server."),
            "db.unavailable" => Clean(serverMessage) is { Length: > 0 } dbUnavailable
                ? dbUnavailable
                : LocalizationService.T(
                    "Database connections are not enabled on this gateway."),
            "db.user_too_long" => Clean(serverMessage) is { Length: > 0 } dbUserLong
                ? dbUserLong
                : LocalizationService.T(
                    "Your login, the server and the account together are too long for this database client. Ask the administrator for a shorter server name."),
            "licence.inactive" => Clean(serverMessage) is { Length: > 0 } licenceOff
                ? licenceOff
                : LocalizationService.T(
                    "The gateway's licence has ended. Contact the administrator."),
            "licence.limit" => Clean(serverMessage) is { Length: > 0 } licenceLimit
                ? licenceLimit
                : LocalizationService.T(
                    "This server is beyond the number of servers the gateway's licence allows. Contact the administrator."),
            "rdp.target_ntlm_refused" => Clean(serverMessage) is { Length: > 0 } rdpNtlm
                ? rdpNtlm
                : LocalizationService.T(
                    "NTLM is not allowed for this RDP server, and in this version an RDP server is reached with NTLM only. Contact the administrator."),
            "rdp.cert_unconfirmed" => Clean(serverMessage) is { Length: > 0 } rdpCert
                ? rdpCert
                : LocalizationService.T(
                    "The RDP server's certificate has not been confirmed. Contact the administrator."),
            "winrm.target_ntlm_refused" => Clean(serverMessage) is { Length: > 0 } winrmNtlm
                ? winrmNtlm
                : LocalizationService.T(
                    "This server's WinRM sign-in is not allowed yet. Ask the administrator."),
            "winrm.cert_unconfirmed" => Clean(serverMessage) is { Length: > 0 } winrmCert
                ? winrmCert
                : LocalizationService.T(
                    "The certificate of this server has not been confirmed yet. Ask the administrator."),
            "app.client_outdated" => Clean(serverMessage) is { Length: > 0 } appClient
                ? appClient
                : LocalizationService.T(
                    "Update FenneNex to open published applications through the gateway."),
            "app.host_busy" => Clean(serverMessage) is { Length: > 0 } appBusy
                ? appBusy
                : LocalizationService.T(
                    "All host accounts of this application's host are in use. Try again in a moment."),
            "app.host_inactive" => Clean(serverMessage) is { Length: > 0 } appHost
                ? appHost
                : LocalizationService.T(
                    "The host of this application is switched off. Contact the administrator."),
            "vnc.client_outdated" => Clean(serverMessage) is { Length: > 0 } vncClient
                ? vncClient
                : LocalizationService.T(
                    "Update FenneNex to open VNC servers through the gateway."),
            "vnc.cert_unconfirmed" => Clean(serverMessage) is { Length: > 0 } vncCert
                ? vncCert
                : LocalizationService.T(
                    "This VNC server's certificate has not been confirmed yet. Contact the administrator."),
            "vnc.unavailable" => Clean(serverMessage) is { Length: > 0 } vncUnavailable
                ? vncUnavailable
                : LocalizationService.T(
                    "The gateway's VNC port is not available. Contact the administrator."),
            "session.limit" => Clean(serverMessage) is { Length: > 0 } sessionLimit
                ? sessionLimit
                : LocalizationService.T(
                    "You have reached the number of sessions the rules allow at one time. Close one and try again."),
            "vnc.bad_answer" =>
                LocalizationService.T(
                    "The gateway's answer for this VNC server is not one this app accepts, so nothing was opened. Contact the administrator."),
            "web.client_outdated" => Clean(serverMessage) is { Length: > 0 } webClient
                ? webClient
                : LocalizationService.T(
                    "Update FenneNex to open web servers through the gateway."),
            "web.publication_inactive" => Clean(serverMessage) is { Length: > 0 } webInactive
                ? webInactive
                : LocalizationService.T(
                    "This web server is not available on the gateway now. Contact the administrator."),
            "web.pin_unconfirmed" => Clean(serverMessage) is { Length: > 0 } webPin
                ? webPin
                : LocalizationService.T(
                    "The certificate of this server has not been confirmed yet. Ask the administrator."),
            "web.per_person_cap" => Clean(serverMessage) is { Length: > 0 } webCap
                ? webCap
                : LocalizationService.T(
                    "You already have as many web sessions open as the gateway allows. Close one first."),
            "ticket_invalid" => Clean(serverMessage) is { Length: > 0 } ticketInvalid
                ? ticketInvalid
                : LocalizationService.T(
                    "This session link is no longer valid. Open the server again."),
            "attach_refused" => Clean(serverMessage) is { Length: > 0 } attachRefused
                ? attachRefused
                : LocalizationService.T(
                    "The gateway refused a connection of this web session."),
            "access_revoked" => Clean(serverMessage) is { Length: > 0 } accessRevoked
                ? accessRevoked
                : LocalizationService.T(
                    "Your access to this web server has ended."),
            "busy" => Clean(serverMessage) is { Length: > 0 } busy
                ? busy
                : LocalizationService.T(
                    "The gateway is busy and cannot open another web session now. Try again in a minute."),
            "unavailable" => Clean(serverMessage) is { Length: > 0 } webUnavailable
                ? webUnavailable
                : LocalizationService.T(
                    "The web session could not be opened. Try again later."),
            "web.bad_answer" =>
                LocalizationService.T(
                    "The gateway's answer for this web server is not one this app accepts, so nothing was opened. Contact the administrator."),
            "request.not_offered" => Clean(serverMessage) is { Length: > 0 } notOffered
                ? notOffered
                : LocalizationService.T(
                    "No rule offers you access to this server account by request."),
            "request.duplicate" => Clean(serverMessage) is { Length: > 0 } duplicateRequest
                ? duplicateRequest
                : LocalizationService.T(
                    "You already have a request waiting for this server account."),
            "request.already_allowed" => Clean(serverMessage) is { Length: > 0 } alreadyAllowed
                ? alreadyAllowed
                : LocalizationService.T(
                    "You already have access to this server account for that whole period."),
            "request.no_approver" => Clean(serverMessage) is { Length: > 0 } noApprover
                ? noApprover
                : LocalizationService.T(
                    "Nobody can approve this request now. Contact the administrator."),
            "request.limit" => Clean(serverMessage) is { Length: > 0 } requestLimit
                ? requestLimit
                : LocalizationService.T(
                    "You have too many requests waiting. Wait for a decision or cancel one."),
            "request.reason_required" => Clean(serverMessage) is { Length: > 0 } reason
                ? reason
                : LocalizationService.T("A reason is required."),
            "request.too_long" => Clean(serverMessage) is { Length: > 0 } tooLong
                ? tooLong
                : LocalizationService.T("The reason or the ticket is too long."),
            "request.ticket_invalid" => Clean(serverMessage) is { Length: > 0 } ticket
                ? ticket
                : LocalizationService.T(
                    "The ticket number is missing or does not match the required format."),
            "request.not_pending" => Clean(serverMessage) is { Length: > 0 } notPending
                ? notPending
                : LocalizationService.T("This request is no longer waiting."),
            "breakglass.not_allowed" => Clean(serverMessage) is { Length: > 0 } bgOff
                ? bgOff
                : LocalizationService.T(
                    "Emergency access is not available to you for this server account."),
            "breakglass.limit" => Clean(serverMessage) is { Length: > 0 } bgLimit
                ? bgLimit
                : LocalizationService.T(
                    "The limit of emergency accesses is reached. Contact the administrator."),
            "gateway.locked" => LocalizationService.T(
                "The gateway is locked — contact the administrator."),
            "rate.limited" => LocalizationService.T(
                "Too many attempts. Wait a minute and try again."),
            "server.error" => LocalizationService.T(
                "Something went wrong. Please try again."),
            "network" => LocalizationService.T(
                "The gateway cannot be reached. Check the address and the network."),
            "protocol" => LocalizationService.T(
                "The gateway gave an answer this app does not understand. Check that the address is a BRAROMEX PAM gateway."),
            "tls.changed" => LocalizationService.T(
                "The gateway presented a different certificate than the one trusted before, so the connection was refused. Compare the fingerprint with the gateway's console and ask the administrator."),
            "tls.pins" => LocalizationService.T(
                "The gateway certificates trusted on this computer cannot be read, so the connection was refused. Forget the gateway's certificate, then compare the fingerprint with the gateway's console before you trust it."),
            "ssh.hostkey" => LocalizationService.T(
                "The gateway's SSH key does not match the one it announced, so the connection was refused. Tell the administrator."),
            "auth.kerberos" => ForKerberos("token"),
            "auth.negotiate" => ForKerberos("no_ticket"),
            _ => LocalizationService.T("The gateway refused the request ({0}).", code),
        };

        // Every code gets a sentence. An unknown code gets the generic refusal with the code
        // inserted, so the user can still quote it.
        return sentence;
    }

    /// The sentence for a server kind the administrator has switched off.
    public static string ChannelOffSentence()
    {
        // This sentence is also the fallback for ticket.channel_off when the gateway sent no
        // words.
        return LocalizationService.T(
            "Your administrator has switched off FenneNex for this kind of server.");
    }

    /// The sentence for the reason an application session was ended; null for a reason this
    /// table does not know.
    public static string? ForAppEndReason(string reason)
    {
        // Null lets the caller choose its own text for a reason not listed here. The list of names
        // must match AppEndReasons.
        return reason switch
        {
            "app_launch_timeout" => LocalizationService.T(
                "The application did not start in time; the session was closed. Try again."),
            "app_launch_failed" => LocalizationService.T(
                "The host could not start the application; the session was closed. Contact the administrator."),
            "app_launch_repeat" => LocalizationService.T(
                "The host tried to start the application a second time; the session was closed for safety. Contact the administrator."),
            "app_login_failed" => LocalizationService.T(
                "Signing in to the application failed; the session was closed."),
            "app_launcher_mismatch" => LocalizationService.T(
                "The launcher on the application host is too old for this gateway; the session was closed. Contact the administrator."),
            "app_protocol_error" => LocalizationService.T(
                "The application host sent data the gateway does not accept; the session was closed. Contact the administrator."),
            "app_session_reused" => LocalizationService.T(
                "The host offered a session left open from earlier; it was closed for safety. Try again."),
            "app_host_unhardened" => LocalizationService.T(
                "The application host fails the hardening checks; the session was closed. Contact the administrator."),
            _ => null,
        };
    }

    /// The closed vocabulary of web session notices. A fixed literal per key; an unknown key
    /// answers null.
    public static string? ForWebNotice(string key, IReadOnlyList<string>? args = null)
    {
        // Each key has a fixed literal. Arguments only ever fill in a checked number and never
        // text.
        return key switch
        {
            // The gateway refused to hand out the password for the web session.
            "web.credential_refused" => LocalizationService.T(
                "The gateway did not give the password: your access has changed, or you asked too often. Try again in a minute."),
            "web.notice.idle" => LimitNumber(args) is { } idleMinutes
                ? LocalizationService.T(
                    "Because of inactivity, the web session closes in {0} s.", idleMinutes)
                : LocalizationService.T(
                    "Because of inactivity, the web session closes soon."),
            "web.notice.max_length" => LimitNumber(args) is { } maxMinutes
                ? LocalizationService.T(
                    "The web session reaches its maximum length in {0} min and then ends.", maxMinutes)
                : LocalizationService.T(
                    "The web session soon reaches its maximum length and then ends."),
            _ => null,
        };
    }

    /// The first arg as a number between 1 and 9999 (four decimal digits at most), or null,
    /// so a typo on the wire does not reach the sentence.
    private static string? LimitNumber(IReadOnlyList<string>? args)
    {
        // A missing or empty argument list selects the wording without a number.
        if (args is null || args.Count == 0) return null;
        string raw = args[0];
        // One to four characters keeps n at 9999 or below, so the arithmetic below can never
        // overflow. Null and empty entries are refused here.
        if (raw is null || raw.Length is < 1 or > 4) return null;
        int n = 0;
        foreach (char c in raw)
        {
            // Only ASCII digits are accepted. Signs, spaces and other scripts' digits return null
            // instead of reaching the sentence.
            if (c is < '0' or > '9') return null;
            n = n * 10 + (c - '0');
        }
        // Leading zeros are dropped ("0042" gives "42"), and a value of zero gives null, so the
        // caller uses the sentence without a number. The invariant culture keeps the digits plain.
        return n >= 1 ? n.ToString(CultureInfo.InvariantCulture) : null;
    }

    /// The connection to the gateway is gone and the web session with it.
    public static string WebSessionLost()
    {
        // Both of these sentences report that the web session has ended.
        return LocalizationService.T(
            "The connection to the gateway was lost. The web session has ended.");
    }

    public static string WebSessionProtocol()
    {
        // This wording is for a session that is already open. Failures before the session opened
        // go through For.
        return LocalizationService.T(
            "The gateway sent something this app does not accept. The web session has ended.");
    }

    /// The shared sanitation for a sentence a gateway attached to a failure: dropped characters
    /// out, blank text means no sentence.
    public static string CleanSentence(string? text) => Clean(text);

    /// The host's name in the heading of an application session, translated around the name (which
    /// is not translated). A host without a name shows the bare "Application".
    public static string ApplicationOn(string? host)
    {
        // An empty display name selects the bare heading instead of "Application on " with nothing
        // after it.
        string named = PamCatalogMapper.DisplayOrEmpty(host);
        return named.Length == 0
            ? LocalizationService.T("Application")
            : LocalizationService.T("Application on {0}", named);
    }

    /// The reasons the Kerberos negotiation hands back. An unknown reason still gets a
    /// visible sentence.
    public static string ForKerberos(string reason)
    {
        // Reasons that are not listed still get the sentence that points to signing in with a
        // login and password.
        return reason switch
        {
            "no_ticket" => OperatingSystem.IsLinux()
                ? LocalizationService.T(
                    "No Kerberos ticket on this computer — sign in to the domain or run kinit.")
                : LocalizationService.T(
                    "No Kerberos ticket for the gateway on this computer."),
            "ntlm" => LocalizationService.T(
                "Windows offered NTLM, which the gateway does not accept. Ask the administrator to check the gateway's service name (SPN)."),
            "clock_skew" => LocalizationService.T(
                "The clocks of this computer, the gateway and the domain differ too much."),
            "service_key" => LocalizationService.T(
                "The gateway's Kerberos key does not match the domain. Tell the administrator."),
            "binding" => LocalizationService.T(
                "The secure connection to the gateway could not be confirmed for password-less sign-in."),
            "realm" => LocalizationService.T(
                "Your domain is not connected to this gateway."),
            "off" => LocalizationService.T(
                "Password-less sign-in is not set up on this gateway."),
            "unavailable" => LocalizationService.T(
                "Kerberos is not available on this computer."),
            _ => LocalizationService.T(
                "Password-less sign-in was not accepted. Sign in with your login and password."),
        };
    }

    /// Whether the gateway's authentication failure has a fix in the web console this app can send
    /// the user to: "auth.mfa_enrol", "auth.consent_required", and "auth.password_change" when the
    /// answer points at the console (or, without a fix, when the directory wrote no words of its own).
    public static bool OffersConsole(string code, string serverMessage)
    {
        // The missing fix leads to the same choice For makes, so the button matches the sentence
        // shown.
        return OffersConsole(code, serverMessage, null);
    }

    /// <inheritdoc cref="For(string,string,string)"/> The answer that pointed at the console
    /// offers it, and one that pointed at the directory does not.
    public static bool OffersConsole(string code, string serverMessage, string? fix)
    {
        // The auth.password_change branch here must stay in step with the one in For. Otherwise
        // the console button and the sentence would disagree.
        return code switch
        {
            "auth.mfa_enrol" => true,
            "auth.consent_required" => true,
            "auth.password_change" => KnownFix(fix) switch
            {
                "console" => true,
                "directory" => false,
                // No fix: the console's button follows the sentence For would produce.
                _ => DirectoryPasswordSentence(serverMessage) is null,
            },
            _ => false,
        };
    }

    /// Whitelist across the client<->console boundary: what is trusted is a closed vocabulary and
    /// not free characters.
    public static string? KnownFix(string? fix)
        => fix is "console" or "directory" ? fix : null;

    /// The console's own door, in the installation language.
    private static string ConsolePasswordChange()
        => LocalizationService.T(ConsolePasswordChangeInEnglish);

    /// The sentence the directory gave when its words were not the console's own ones; null when
    /// there were none or they were the console's.
    private static string? DirectoryPasswordSentence(string? serverMessage)
    {
        // Blank or fully dropped text counts as no sentence.
        string? text = Clean(serverMessage);
        // Comparing with both the translated and the English console sentence means a gateway that
        // echoes the console's sentence in either language counts as having written nothing of its
        // own. Then For shows the console sentence and OffersConsole returns true. Both methods go
        // through this helper, so the sentence and the console button always agree.
        return text is { Length: > 0 } c && c != ConsolePasswordChange() && c != ConsolePasswordChangeInEnglish
            ? c
            : null;
    }

    // —— SFTP failures: the gateway puts a stable code in brackets at the end of its status
    // sentence; ForSftp shows the installation language's sentence for that code.

    /// The stable code at the end of a status sentence, in square brackets.
    private static readonly Regex SftpKey = new(
        @"\[(sftp\.[a-z_]+\.[a-z_]+)\]\s*\z", RegexOptions.CultureInvariant);

    /// "sftp.denied.none" out of the status sentence; null for statuses that carry no code.
    public static string? SftpCode(string? statusText)
    {
        Match match;
        // The pattern is anchored at the end of the text, allowing only trailing blanks. A
        // bracketed code anywhere else does not count. The match is read only after it succeeded.
        return statusText is not null && (match = SftpKey.Match(statusText)).Success
            ? match.Groups[1].Value
            : null;
    }

    /// The installation language's sentence for an SFTP status; a status with an unknown code or
    /// none keeps its own cleaned text.
    public static string ForSftp(string statusText)
    {
        // A null code means the whole status text is cleaned and shown as it is.
        string? code = SftpCode(statusText);
        // The bracketed code is cut off before cleaning, so a code this table does not know still
        // shows the gateway's sentence without the tag. TrimEnd removes the blank that stood
        // before the bracket.
        string cleaned = Clean(code is null ? statusText : SftpKey.Replace(statusText, "").TrimEnd());
        // Known codes always get the local sentence, whatever the gateway wrote around the code.
        return code switch
        {
            "sftp.denied.none" => LocalizationService.T(
                "File transfer to this server is not allowed by your access rule."),
            "sftp.denied.up" => LocalizationService.T(
                "Uploading files to this server is not allowed by your access rule."),
            "sftp.denied.down" => LocalizationService.T(
                "Downloading files from this server is not allowed by your access rule."),
            "sftp.denied.modify" => LocalizationService.T(
                "Changing files on this server is not allowed by your access rule."),
            "sftp.denied.input" => LocalizationService.T(
                "The gateway refused a malformed or unsupported request."),
            "sftp.denied.copy_data" => LocalizationService.T(
                "Copying on the server is not available through the gateway. Download the file and upload it instead."),
            "sftp.denied.extension" => LocalizationService.T(
                "This operation is not supported through the gateway."),
            "sftp.denied.revoked" => LocalizationService.T(
                "The gateway stopped this transfer: your access changed."),
            "sftp.limit.handles" => LocalizationService.T(
                "Too many files are open in this session. Close some and try again."),
            "sftp.notice.protocol" => LocalizationService.T(
                "The gateway ended the file session: the client or the server broke the SFTP protocol."),
            "sftp.notice.access_ended" => LocalizationService.T(
                "Your access to this server has ended. The file session is closed."),
            "sftp.notice.recording_failed" => LocalizationService.T(
                "The file session cannot be logged and is closed. Contact the administrator."),
            "sftp.notice.target_not_sftp" => LocalizationService.T(
                "The server printed text before the file transfer started (a login script?), so the gateway cannot start SFTP. Contact the administrator."),
            "sftp.notice.target_version" => LocalizationService.T(
                "The server speaks an SFTP version the gateway does not support. Contact the administrator."),
            _ => cleaned,
        };
    }

    /// The SFTP sentence found in an exception or one of its inner exceptions; null when none of
    /// them carries an SFTP code.
    public static string? ForSftpException(Exception e)
    {
        // A null exception throws instead of returning "no SFTP sentence".
        ArgumentNullException.ThrowIfNull(e);
        Stack<Exception> pending = new();
        // A stack gives a depth-first walk. The outer exception is looked at before anything it
        // wraps.
        pending.Push(e);
        // walk at most 64 exceptions
        for (int guard = 0; pending.Count > 0 && guard < 64; guard++)
        {
            // At most 64 exceptions are examined. Whatever is still on the stack after that is
            // ignored and the result is null.
            Exception current = pending.Pop();
            // The first message with an SFTP code wins. An outer exception's code therefore hides
            // any code in its inner exceptions.
            if (SftpCode(current.Message) is not null) return ForSftp(current.Message);
            // Inner exceptions are pushed in reverse so the first one is popped, and searched,
            // first.
            if (current is AggregateException aggregate)
                for (int i = aggregate.InnerExceptions.Count - 1; i >= 0; i--)
                    pending.Push(aggregate.InnerExceptions[i]);
            else if (current.InnerException is { } inner)
                pending.Push(inner);
        }
        // Null lets the caller fall back to the exception's own message.
        return null;
    }

    /// A failure of an open file session: for a gateway session the SFTP sentence when there is
    /// one; otherwise the exception's own text.
    public static string ForFileSession(Exception e, bool gatewaySession)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Sessions that do not go through the gateway never get SFTP mapping. Their exception text
        // is shown unchanged.
        if (!gatewaySession) return e.Message;
        // Within a gateway session, a failure without an SFTP code still shows its own message.
        return ForSftpException(e) ?? e.Message;
    }

    /// A gateway's notice text, cleaned like a failure sentence but keeping line breaks and
    /// allowing up to 2000 characters.
    public static string CleanNotice(string? text) => Clean(text, keepLineBreaks: true, maxLength: 2000);

    /// A failure sentence: one line, at most 300 characters.
    private static string Clean(string? text) => Clean(text, keepLineBreaks: false, maxLength: 300);

    /// <summary>
    /// Line feeds are kept only for notices. A carriage return still goes through IsDropped like
    /// any other character.
    /// </summary>
    private static string Clean(string? text, bool keepLineBreaks, int maxLength)
    {
        // Null, empty and all-blank text all become "". Every caller reads a zero length as "the
        // gateway sent no words" and then uses its own sentence.
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Cleaning never adds characters, so the input length is enough capacity.
        var builder = new StringBuilder(text.Length);
        // Runes give whole code points, so IsDropped judges a surrogate pair as one character. A
        // lone surrogate arrives as the replacement rune rather than as half a pair.
        foreach (Rune rune in text.EnumerateRunes())
            if (keepLineBreaks && rune.Value == '\n') builder.Append('\n');
            else if (!PamPlainText.IsDropped(rune)) builder.Append(rune);
        // Trim runs before the length check, so surrounding blanks never use up the limit. When
        // the cut would split a surrogate pair, it stops one char earlier. For example, with a
        // limit of 300 and a pair at indexes 299 and 300, the result is 299 chars long.
        string cleaned = builder.ToString().Trim();
        return cleaned.Length <= maxLength
            ? cleaned
            : cleaned[..(char.IsHighSurrogate(cleaned[maxLength - 1]) ? maxLength - 1 : maxLength)];
    }

    /// The reasons an application session can end with, the same ones ForAppEndReason translates.
    public static IReadOnlyList<string> AppEndReasons { get; } =
    [
        "app_launch_timeout", "app_launch_failed", "app_launch_repeat",
        "app_login_failed", "app_launcher_mismatch", "app_protocol_error",
        "app_session_reused", "app_host_unhardened",
    ];
}
