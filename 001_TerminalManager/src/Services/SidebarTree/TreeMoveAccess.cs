using System.Collections.Generic;
using System.Linq;
using TerminalManager.Models;

namespace TerminalManager.Services.SidebarTree;

/// <summary>
/// Works out which non-admin users would start or stop being able to view an item when it moves
/// from one tree path to another, returning both lists sorted, case-insensitively deduplicated.
/// </summary>
public static class TreeMoveAccess
{
    public sealed record Result(IReadOnlyList<string> Gain, IReadOnlyList<string> Lose);

    public static Result Change(
        IEnumerable<AppUser> users, string scope, string from, string to, bool isFolder)
    {
        var src = AppUser.NormalizePath(from);
        var dst = AppUser.NormalizePath(to);
        var gain = new SortedSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var lose = new SortedSet<string>(System.StringComparer.OrdinalIgnoreCase);

        foreach (var u in users)
        {
            if (u.IsAdmin) continue;

            bool before = CanView(u, scope, src);
            // For a folder, a view permission in this scope on exactly the source path also counts
            // as access after the move, so a user who holds one is never listed as losing access.
            bool after = CanView(u, scope, dst) || (isFolder &&
                u.EffectivePermissions.Any(p => p.Scope == scope && p.CanView
                    && string.Equals(AppUser.NormalizePath(p.Path), src,
                                     System.StringComparison.OrdinalIgnoreCase)));
            if (!before && after) gain.Add(u.Username);
            else if (before && !after) lose.Add(u.Username);
        }
        return new Result(gain.ToList(), lose.ToList());
    }

    /// <summary>
    /// Scope credentials uses the credential check; any other scope uses the connection check.
    /// </summary>
    private static bool CanView(AppUser u, string scope, string path) =>
        scope == "credentials"
            ? u.CanViewCredential(path)
            : u.CanViewConnection(path);
}
