namespace TerminalManager.Services;

/// <summary>
/// A snapshot of the synchronisation state shown in the toolbar.
/// </summary>
public sealed record SyncStatus(
    SyncState State,
    int Pending,
    int Conflicts,
    string Identity,
    bool AuthRequired = false,
    string StorageProblem = null,
    bool SecretsHeldWithoutVault = false,
    bool SecretsDroppedWithoutVault = false,
    bool WaitingForVault = false,
    bool LayoutRefused = false,
    string OfflineReason = null);
