using System.Text.Json.Nodes;

namespace TerminalManager.Services.PamGateway;

/// <summary>
/// Which folders of the Connections tree are collapsed, kept in the entry's ConnTreeState blob under the
/// "ConnCollapsed" key. The blob holds other keys too, so a write merges instead of assigning: the key is rewritten
/// and everything else passes through as parsed. Folders are compared as sets of paths and ids, never as text.
/// </summary>
public static class PamTreeState
{
    /// <summary>The blob key the native client keeps the collapsed folders under.</summary>
    public const string CollapsedKey = "ConnCollapsed";

    /// <summary>
    /// The stored blob with its collapsed folders rewritten from <paramref name="closed"/>: collapsed paths that are
    /// not folders of this tree are kept as they were, each folder of the tree that is in the closed set is added in
    /// path order, duplicates are dropped ignoring case, other keys pass through, and the result is written as compact
    /// JSON. A blob that does not parse as an object is replaced by a new one. When the tree has no folder ids or no
    /// closed set is given, the blob is returned unchanged.
    /// </summary>
    public static string Read(string kept, PamTree tree, IReadOnlySet<Guid> closed)
    {
        // An empty closed set still rewrites the key, dropping this tree's folders from it; only
        // null leaves the blob untouched.
        if (closed is null || tree.FolderIds is not { } ids) return kept;
        var blob = Parse(kept) ?? new JsonObject();
        // Entries that are not this tree's folders, possibly written by another tree, are kept
        // ahead of this tree's own ones.
        var paths = new List<string>((Collapsed(blob) ?? []).Where(p => !ids.ContainsKey(p)));
        // Sorting by path makes the output stable, so an unchanged closed set produces identical
        // text.
        foreach (var (path, id) in ids.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (closed.Contains(id)) paths.Add(path);
        }
        blob[CollapsedKey] = new JsonArray(
            paths.Distinct(StringComparer.OrdinalIgnoreCase).Select(p => (JsonNode?)JsonValue.Create(p)).ToArray());
        return blob.ToJsonString();
    }

    /// <summary>
    /// The collapsed folders recorded in <paramref name="written"/>, diffed against the set the tree page was drawn
    /// with: first the folders the blob records collapsed that were not closed before, then the folders that were
    /// closed before and are no longer recorded. Both are empty when the tree has no folder ids or the blob holds no
    /// readable list.
    /// </summary>
    public static (IReadOnlyList<Guid> Expanded, IReadOnlyList<Guid> Collapsed) Changes(
        string? written, PamTree tree, IReadOnlySet<Guid> closedBefore)
    {
        var ids = tree.FolderIds;
        // A missing or non-array key is treated as no information, not as "nothing collapsed", so
        // nothing is reported expanded.
        if (ids is null || Parse(written) is not { } blob || Collapsed(blob) is not { } paths)
            return (Array.Empty<Guid>(), Array.Empty<Guid>());
        var now = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        var expanded = new List<Guid>();
        var collapsed = new List<Guid>();
        foreach (var (path, id) in ids)
        {
            bool collapsedNow = now.Contains(path);
            // Names are swapped relative to meaning: a folder newly recorded collapsed goes into
            // Expanded, and one no longer recorded goes into Collapsed; Apply's callers must pass
            // them accordingly.
            if (collapsedNow && !closedBefore.Contains(id)) expanded.Add(id);
            else if (!collapsedNow && closedBefore.Contains(id)) collapsed.Add(id);
        }
        return (expanded, collapsed);
    }

    /// <summary>
    /// The collapsed set after folding one manager's changes into it: folders in <paramref name="fold"/> are added,
    /// those in <paramref name="unfold"/> removed, and the rest kept.
    /// </summary>
    public static IReadOnlySet<Guid> Apply(IReadOnlySet<Guid> closed, IEnumerable<Guid> fold, IEnumerable<Guid> unfold)
    {
        var next = new HashSet<Guid>(closed);
        next.UnionWith(fold);
        // Unfold runs after fold, so an id in both ends up not collapsed.
        next.ExceptWith(unfold);
        return next;
    }

    private static JsonObject? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Valid JSON that is not an object, such as an array, also yields null, so Read replaces
        // it.
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>The member's string entries, or null when it is absent or not an array.</summary>
    private static List<string>? Collapsed(JsonObject blob)
    {
        if (blob[CollapsedKey] is not JsonArray array) return null;
        return array
            .Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .Where(s => s is not null)
            .Select(s => s!)
            .ToList();
    }
}
