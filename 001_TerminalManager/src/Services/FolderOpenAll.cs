using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>
/// The rules of "open all connections in this folder": which connections are left out and why,
/// when to ask first, and the one summary of what was left out.
/// </summary>
public static class FolderOpenAll
{
    /// <summary>Opening more connections than this at once is confirmed first.</summary>
    public const int ConfirmAbove = 5;

    /// <summary>The first reason that keeps a connection from opening unattended, or None.</summary>
    public static OpenAllRefusal Classify(bool accessBlocked, bool passwordUnavailable, bool noPassword) =>
        accessBlocked ? OpenAllRefusal.NoAccess
        : passwordUnavailable ? OpenAllRefusal.PasswordUnavailable
        : noPassword ? OpenAllRefusal.NoPassword
        : OpenAllRefusal.None;

    /// <summary>Whether opening <paramref name="count"/> connections asks first.</summary>
    public static bool NeedsConfirm(int count) => count > ConfirmAbove;

    /// <summary>One message naming the connections left out, grouped by reason.</summary>
    public static string SummaryText(IReadOnlyList<(string Name, OpenAllRefusal What)> refused)
    {
        var lines = new List<string>
        {
            LocalizationService.N("{0} connection was not opened:|{0} connections were not opened:", refused.Count),
        };
        foreach (var group in refused.Where(r => r.What != OpenAllRefusal.None).GroupBy(r => r.What))
        {
            var reason = group.Key switch
            {
                OpenAllRefusal.NoAccess => LocalizationService.T("No access to its credential"),
                OpenAllRefusal.PasswordUnavailable => LocalizationService.T("Its password cannot be read here"),
                _ => LocalizationService.T("It has no password; open it on its own to type one"),
            };
            lines.Add("");
            lines.Add(reason + ":");
            lines.AddRange(group.Select(r => "  • " + r.Name));
        }
        return string.Join(Environment.NewLine, lines);
    }
}
