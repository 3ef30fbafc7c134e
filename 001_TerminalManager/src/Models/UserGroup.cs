/*
 * Describes a user group: its members, held as user ids and as e-mail addresses, its folder
 * permissions and its snippet right. It also builds the display strings that lists show for the
 * group.
 */
using System;
using System.Collections.Generic;

namespace TerminalManager.Models;

using System.Linq;
using TerminalManager.Localization;

public class UserGroup
{
    public override string ToString() => Name;

    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<AccessPermission> Permissions { get; set; } = [];

    // Members held by user id.
    public List<int> UserIds { get; set; } = [];

    // Members held by e-mail address.
    public List<string> MemberEmails { get; set; } = [];

    /// <summary>
    /// Sum of both lists; e.g. 2 ids and 1 e-mail address give 3.
    /// </summary>
    public int MemberCount => UserIds.Count + MemberEmails.Count;

    public string MembersDisplay => MemberCount == 0 ? LocalizationService.T("No members") : LocalizationService.N("{0} member|{0} members", MemberCount);

    // The folders this group may view, edit or reveal passwords in; "*" is every folder.
    public string FoldersDisplay
    {
        get
        {
            // A permission counts if it grants any of the three rights. Paths are normalized, "*"
            // and the empty path get readable names, and names that differ only in case collapse
            // to their first occurrence.
            var paths = Permissions
                .Where(p => p.CanView || p.CanEdit || p.CanRevealPasswords)
                .Select(p => AppUser.NormalizePath(p.Path))
                .Select(p => p == "*" ? LocalizationService.T("All folders")
                    : p.Length == 0 ? LocalizationService.T("General") : p)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Without a qualifying permission a dash is shown.
            return paths.Count == 0 ? "—" : string.Join(", ", paths);
        }
    }

    public bool CanManageSnippets { get; set; }

    public string Version { get; set; } = "";
}
