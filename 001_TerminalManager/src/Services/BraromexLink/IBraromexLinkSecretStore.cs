namespace TerminalManager.Services.BraromexLink;

/// <summary>
/// Where this machine's link node secret (64 hex characters) is kept.
/// </summary>
public interface IBraromexLinkSecretStore
{
    /// <summary>The saved secret, or null before the first one.</summary>
    string? Load();

    void Save(string secretHex);
}
