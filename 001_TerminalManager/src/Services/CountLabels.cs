using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>The counts shown in the status bar and on the home page, as text.</summary>
public static class CountLabels
{
    /// <summary>The status bar's count cells: connections, credentials and open sessions.</summary>
    public static IEnumerable<string> StatusCells(int connections, int credentials, int openSessions)
    {
        yield return LocalizationService.N("{0} connection|{0} connections", connections);
        yield return LocalizationService.N("{0} credential|{0} credentials", credentials);
        yield return LocalizationService.N("{0} open|{0} open", openSessions);
    }

    /// <summary>What the storage holds, in one line for the home page.</summary>
    public static string StorageSummary(int connections, int credentials) =>
        LocalizationService.N("{0} connection|{0} connections", connections) + " · "
        + LocalizationService.N("{0} credential|{0} credentials", credentials);
}
