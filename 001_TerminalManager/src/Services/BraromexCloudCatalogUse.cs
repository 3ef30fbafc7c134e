namespace TerminalManager.Services;

/// <summary>Lays a recorded connection use over a cached catalog.</summary>
internal static class BraromexCloudCatalogUse
{
    /// <summary>
    /// The catalog with the connection's last use set to <paramref name="atUtc"/> by the account
    /// the portal named. <paramref name="held"/> hears whether the catalog holds that connection;
    /// without it the same catalog comes back, so nothing is written.
    /// </summary>
    public static BraromexCloudCatalog UpsertConn(this BraromexCloudCatalog catalog, BraromexCloudConnectionMark mark,
        DateTime atUtc, Action<bool> held)
    {
        var rows = catalog.Connections ?? [];
        var index = rows.FindIndex(d => d.Id == mark.Id);
        held(index >= 0);
        if (index < 0) return catalog;
        var updated = new List<BraromexCloudConnectionDto>(rows);
        updated[index] = rows[index] with
        {
            LastConnectedAt = atUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
            LastConnectedBy = mark.LastConnectedBy,
        };
        return catalog with { Connections = updated };
    }
}
