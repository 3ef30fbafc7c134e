/*
 * Holds one account's data and answers access questions about it. Admins pass every check.
 * Otherwise a path is checked against the user's own rules plus rules gained through groups. A
 * rule applies only when its scope matches, it has CanView set, and its normalized path matches
 * the item path. While the user's own Permissions list is empty, the older AllowedGroups list also
 * decides access to connections. The display properties build localized summaries from the same
 * checks.
 */
using TerminalManager.Localization;

namespace TerminalManager.Models;

public class AppUser
{
    /// <summary>Символы, обрезаемые у частей пути группы.</summary>
    internal static readonly char[] PathTrim =
        [' ', '\t', '\n', '\r', '\0', '\v'];
    public override string ToString() => Username;
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public string Salt { get; set; } = "";
    public bool IsAdmin { get; set; }
    /// <summary>Пользователь должен сменить пароль.</summary>
    public bool MustChangePassword { get; set; }
    public List<AccessPermission> Permissions { get; set; } = new();
    /// <summary>Устаревшее: список групп, действует, пока Permissions пуст;
    /// null = доступ ко всем группам.</summary>
    public List<string>? AllowedGroups { get; set; }
    /// <summary>Право на сниппеты, выданное через группу.</summary>
    public bool GroupCanManageSnippets { get; set; }
    public bool AiEnabled { get; set; } = true;
    public bool CanEdit { get; set; }
    public bool CanRevealPasswords { get; set; }
    public bool CanManageSnippets { get; set; }
    public string GroupNamesLine { get; set; } = "";

    /// <summary>Группы пользователя (id).</summary>
    public List<int> GroupIds { get; set; } = new();

    /// <summary>Собственные права пользователя вместе с правами его групп.</summary>
    public IEnumerable<AccessPermission> EffectivePermissions =>
        Permissions.Concat(GroupPermissions);

    /// <summary>Права, полученные через группы.</summary>
    public List<AccessPermission> GroupPermissions { get; set; } = new();

    public bool EffectiveCanManageSnippets => IsAdmin || CanManageSnippets || GroupCanManageSnippets;
    public bool EffectiveAiEnabled => IsAdmin || AiEnabled;

    public bool IsCloudMember { get; set; }
    public bool IsCloudOwner { get; set; }
    /// <summary>
    /// This is not tied to a path: a single rule anywhere that grants both view and edit makes it
    /// true.
    /// </summary>
    public bool EffectiveCanEdit => IsAdmin || CanEdit
        || EffectivePermissions.Any(p => p.CanView && p.CanEdit);
    public bool EffectiveCanReveal => IsAdmin || CanRevealPasswords
        || EffectivePermissions.Any(p => p.CanView && p.CanRevealPasswords);

    public string RoleDisplay => IsAdmin
        ? LocalizationService.T("Admin")
        : LocalizationService.T("User");

    public string GroupsDisplay
    {
        get
        {
            if (IsAdmin) return LocalizationService.T("All groups");
            // With no own rules and a null AllowedGroups list, the older scheme imposes no limit,
            // so every group is shown.
            if (Permissions.Count == 0 && AllowedGroups is null)
                return LocalizationService.T("All groups");
            List<string> groups = [];
            // Legacy groups count only while the user's own Permissions is empty, but
            // group-derived rules are added in either case.
            if (Permissions.Count == 0 && AllowedGroups is not null)
                groups = AllowedGroups.Select(NormalizePath).ToList();
            groups.AddRange(EffectivePermissions
                .Where(p => p.Scope == "connections" && p.CanView)
                .Select(p => NormalizePath(p.Path)));
            groups = groups.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A single wildcard grant covers every folder, so the list collapses to one label.
            if (groups.Contains("*")) return LocalizationService.T("All connection folders");
            return groups.Count > 0
                ? string.Join(", ", groups.Select(p => p.Length == 0
                    ? LocalizationService.T("General")
                    : p))
                : LocalizationService.T("No access");
        }
    }
    public string CapabilitiesDisplay
    {
        get
        {
            if (IsAdmin) return LocalizationService.T("Full access");
            // Connect is always listed, because being shown at all already implies the user can
            // connect.
            List<string> labels = [LocalizationService.T("Connect")];
            if (EffectiveCanEdit) labels.Add(LocalizationService.T("Edit"));
            if (EffectiveCanReveal) labels.Add(LocalizationService.T("Reveal passwords"));
            return string.Join(" / ", labels);
        }
    }
    public bool CanViewConnection(string path)
    {
        if (IsAdmin || HasPathPermission("connections", path, p => p.CanView)) return true;
        return LegacyCanViewConnection(path);
    }

    public bool CanEditConnection(string path)
    {
        if (IsAdmin || HasPathPermission("connections", path, p => p.CanEdit)) return true;
        // The older fallback needs the user-level CanEdit flag and a path visible under
        // AllowedGroups. It is used only while the user's own Permissions is empty.
        return Permissions.Count == 0 && CanEdit && LegacyCanViewConnection(path);
    }

    public bool CanRevealConnectionPassword(string path)
    {
        if (IsAdmin || HasPathPermission("connections", path, p => p.CanRevealPasswords)) return true;
        return Permissions.Count == 0 && CanRevealPasswords && LegacyCanViewConnection(path);
    }

    public bool CanViewCredential(string path) => IsAdmin || HasPathPermission("credentials", path, p => p.CanView);
    public bool CanEditCredential(string path) => IsAdmin || HasPathPermission("credentials", path, p => p.CanEdit);
    public bool CanRevealCredentialPassword(string path) => IsAdmin || HasPathPermission("credentials", path, p => p.CanRevealPasswords);

    /// <summary>Папка видна, если доступна сама или если доступно что-то внутри неё.</summary>
    public bool FolderVisible(string scope, string path)
    {
        if (scope == "credentials" ? CanViewCredential(path) : CanViewConnection(path)) return true;
        var folderPath = NormalizePath(path);
        // The wildcard folder can only pass through the direct check above, never through a deeper
        // grant.
        if (folderPath == "*") return false;
        var grants = EffectivePermissions.Where(p => p.Scope == scope && p.CanView).Select(p => NormalizePath(p.Path));
        if (scope == "connections" && Permissions.Count == 0 && AllowedGroups is not null)
            grants = grants.Concat(AllowedGroups.Select(NormalizePath));
        // This makes parent folders visible. For example, folder "Prod" with a grant "Prod\Web"
        // passes because "Prod\Web" starts with "Prod\". The general section (empty path) passes
        // if any non-empty, non-wildcard grant exists.
        return grants.Any(g => g.Length > 0 && g != "*"
                               && (folderPath.Length == 0
                                   || g.StartsWith(folderPath + "\\", StringComparison.OrdinalIgnoreCase)));
    }

    public bool HasAnyCredentialAccess() => IsAdmin || EffectivePermissions.Any(p => p.Scope == "credentials" && p.CanView);

    /// <summary>Права для редактора доступа: при старой схеме AllowedGroups они собираются из списка групп.</summary>
    public List<AccessPermission> PermissionsForEditing
    {
        get
        {
            // For non-admins with no rules, AllowedGroups is converted into connection rules that
            // copy the user-level flags. A null list becomes a single "*" rule.
            if (Permissions.Count > 0 || IsAdmin) return Permissions;
            return (AllowedGroups ?? ["*"]).Select(p => new AccessPermission
            {
                Scope = "connections", Path = p, CanView = true,
                CanEdit = CanEdit, CanRevealPasswords = CanRevealPasswords
            }).ToList();
        }
    }

    private bool HasPathPermission(string scope, string path, Func<AccessPermission, bool> allows)
    {
        // With no rules at all this returns false, so the connection checks fall back to the older
        // AllowedGroups scheme.
        if (Permissions.Count == 0 && GroupPermissions.Count == 0) return false;
        var normalized = NormalizePath(path);
        // The rule must also have CanView, so a rule with edit or reveal but no view grants
        // nothing.
        return EffectivePermissions.Any(p => p.Scope == scope && p.CanView && allows(p)
            && PathMatches(NormalizePath(p.Path), normalized));
    }

    /// <summary>Старая схема доступа по AllowedGroups; действует, только пока Permissions пуст.
    /// </summary>
    private bool LegacyCanViewConnection(string path)
    {
        if (Permissions.Count > 0) return false;
        if (AllowedGroups is null) return true;
        var normalized = NormalizePath(path);
        return AllowedGroups.Any(group => PathMatches(NormalizePath(group), normalized));
    }
    /// <summary>
    /// A rule "Prod" matches "Prod" and "prod\Web" (case-insensitive) but not "Production". An
    /// empty rule matches only the empty path, and "*" matches everything.
    /// </summary>
    private static bool PathMatches(string permissionPath, string itemPath) =>
        permissionPath == "*"
        || (permissionPath.Length == 0
            ? itemPath.Length == 0
            : string.Equals(itemPath, permissionPath, StringComparison.OrdinalIgnoreCase)
              || itemPath.StartsWith(permissionPath + "\\", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Null becomes the empty path. Each segment is trimmed of PathTrim characters and empty
    /// segments are dropped, so " Prod \\ \\Web " becomes "Prod\Web".
    /// </summary>
    internal static string NormalizePath(string? path)
    {
        if (path is null) return "";
        if (path == "*") return "*";
        var trimmed = string.Join("\\", path.Split('\\')
            .Select(p => p.Trim(PathTrim))
            .Where(p => p.Length > 0));
        // Input that only trims down to "*", such as " * ", is returned unchanged so that it does
        // not become the wildcard.
        return trimmed == "*" && path != "*" ? path : trimmed;
    }
}
