using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// Which folders of a tree hold only objects the user may view but not edit. A folder is
/// view-only when it holds at least one object (directly or below it) and the server refused
/// editing on every one of them.
/// </summary>
public static class FolderViewOnly
{
    /// <summary>Per folder (stored form, case ignored): (objects held, objects editable), counted
    /// with everything below.</summary>
    public sealed class Rights
    {
        internal readonly Dictionary<string, (int Held, int Editable)> ByFolder = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether <paramref name="folder"/> holds objects and none of them may be edited.</summary>
        public bool ViewOnly(string folder)
            => ByFolder.TryGetValue(AppUser.NormalizePath(folder), out var r) && r.Held > 0 && r.Editable == 0;
    }

    /// <summary>Counts the rows (id, folder, the server's edit right) into each folder and its ancestors.
    /// New rows (id 0) and rows without a server answer count as editable.</summary>
    public static Rights RightsOf(IEnumerable<(int Id, string? Group, bool? ServerCanEdit)> rows)
    {
        var rights = new Rights();
        foreach (var (id, group, canEdit) in rows)
        {
            var editable = id <= 0 || canEdit != false;
            var path = AppUser.NormalizePath(group);
            while (true)
            {
                rights.ByFolder.TryGetValue(path, out var r);
                rights.ByFolder[path] = (r.Held + 1, r.Editable + (editable ? 1 : 0));
                if (path.Length == 0) break;
                var cut = path.LastIndexOf('\\');
                path = cut < 0 ? "" : path[..cut];
            }
        }
        return rights;
    }
}
