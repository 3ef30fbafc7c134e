namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The per-client favourites of the server catalogue, kept as server-and-account
/// pairs rather than as tree paths.
/// </summary>
public static class PamFavourites
{
    /// <summary>
    /// Caps on the stored pairs and on the rows listed; the shown methods never enforce them.
    /// </summary>
    public const int MaxPairs = 200;
    public const int MaxListed = 1000;
    /// <summary>
    /// The leading control character sorts the favourites root apart from any real path typed by a
    /// user.
    /// </summary>
    public const string RootPath = "\u0001Favourites";

    /// <summary>
    /// Moves every path under the favourites root out of the order and puts the bare root first;
    /// with none present the order is returned unchanged.
    /// </summary>
    public static List<string> RootFirst(IEnumerable<string> order)
    {
        var list = order.ToList();
        if (list.RemoveAll(p => p.StartsWith(RootPath, StringComparison.Ordinal)) > 0)
            list.Insert(0, RootPath);
        return list;
    }

    /// <summary>
    /// The live pairs of a row -- one for each account listed under the server,
    /// never the server alone.
    /// </summary>
    public static IReadOnlyList<(Guid Server, Guid Account)> PairsOf(PamTreeRow row)
    {
        // A row with no accounts yields no pairs, so it can never be starred or changed.
        var list = new List<(Guid, Guid)>();
        list.AddRange(row.Accounts.Select(a => (row.ServerId, a.Id)));
        return list;
    }

    /// <summary>
    /// Whether the row is one of the caller's own favourites -- at least one of
    /// its accounts.
    /// </summary>
    public static bool IsStarred(PamTreeRow row, IReadOnlySet<(Guid Server, Guid Account)> pairs)
        => pairs.Count > 0
           && row.Accounts.Any(a => pairs.Contains((row.ServerId, a.Id)));

    /// <summary>The favourited rows of a tree.</summary>
    public static IReadOnlyList<PamTreeRow> StarredRows(
        PamTree tree, IReadOnlySet<(Guid Server, Guid Account)> pairs)
    {
        // An empty set skips the scan over every row and returns a shared empty array.
        if (pairs.Count == 0)
            return Array.Empty<PamTreeRow>();
        var list = new List<PamTreeRow>();
        list.AddRange(tree.Rows.Where(r => IsStarred(r, pairs)));
        return list;
    }

    /// <summary>Favourite-on for all of the row's accounts or none -- one star covers the server.</summary>
    public static IReadOnlySet<(Guid Server, Guid Account)> Apply(
        IReadOnlySet<(Guid Server, Guid Account)> pairs, PamTreeRow row, bool on)
    {
        // Copies the input so the caller's set is never modified; adding a present pair or
        // removing an absent one is a no-op.
        var set = new HashSet<(Guid, Guid)>(pairs);
        foreach (var pair in PairsOf(row))
            if (on) set.Add(pair);
            else set.Remove(pair);
        return set;
    }

    /// <summary>The pairs a favourite-on or -off of the row would change -- the ones not yet in that state.</summary>
    public static IReadOnlyList<(Guid Server, Guid Account)> Changes(
        IReadOnlySet<(Guid Server, Guid Account)> pairs, PamTreeRow row, bool on)
    {
        // Keeps only pairs whose current membership differs from the target, so starring a
        // half-starred row lists just the missing accounts.
        var list = new List<(Guid, Guid)>();
        list.AddRange(PairsOf(row).Where(p => pairs.Contains(p) != on));
        return list;
    }

}
