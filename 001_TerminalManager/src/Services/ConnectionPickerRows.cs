using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>Builds the rows (and indent levels) the Connection Manager tree
/// shows. Pure data work — no UI, no theme — so it can be exercised in a
/// unit test with a plain list of <see cref="Client"/>s.
///
/// Ordering is "folders first, then the calls", matching Windows Explorer:
/// every folder row leads its level, then its direct calls. Folders keep the
/// user ordering in <c>Source.Order</c>, calls the one in <c>Source.ItemOrder</c>.
/// The folder is shown even when it only holds other folders ("Prod" holding
/// "Prod\B01" and "Prod\B03" is the common case) and always carries a count,
/// so "how many are in here" is the same gesture on every node.
///
/// A folder that holds both calls and subfolders lists its subfolders first,
/// then its own calls — nothing is painted over anything.</summary>
public static class ConnectionPickerRows
{
    /// <summary>One visible line. <paramref name="Path"/> is the folder's own
    /// path for a folder row and the *containing* folder's path for a call,
    /// <paramref name="Level"/> its depth, and <paramref name="Client"/> null
    /// for a folder row. For a folder, <paramref name="Count"/> is how many
    /// calls are anywhere beneath it; for a call, it's 0.
    /// <paramref name="Expanded"/> is whether a folder's children are
    /// currently listed.</summary>
    public sealed record Row(string Path, int Level, Client? Client, int Count, bool Expanded)
    {
        public bool IsFolder => Client is null;
    }

    /// <summary>Everything the builder needs to decide the rows, gathered in
    /// one place so the call site doesn't pass six loose arguments.</summary>
    public sealed record Source(
        IReadOnlyList<Client> Clients,
        IReadOnlyCollection<string> Folders,
        IReadOnlyList<string> Order,
        IReadOnlyDictionary<string, List<int>> ItemOrder,
        IReadOnlyDictionary<string, string>? FolderColors = null);

    /// <summary>
    /// Returns rows in display order; a null match means no search, and collapsed is consulted only
    /// when not searching.
    /// </summary>
    public static List<Row> Build(
        Source source,
        Func<Client, bool>? match,
        ISet<string> collapsed)
    {
        bool searching = match is not null;
        // Materialized once so the match predicate runs a single time per client.
        var clients = searching
            ? source.Clients.Where(match!).ToList()
            : source.Clients.ToList();

        // Folder path -> its direct calls. The call's add-order (ItemOrder) is
        // applied when the folder's own children are emitted, since a folder
        // holding only calls still needs its rows in order.
        var members = new Dictionary<string, List<Client>>(StringComparer.OrdinalIgnoreCase);
        // Number of calls at or below each folder — used for the search match
        // count and to tell a folder that genuinely holds calls from one
        // that's just empty scaffolding.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var call in clients)
        {
            string group = Norm(call.Group);
            if (!members.TryGetValue(group, out var list)) members[group] = list = new();
            list.Add(call);

            if (group.Length == 0)
            {
                // Ungrouped calls only count toward the root bucket; the ancestor walk below would
                // not run on an empty path anyway.
                counts[""] = counts.GetValueOrDefault("") + 1; // Uncategorized
                continue;
            }

            // "A\B" counts towards "A" and "A\B", so an empty folder whose
            // only content is calls deeper in can still be told apart from
            // one that really is empty.
            for (string p = group; p.Length > 0; p = Parent(p))
                counts[p] = counts.GetValueOrDefault(p) + 1;
        }

        // The folder tree = every path the backend knows about plus every
        // genuine call group (a call carries its own Group too, so a legacy
        // folder name with no saved row still shows up).
        var tree = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in source.Folders) AddWithAncestors(tree, Norm(f));
        foreach (var g in members.Keys) AddWithAncestors(tree, g);
        // Removed so the root key never gets its own subtree walk; it is re-added to the roots
        // only when ungrouped calls exist.
        tree.Remove(""); // Uncategorized is a flat root-level bucket, below.

        // Searching hides folders that don't lead to a match. Otherwise a
        // filter would still render every empty folder in the database.
        if (searching) tree.RemoveWhere(f => counts.GetValueOrDefault(f) == 0);

        var orderIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first position of a duplicated name, so a repeated entry in Order
        // cannot move a folder later.
        for (int i = 0; i < source.Order.Count; i++) orderIndex.TryAdd(source.Order[i], i);

        // parent -> direct child folders.
        var children = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in tree)
        {
            string parent = Parent(f);
            // Top-level folders have no parent entry here; they are collected as roots below
            // instead.
            if (parent.Length == 0) continue;
            if (!children.TryGetValue(parent, out var list)) children[parent] = list = new();
            list.Add(f);
        }

        var rows = new List<Row>();

        // Folders missing from Order sort after every ordered one, then by name ignoring case.
        int Ord(string key) => orderIndex.TryGetValue(key, out int i) ? i : int.MaxValue;

        IEnumerable<string> Sort(IEnumerable<string> keys) =>
            keys.OrderBy(Ord).ThenBy(k => k, StringComparer.OrdinalIgnoreCase);

        void EmitFolder(string path, int level)
        {
            // While searching we always expand, so a match nested two folders
            // deep is never hidden behind a collapse the user can't see.
            bool expanded = searching || !collapsed.Contains(path);

            // A collapsed folder still shows its full count, so the user sees what the collapse
            // hides.
            rows.Add(new Row(path, level, null, counts.GetValueOrDefault(path), expanded));

            if (!expanded) return;

            // Subfolders first, then the folder's own calls.
            if (path.Length > 0 && children.TryGetValue(path, out var sub))
                foreach (var f in Sort(sub))
                    EmitFolder(f, level + 1);

            if (!members.TryGetValue(path, out var membersHere)) return;

            List<int>? ids = source.ItemOrder.TryGetValue(path, out var order) ? order : null;
            // Calls not listed in ItemOrder go last, then by name; IndexOf is linear, so each key
            // costs a scan of the id list.
            foreach (var c in membersHere
                         .OrderBy(c => ids is null || ids.IndexOf(c.Id) < 0
                                       ? int.MaxValue : ids.IndexOf(c.Id))
                         .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
                rows.Add(new Row(path, level + 1, c, 0, false));
        }

        // Roots are folders directly under the root, e.g. "Prod" but not "Prod\B01".
        var roots = tree.Where(f => Parent(f).Length == 0).ToList();
        if (members.ContainsKey("")) roots.Add(""); // "Uncategorized"
        foreach (var f in Sort(roots))
            EmitFolder(f, 0);

        return rows;
    }

    // ── helpers ─────────────────────────────────────────────────────────────

    /// <summary>Normalizes a group path the same way <see cref="AppUser"/> does.</summary>
    static string Norm(string? path) => AppUser.NormalizePath(path);

    static string Parent(string path)
    {
        int i = path.LastIndexOf('\\');
        // A path with no backslash, or one starting with a backslash, has the root "" as parent;
        // "A\B\C" gives "A\B".
        return i <= 0 ? "" : path[..i];
    }

    /// <summary>Adds <paramref name="path"/> and every one of its ancestors, so
    /// a nested folder still has its parent row present even when no saved
    /// folder row exists for it and no call's <c>Group</c> literally reads
    /// that prefix.</summary>
    static void AddWithAncestors(HashSet<string> set, string path)
    {
        // For "A\B\C" this adds "A\B\C", "A\B" and "A"; an empty path adds nothing.
        for (string p = path; p.Length > 0; p = Parent(p))
            set.Add(p);
    }
}
