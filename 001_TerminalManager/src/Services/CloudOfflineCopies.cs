namespace TerminalManager.Services;

/// <summary>
/// The copy of a hosted database this profile keeps on the machine (its cached catalog and
/// outbox), used when the portal cannot be reached.
/// </summary>
internal static class CloudOfflineCopies
{
    /// <summary>
    /// The saved database opened on its copy, marked offline so that nothing waits on the portal;
    /// null when this profile holds no copy of it (it was never read here online).
    /// </summary>
    internal static DatabaseService? For(AppSettings settings)
    {
        // The store key the database itself uses, so the copy read is the one it wrote.
        var identity = $"bursucloud:{settings.BraromexCloudDatabaseId}";
        if (OfflineCacheStore.For(identity).GetCatalogJson() == null)
            return null;
        // Marked offline before the database opens, so its setup does not try the portal.
        SyncEngine.For(identity).NoteOffline();
        return new DatabaseService(settings);
    }
}
