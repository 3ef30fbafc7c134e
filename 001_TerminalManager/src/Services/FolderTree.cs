using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TerminalManager.Services;

/// <summary>
/// Folder paths ("A\B\C") as a tree: normalizing, parents and leaves, and the flat row list a
/// picker shows, with subfolders under their parent in the saved order.
/// </summary>
public static class FolderTree
{
    private static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// One spelling per folder: Unicode composed form, each part trimmed, empty parts dropped.
    /// "" is General, the top level.
    /// </summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        var parts = path.Normalize(NormalizationForm.FormC)
            .Split('\\')
            .Select(p => p.Trim())
            .Where(p => p.Length > 0);
        return string.Join('\\', parts);
    }

    /// <summary>The folder above; "" for a top-level folder.</summary>
    public static string ParentOf(string path)
    {
        var p = Normalize(path);
        int cut = p.LastIndexOf('\\');
        return cut < 0 ? "" : p[..cut];
    }

    /// <summary>The folder's own name.</summary>
    public static string LeafName(string path)
    {
        var p = Normalize(path);
        int cut = p.LastIndexOf('\\');
        return cut < 0 ? p : p[(cut + 1)..];
    }

    /// <summary>The path as the user reads it.</summary>
    public static string Display(string path) => Normalize(path).Replace("\\", " / ");

    /// <summary>
    /// Every folder of <paramref name="paths"/> and their parents, depth first. Siblings follow
    /// <paramref name="order"/>, the rest after them by name. <paramref name="exclude"/> leaves out
    /// a folder with everything below it; folders in <paramref name="collapsed"/> start closed;
    /// <paramref name="canSelect"/> says which rows may be chosen (all when null).
    /// </summary>
    public static List<FolderTreeRow> Build(IEnumerable<string> paths, IEnumerable<string>? order,
        IEnumerable<string>? collapsed, string? exclude, Func<string, bool>? canSelect)
    {
        var all = new HashSet<string>(Paths);
        foreach (var raw in paths ?? [])
        {
            // A nested path brings its parents with it.
            for (var p = Normalize(raw); p.Length > 0; p = ParentOf(p))
                all.Add(p);
        }
        var excluded = Normalize(exclude);
        if (excluded.Length > 0)
            all.RemoveWhere(p => IsSameOrBelow(p, excluded));

        var rank = new Dictionary<string, int>(Paths);
        foreach (var p in order ?? [])
            rank.TryAdd(Normalize(p), rank.Count);
        var closed = new HashSet<string>((collapsed ?? []).Select(Normalize), Paths);

        var children = all.GroupBy(ParentOf, Paths).ToDictionary(g => g.Key, g => g
            .OrderBy(p => rank.TryGetValue(p, out var r) ? r : int.MaxValue)
            .ThenBy(LeafName, Paths)
            .ToList(), Paths);

        var rows = new List<FolderTreeRow>(all.Count);
        void Add(string parent, int level)
        {
            if (!children.TryGetValue(parent, out var kids)) return;
            foreach (var p in kids)
            {
                bool hasChildren = children.ContainsKey(p);
                rows.Add(new FolderTreeRow(LeafName(p), p, level, hasChildren,
                    hasChildren && !closed.Contains(p), canSelect?.Invoke(p) ?? true));
                Add(p, level + 1);
            }
        }
        Add("", 0);
        return rows;
    }

    /// <summary>The rows not hidden under a closed folder, in order.</summary>
    public static IEnumerable<FolderTreeRow> Visible(IEnumerable<FolderTreeRow> rows)
    {
        string? hiddenUnder = null;
        foreach (var row in rows)
        {
            if (hiddenUnder != null && IsSameOrBelow(row.Path, hiddenUnder) && !Paths.Equals(row.Path, hiddenUnder))
                continue;
            hiddenUnder = row.IsExpanded ? null : row.Path;
            yield return row;
        }
    }

    private static bool IsSameOrBelow(string path, string folder)
        => Paths.Equals(path, folder) || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
}
