namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// Keeps the BURSUlink node secret in the app settings.
/// </summary>
public sealed class SettingsSecretStore : IBraromexLinkSecretStore
{
    /// <summary>
    /// Returns null when no secret is saved yet.
    /// </summary>
    public string? Load() => SettingsService.Load().GetBraromexLinkNodeSecret();
    /// <summary>
    /// Saving goes through a settings update so other settings are left unchanged.
    /// </summary>
    public void Save(string secretHex) => SettingsService.Update(s => s.SetBraromexLinkNodeSecret(secretHex));
}
