/*
 * Merges a membership edit. Stored items the editor was not offered are kept untouched, offered
 * ones are replaced by the chosen list, and chosen items are added once each, in order.
 */
namespace TerminalManager.Models;

public static class GroupMembership
{
    public static List<T> Merge<T>(
        IEnumerable<T> stored,
        IEnumerable<T> offered,
        IEnumerable<T> chosen,
        IEqualityComparer<T> comparer = null)
    {
        comparer ??= EqualityComparer<T>.Default;
        var canSpeakFor = new HashSet<T>(offered, comparer);
        // Example: stored {a,b}, offered {b,c} and chosen {c,c,a} give [a,c].
        var merged = stored.Where(s => !canSpeakFor.Contains(s)).ToList();
        var seen = new HashSet<T>(merged, comparer);
        foreach (T item in chosen)
        {
            if (seen.Add(item))
            {
                merged.Add(item);
            }
        }
        return merged;
    }
}
