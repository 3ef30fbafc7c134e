namespace TerminalManager.Services;

/// <summary>Keeps a selection pointing at the right item when a reconnect swaps a dead
/// session object for a fresh one.</summary>
internal static class ReconnectSelection
{
    /// <summary>When the selected item is one of the replaced items, returns its replacement;
    /// otherwise the selection stays as it is.</summary>
    public static object? AtAdopt(object? selected, IEnumerable<(object? Dead, object? Fresh)> others)
    {
        foreach (var (dead, fresh) in others)
        {
            // Reference equality on object. A null dead entry never matches, so a null selection
            // is kept as null.
            if (dead != null && dead == selected)
                return fresh;
        }
        return selected;
    }

    /// <summary>The item to restore after a swap: the fresh item if the one to restore was the
    /// dead one, otherwise the one to restore.</summary>
    public static object? AfterSwap(object? restore, object? dead, object? fresh)
    {
        // Reference comparison, so when restore and dead are both null the fresh item is returned.
        if (restore != dead)
            return restore;
        return fresh;
    }
}
