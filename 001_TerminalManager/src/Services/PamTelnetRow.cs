using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// A telnet tree row's reply to what it carries: the Files button's state
/// and the sentence its tooltip says. "Does a telnet row take a terminal,
/// and what does its file policy say" lives in PamFilePolicy.
/// </summary>
internal static class PamTelnetRow
{
    /// <summary>
    /// One catalogue account's file policy on a telnet tree row.
    /// </summary>
    public static PamFilePolicy Policy(PamTreeRow row, PamCatalogAccount account) =>
        PamFilePolicy.From(account.Files, account.Terminal, row.Protocol);

    /// <summary>
    /// The Files button on one account's telnet tree row: open plus its
    /// tooltip sentence, or the reason it stays closed. A closed channel
    /// comes before the file policy.
    /// </summary>
    public static (bool Included, string Reason) FilesButton(PamTreeRow row, PamCatalogAccount account)
    {
        // A closed channel is reported first, so its sentence shows even when the policy would
        // also refuse.
        if (PamCatalogMapper.ChannelClosed(account))
        {
            return (false, PamErrorText.ChannelOffSentence());
        }
        var policy = Policy(row, account);
        // A terminal-only policy gives its own refusal for listing; any other refusal falls back
        // to the general sentence.
        return policy.FilesAvailable
            ? (true, LocalizationService.T("Open the files of this server through the gateway"))
            : (false, LocalizationService.T(policy.TerminalOnly ? policy.RefusalNote(PamFileAction.List) : "The gateway's rules do not allow file transfer to this server."));
    }
}
