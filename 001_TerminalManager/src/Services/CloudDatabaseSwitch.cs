using System;

namespace TerminalManager.Services;

/// <summary>Returns to the login screen while keeping the cloud session of the current profile.</summary>
public static class CloudDatabaseSwitch
{
    /// <summary>Detaches the live session so the login screen shows, WITHOUT destroying the cloud session:
    /// the in-memory identity is cleared, while the saved token, email, provider and database selection are
    /// written back to the profile. Returns false when there is no cloud session to keep.</summary>
    public static bool SignOutKeepingSession()
    {
        var before = SettingsService.Load();
        // The in-memory session is ended before the checks, so a false return still leaves the
        // user signed out.
        AuthService.SignOut(false, true);
        var token = before.GetBraromexCloudApiToken();
        var email = before.BraromexCloudAccountEmail?.Trim();
        if (!before.IsBraromexCloudMode || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(email)
            || before.BraromexCloudDatabaseId <= 0)
            return false;
        // The token is blanked before switching profile so it is not written under the old
        // profile.
        SettingsService.Update(s => s.BraromexCloudApiToken = "");
        try
        {
            ProfileFiles.SwitchTo(before, email);
            SettingsService.Update(s =>
            {
                s.DatabaseMode = "BURSUcloud";
                s.BraromexCloudAccountEmail = email;
                // An empty saved provider keeps whatever the new profile already has.
                if (!string.IsNullOrEmpty(before.BraromexCloudAuthProvider)) s.BraromexCloudAuthProvider = before.BraromexCloudAuthProvider;
                s.BraromexCloudDatabaseId = before.BraromexCloudDatabaseId;
                s.BraromexCloudDatabaseLabel = before.BraromexCloudDatabaseLabel;
                s.BraromexCloudDatabaseHandle = before.BraromexCloudDatabaseHandle;
                s.SetBraromexCloudApiToken(token);
                // Saved login and vault key are cleared so the login screen cannot bypass sign-in
                // with stored credentials.
                s.SavedUsername = null;
                s.SavedPassword = null;
                s.RememberedVaultKey = null;
                s.RememberedVaultKeyDb = null;
            });
        }
        catch
        {
            // A token that reached neither this database nor its profile is abandoned, so revoke it.
            BraromexCloudAccountClient.TryRevokeTokenAsync(before.BraromexCloudPortalUrl, token);
            // The revoke call is not awaited; the original failure is rethrown as it was.
            throw;
        }
        return true;
    }
}
