using System.Data.Common;
using TerminalManager.Localization;

namespace TerminalManager.Services;

/// <summary>
/// Tells a saved sign-in the server refused (a wrong password or refused session, a disabled or
/// gone account) from one that failed for another reason (a server that could not be reached or
/// answered wrongly). A refusal forgets the saved sign-in; any other failure keeps it.
/// </summary>
public static class SavedSignInRefusal
{
    /// <summary>
    /// True when the portal refused the session or account (401, 403), or the database server
    /// refused the login (SQLSTATE class 28: wrong password, a role that may not log in or
    /// is gone). The whole cause chain is looked at.
    /// </summary>
    public static bool IsRefusal(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is BraromexCloudApiException api)
                return api.StatusCode is 401 or 403;
            if (e is DbException { SqlState: { } state })
                return state.StartsWith("28", StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>What went wrong, in a line for the person: that the server could not be reached,
    /// or else the error's own message.</summary>
    public static string Describe(Exception failure) =>
        SyncEngine.IsNetworkError(failure)
            ? LocalizationService.T("The server could not be reached.")
            : failure.Message;
}
