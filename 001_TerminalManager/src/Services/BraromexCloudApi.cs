using System.Net.Http;
using System.Text.Json;

namespace TerminalManager.Services;

/// <summary>
/// Portal calls made straight from the saved settings, without a signed-in window.
/// </summary>
public static class BraromexCloudApi
{
    /// <summary>
    /// Checks the saved BURSUcloud session by listing its databases. The list is null when there is
    /// no saved session or the portal could not be asked; the failure says why.
    /// </summary>
    public static async Task<(BraromexCloudDatabaseList? Catalog, Exception? Failure)> TryRestoreSessionAsync(
        AppSettings settings, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var token = settings.GetBraromexCloudApiToken();
        if (string.IsNullOrEmpty(token)) return (null, BraromexCloudApiException.SignInRequired());
        try
        {
            var client = new BraromexCloudAccountClient(settings.BraromexCloudPortalUrl, token);
            var databases = await client.DatabasesAsync().WaitAsync(ct).ConfigureAwait(false);
            return (new BraromexCloudDatabaseList(databases, client.AccountTwoFactor), null);
        }
        catch (Exception e) when (e is HttpRequestException or BraromexCloudApiException or JsonException
                                      or OperationCanceledException or ArgumentException)
        {
            return (null, e);
        }
    }
}
