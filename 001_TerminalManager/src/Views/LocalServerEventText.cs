/*
 * Turns one local server event into the text of a log line. Format picks a localized sentence by
 * the event's code, fills it from the event's client, file, size and detail, and puts the server
 * kind in capitals in front. FormatLine adds the local time. For error events ErrorText chooses
 * the sentence from the detail string, and any detail it does not list is shown after "error:".
 */
using System;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.LocalServers;

namespace TerminalManager.Views;

/// <summary>
/// The sentence a local server's event gets in the log. It is built from the event's
/// <b>code</b>; a code without a sentence of its own is shown by its name.
/// </summary>
public static class LocalServerEventText
{
    public static string KindName(LocalServerKind kind)
    {
        // The enum name in capitals serves as the label in every language, e.g. Sftp gives "SFTP".
        return kind.ToString().ToUpperInvariant();
    }

    public static string Format(LocalServerEvent e)
    {
        // A missing or empty client becomes "?" and a missing file "/", so a sentence never has a
        // blank hole.
        string client = string.IsNullOrEmpty(e.Client) ? "?" : e.Client;
        string file = string.IsNullOrEmpty(e.File) ? "/" : e.File;
        // The size is worked out for every event, even when the chosen sentence does not show it.
        string size = WebDownload.FormatBytes(e.Bytes);
        string detail = e.Detail ?? "";

        // Every template gets the same four arguments in the same order, {0} client, {1} file, {2}
        // size, {3} detail, so a translation can move or drop placeholders without the call
        // changing.
        string body = e.Code switch
        {
            LocalServerEventCode.Started => detail.Length > 0
                ? LocalizationService.T("started on {3}", client, file, size, detail)
                : LocalizationService.T("started"),
            LocalServerEventCode.Stopped => detail == "signedOut"
                ? LocalizationService.T("stopped (signed out)")
                : LocalizationService.T("stopped"),
            LocalServerEventCode.Read => LocalizationService.T("{0} read {1} ({2})", client, file, size, detail),
            LocalServerEventCode.Wrote => LocalizationService.T("{0} wrote {1} ({2})", client, file, size, detail),
            LocalServerEventCode.Listed => LocalizationService.T("{0} listed {1}", client, file, size, detail),
            LocalServerEventCode.Denied => LocalizationService.T("{0} was denied {1}", client, file, size, detail),
            LocalServerEventCode.NotFound => LocalizationService.T("{0} asked for {1}, which was not found", client, file, size, detail),
            LocalServerEventCode.LoginOk => detail == "anonymous"
                ? LocalizationService.T("{0} signed in anonymously", client, file, size, detail)
                : LocalizationService.T("{0} signed in", client, file, size, detail),
            LocalServerEventCode.LoginFailed => LocalizationService.T("{0} failed to sign in", client, file, size, detail),
            LocalServerEventCode.LockedOut => LocalizationService.T("{0} is locked out after too many failed sign-ins", client, file, size, detail),
            LocalServerEventCode.TooManyClients => LocalizationService.T("too many clients: {0} was turned away", client, file, size, detail),
            LocalServerEventCode.Error => ErrorText(detail, client, file, size),
            _ => e.Code.ToString(),
        };
        // E.g. a Read by client "pc1" of "/a.txt" on the FTP server reads "FTP pc1 read /a.txt
        // (size)", with the size as FormatBytes writes it.
        return $"{KindName(e.Kind)} {body}";
    }

    /// <summary>The line as the log listbox shows it, "23:59 ..." with the time in local time.</summary>
    public static string FormatLine(LocalServerEvent e)
    {
        // The time is converted to local time before formatting, and seconds are dropped.
        return e.Time.ToLocalTime().ToString("HH:mm") + " " + Format(e);
    }

    private static string ErrorText(string detail, string client, string file, string size)
    {
        // The detail is matched exactly and case-sensitively. The first three values are start
        // failures, and "" gives a bare "error". Any other detail, including a mistyped one, falls
        // to the last case and is shown raw.
        return detail switch
        {
            "PortBusy" => LocalizationService.T("could not start: the port is used by another program"),
            "NeedsPrivilege" => LocalizationService.T("could not start: the port needs a privilege"),
            "Failed" => LocalizationService.T("could not start the server"),
            "" => LocalizationService.T("error"),
            "timeout" => LocalizationService.T("error: {0} stopped answering", client, file, size, detail),
            "connection lost" => LocalizationService.T("error: the connection to {0} was lost", client, file, size, detail),
            "file changed" => LocalizationService.T("error: {1} changed while it was sent", client, file, size, detail),
            "cannot open" => LocalizationService.T("error: {1} could not be opened", client, file, size, detail),
            "cannot list" => LocalizationService.T("error: the folder {1} could not be read", client, file, size, detail),
            "WriteFailed" => LocalizationService.T("error: {1} could not be written", client, file, size, detail),
            "Transfer cancelled" => LocalizationService.T("error: the transfer of {1} was cancelled", client, file, size, detail),
            "Server stopped" => LocalizationService.T("error: the server was stopped during the transfer of {1}", client, file, size, detail),
            _ => LocalizationService.T("error: {3}", client, file, size, detail),
        };
    }
}
