/*
 * Reads and writes application users and their per-path access grants over three backends. When
 * `_pam` is set there are no users; when `_cloud` is set, users and members are built from the
 * cloud service's program users and members, and writes are refused; otherwise users live in SQL
 * tables (`users`, `user_permissions`, `user_group_members`, `ai_keys`). Each public mutator runs
 * its unguarded body through `PgServerOrNothing`, and the body rewrites the user row and its child
 * rows in one `RunInTransaction` call. `RepathPermissions` keeps user and group grants attached to
 * a folder when it is renamed, merging flags where paths collide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TerminalManager.Models;

namespace TerminalManager.Services;

/// <summary>
/// Users and their per-user path permissions.
/// A user's access to a folder is the EFFECTIVE resolve, not a literal row
/// match: a grant on "$/Staging/Prod" really grants every path under it.
/// </summary>
public partial class DatabaseService
{
    public List<AppUser> GetAllUsers()
    {
        // With `_pam` set, no user rows exist, so the list is empty rather than null.
        if (_pam != null) return new();
        if (_cloud != null)
        {
            var all = new List<AppUser>();
            // The owner's portal account is listed first; it can always log in.
            if (!string.IsNullOrWhiteSpace(_cloudOwnerEmail))
                all.Add(CloudAccessRights.PortalAccountRow(_cloudOwnerEmail, CloudCatalog().Access));
            // Each program user becomes an `AppUser` with empty hash and salt. Role "admin" is
            // matched case-insensitively, and a missing `AiEnabled` means enabled. Scope "cred"
            // maps to "credentials" and every other scope to "connections". For `Path`, `??` binds
            // tighter than `?:`: a set `Wildcard` alone decides between "*" and `g.Path`, and only
            // when it is null does an empty path become "*".
            var pus = RunSync(() => _cloud!.ProgramUsersAsync(_cloudDbId), "GetAllUsers");
            all.AddRange(pus.Select(p => new AppUser {
                Id = p.Id, Username = p.Login, PasswordHash = "", Salt = "",
                IsAdmin = string.Equals(p.Role, "admin", StringComparison.OrdinalIgnoreCase),
                CanEdit = p.CanEdit, CanRevealPasswords = p.CanReveal, CanManageSnippets = p.CanManageSnippets,
                AiEnabled = p.AiEnabled ?? true,
                GroupIds = (p.Groups ?? new()).ToList(),
                AllowedGroups = new(),
                Permissions = (p.Grants ?? new()).Select(g => new AccessPermission {
                    Scope = g.Scope == "cred" ? "credentials" : "connections",
                    Path = g.Wildcard ?? string.IsNullOrEmpty(g.Path) ? "*" : g.Path,
                    CanView = g.View, CanEdit = g.Edit, CanRevealPasswords = g.Reveal
                }).ToList(),
            }));
            // Members — server users who log in with their own account — appear
            // in the Users window too, marked IsCloudMember so the dialog skips
            // saving user rows for them (their rights live server-side).
            try
            {
                // Members get `Id = 0` because they have no program-level row; their grants use
                // the same mapping as program users above.
                var mems = RunSync(() => _cloud!.MembersAsync(_cloudDbId), "GetAllUsers");
                all.AddRange(mems.Select(mb => new AppUser {
                    Id = 0, Username = mb.Email, IsCloudMember = true,
                    PasswordHash = "", Salt = "",
                    IsAdmin = string.Equals(mb.Role, "admin", StringComparison.OrdinalIgnoreCase),
                    CanEdit = mb.CanEdit, CanRevealPasswords = mb.CanReveal, CanManageSnippets = mb.CanManageSnippets,
                    AiEnabled = mb.AiEnabled ?? true,
                    GroupIds = (mb.Groups ?? new()).ToList(),
                    AllowedGroups = new(),
                    Permissions = (mb.Grants ?? new()).Select(g => new AccessPermission {
                        Scope = g.Scope == "cred" ? "credentials" : "connections",
                        Path = g.Wildcard ?? string.IsNullOrEmpty(g.Path) ? "*" : g.Path,
                        CanView = g.View, CanEdit = g.Edit, CanRevealPasswords = g.Reveal
                    }).ToList(),
                }));
            }
            catch { } // members unavailable → users still shown, just no member rows.
            // A failed group fetch is logged and treated as no groups, so the listing still
            // returns with only the users' own grants.
            List<UserGroup> groups;
            try { groups = CloudUserGroups(); }
            catch (Exception e) { AppLog.Write("users", "user groups unavailable: " + e.Message); groups = new(); }
            // Runs over the owner row, program users and members alike, using each one's
            // `GroupIds` against the single fetched group list.
            foreach (var u in all) AttachCloudGroupRights(u, u.GroupIds, groups);
            return all;
        }
        // Results are ordered by username, so the dialog shows a stable, alphabetical list.
        var list = _sql.Query(@"
            SELECT id, username, password_hash, salt, is_admin, allowed_groups,
                   must_change_password, can_edit, can_reveal_passwords, can_manage_snippets, ai_enabled
            FROM users
            ORDER BY username").Select(ReadUser).ToList();

        // One query loads every grant at once instead of one query per user. A user with no grant
        // rows gets an empty list, never null.
        var permissionsByUser = GetAllUserPermissions();
        foreach (var u in list)
            u.Permissions = permissionsByUser.TryGetValue(u.Id, out var p) ? p : new();
        // attachGroupPermissions=true: the Users dialog's EFFECTIVE view must
        // reflect group grants too (the GUI mirrors AccessPreferences.
        // ResolveEffective), so one answer renders in both.
        AttachGroupRights(list, everyUser: true);
        return list;
    }

    public AppUser? GetUserByUsername(string username)
    {
        // Both non-SQL backends return null, which callers see the same way as an unknown
        // username.
        if (_pam != null) return null;
        // BURSUcloud programs have no program-level users: every login is a
        // portal user, so there is no row here a client could log in as.
        if (_cloud != null) return null;
        // The lookup ignores case on both dialects: PostgreSQL lowers both sides, and the other
        // dialect uses `COLLATE NOCASE`. For example, "Admin" finds the row "admin".
        string sql = _sql.Dialect == SqlDialect.PostgreSql
            ? "LOWER(username)=LOWER($u)"
            : "username=$u COLLATE NOCASE";
        var rows = _sql.Query($@"
            SELECT id, username, password_hash, salt, is_admin, allowed_groups,
                   must_change_password, can_edit, can_reveal_passwords, can_manage_snippets, ai_enabled
            FROM users
            WHERE {sql}", new SqlArg("$u", username));
        if (rows.Count == 0) return null;

        // Only the first matching row is used; permissions and group rights are attached only for
        // this one user.
        var u = ReadUser(rows[0]);
        u.Permissions = GetUserPermissions(u.Id);
        AttachGroupRights(new[] { u });
        return u;
    }

    public void InsertUser(AppUser u) => PgServerOrNothing(UserManagementOffline, () => InsertUserUnguarded(u));

    private void InsertUserUnguarded(AppUser u)
    {
        if (_cloud != null)
            throw new NotSupportedException("Manage BURSUcloud users from the portal or the Users window.");
        if (PgOffline) throw new InvalidOperationException(UserManagementOffline);
        // `id` is captured from inside the transaction lambda, and `u.Id` is set only after
        // `RunInTransaction` returns, so an exception leaves the caller's object with its old id.
        int id = 0;
        _sql.RunInTransaction(() =>
        {
            // The new id comes from `RETURNING id` and is converted with the invariant culture. It
            // must be known before the permission and group-membership rows that reference it are
            // written.
            id = Convert.ToInt32(_sql.Scalar(@"
    INSERT INTO users
        (username, password_hash, salt, is_admin, allowed_groups, must_change_password,
         can_edit, can_reveal_passwords, can_manage_snippets, ai_enabled)
    VALUES ($u,$h,$s,$a,$g,$mcp,$ce,$crp,$cms,$aie)
    RETURNING id", UserArgs(u)), System.Globalization.CultureInfo.InvariantCulture);
            SaveUserPermissions(id, u.Permissions);
        SaveUserGroupMembership(id, u.GroupIds);
        });
        u.Id = id;
    }

    public void UpdateUser(AppUser u) => PgServerOrNothing(UserManagementOffline, () => UpdateUserUnguarded(u));

    private void UpdateUserUnguarded(AppUser u)
    {
        if (_cloud != null)
            throw new NotSupportedException("Manage BURSUcloud users from the portal or the Users window.");
        if (PgOffline) throw new InvalidOperationException(UserManagementOffline);
        // `$id` is appended after the shared arguments, so the UPDATE binds the same parameter
        // names as the INSERT plus the key.
        var args = UserArgs(u).Append(new SqlArg("$id", u.Id)).ToArray();
        _sql.RunInTransaction(() =>
        {
            // Zero affected rows means the id is gone; throwing here stops the transaction before
            // permissions or group membership are rewritten for a missing user.
            if (_sql.Execute(@"
    UPDATE users SET username=$u, password_hash=$h, salt=$s, is_admin=$a,
    allowed_groups=$g, must_change_password=$mcp, can_edit=$ce,
    can_reveal_passwords=$crp, can_manage_snippets=$cms, ai_enabled=$aie
    WHERE id=$id", args) == 0)
                throw new InvalidOperationException(
                    TerminalManager.Localization.LocalizationService.T("This user no longer exists. Reload the list and try again."));
            SaveUserPermissions(u.Id, u.Permissions);
        SaveUserGroupMembership(u.Id, u.GroupIds);
        });
    }

    public void DeleteUser(int id) => PgServerOrNothing(UserManagementOffline, () => DeleteUserUnguarded(id));

    private void DeleteUserUnguarded(int id)
    {
        if (_cloud != null)
            throw new NotSupportedException("Manage BURSUcloud users from the portal or the Users window.");
        if (PgOffline) throw new InvalidOperationException(UserManagementOffline);
        // Child rows (AI keys, grants, group membership) are deleted before the `users` row, all
        // inside one transaction.
        _sql.RunInTransaction(() =>
        {
            var a = new SqlArg("$id", id);
            _sql.Execute("DELETE FROM ai_keys WHERE user_id=$id", a);
            _sql.Execute("DELETE FROM user_permissions WHERE user_id=$id", a);
            _sql.Execute("DELETE FROM user_group_members WHERE user_id=$id", a);
            _sql.Execute("DELETE FROM users WHERE id=$id", a);
        });
    }

    /// <summary>
    /// Only a stored value of exactly 1 counts as granted; any other number reads as false.
    /// </summary>
    private static AccessPermission ReadPermission(SqlRow r) => new()
    {
        Scope = r.GetString("scope"),
        Path = r.GetString("path"),
        CanView = r.GetInt32("can_view") == 1,
        CanEdit = r.GetInt32("can_edit") == 1,
        CanRevealPasswords = r.GetInt32("can_reveal_passwords") == 1,
    };

    /// <summary>
    /// Groups all grant rows by `user_id`. Because of the ORDER BY, each user's list comes out
    /// sorted by scope, then path.
    /// </summary>
    private Dictionary<int, List<AccessPermission>> GetAllUserPermissions()
    {
        var dict = new Dictionary<int, List<AccessPermission>>();
        foreach (var r in _sql.Query(@"
    SELECT user_id, scope, path, can_view, can_edit, can_reveal_passwords
    FROM user_permissions
    ORDER BY scope, path"))
        {
            int userId = r.GetInt32("user_id");
            if (!dict.TryGetValue(userId, out var list))
                dict[userId] = list = new();
            list.Add(ReadPermission(r));
        }
        return dict;
    }

    private List<AccessPermission> GetUserPermissions(int userId)
    {
        return _sql.Query(@"
    SELECT scope, path, can_view, can_edit, can_reveal_passwords
    FROM user_permissions
    WHERE user_id=$id
    ORDER BY scope, path", new SqlArg("$id", userId)).Select(ReadPermission).ToList();
    }

    /// <summary>
    /// Renaming a folder must not strand rights that were granted AT it or
    /// BENEATH it — otherwise they dangle on a path that no longer exists and
    /// the users lose exactly what they were given. Covers both grantee tables
    /// (users and user groups).
    /// </summary>
    internal void RepathPermissions(string scope, string oldPath, string newPath)
    {
        // Both paths are normalized before comparing. An empty path on either side, or a rename
        // onto the same path, is a no-op.
        var oldP = NormalizeFolderPath(oldPath);
        var newP = NormalizeFolderPath(newPath);
        if (oldP.Length == 0 || newP.Length == 0 || string.Equals(oldP, newP, StringComparison.Ordinal)) return;
        // The target must be a legal rights path before the rename lands, or
        // the rights are rewritten into a path the resolver ignores.
        AssertFolderNameUsable(newP);
        // The target path is checked before this return, so an unusable new name is rejected even
        // when the old path is the wildcard.
        if (oldP == "*") return; // the wildcard marker is not a folder — nothing under it to move.

        // Replaces the old prefix and keeps the tail. For example, with old "Staging" and new
        // "Live", "Staging\Prod" becomes "Live\Prod". "Staging2" is left alone because a match
        // needs the exact folder or a backslash after it.
        string move(string p)
            => IsFolderAtOrUnder(p, oldP) ? newP + p.Substring(oldP.Length) : p;

        // The same move is applied to user grants and group grants, each in its own table.
        RewritePermissionTable("user_permissions", "user_id", scope, move);
        RewritePermissionTable("user_group_permissions", "group_id", scope, move);
    }

    // All reads happen first; then each affected owner's rows in the scope are
    // replaced by the merged, moved set.
    private void RewritePermissionTable(
        string table,
        string ownerColumn,
        string scope,
        Func<string, string> move)
    {
        PgServerOrNothing(FolderRightsOffline, () => RewritePermissionTableUnguarded(table, ownerColumn, scope, move));
    }

    private void RewritePermissionTableUnguarded(
        string table,
        string ownerColumn,
        string scope,
        Func<string, string> move)
    {
        // Cloud: the server remaps the program's users' and groups' rights —
        // the GUI does not edit other users.
        if (_cloud != null) return;
        if (PgOffline) throw new InvalidOperationException(FolderRightsOffline);
        // All rows of the scope are read first, so the rewrite below works from a snapshot rather
        // than from rows it is deleting and inserting.
        var rows = _sql.Query(
                $"SELECT {ownerColumn}, path, can_view, can_edit, can_reveal_passwords FROM {table} WHERE scope=$s",
                new SqlArg("$s", scope))
            .Select(r => (owner: r.GetInt32(ownerColumn), path: r.GetString("path"),
                view: r.GetInt32("can_view") != 0, edit: r.GetInt32("can_edit") != 0,
                reveal: r.GetInt32("can_reveal_passwords") != 0))
            .ToList();
        // Only owners with at least one row inside the renamed branch are touched; if none have
        // one, nothing is written.
        var owners = rows.Where(r => move(NormalizeFolderPath(r.path)) != NormalizeFolderPath(r.path))
            .Select(r => r.owner).Distinct().ToList();
        if (owners.Count == 0) return;

        foreach (var owner in owners)
        {
            // Keys compare case-insensitively, so moved rows that land on the same path collapse
            // into one. For example, grants "A" (view) and "B" (edit), after renaming A to B,
            // become one "B" row with view and edit.
            var merged = new Dictionary<string, (bool v, bool e, bool r)>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows.Where(r => r.owner == owner))
            {
                var np = NormalizeFolderPath(row.path);
                var target = move(np);
                // Rows outside the branch keep their stored text exactly rather than the
                // normalized form.
                if (target == np) target = row.path; // outside the renamed branch
                merged.TryGetValue(target, out var c);
                // Flags are OR-ed, so a collision never loses a right either source row had.
                merged[target] = (c.v || row.view, c.e || row.edit, c.r || row.reveal);
            }
            // All of the owner's rows in this scope are replaced by the merged set. Rows in other
            // scopes stay as they are.
            _sql.Execute(
                $"DELETE FROM {table} WHERE {ownerColumn}=$o AND scope=$s",
                new SqlArg("$o", owner), new SqlArg("$s", scope));
            foreach (var (p, (v, e, r)) in merged)
                _sql.Execute($@"
    INSERT INTO {table} ({ownerColumn}, scope, path, can_view, can_edit, can_reveal_passwords)
    VALUES ($o, $s, $p, $v, $e, $r)",
                    new SqlArg("$o", owner), new SqlArg("$s", scope), new SqlArg("$p", p),
                    new SqlArg("$v", v ? 1 : 0), new SqlArg("$e", e ? 1 : 0), new SqlArg("$r", r ? 1 : 0));
        }
    }

    /// <summary>
    /// An empty path is never treated as under a folder. Matching ignores case, and a subfolder
    /// needs the backslash separator.
    /// </summary>
    private static bool IsFolderAtOrUnder(string path, string folder)
        => path.Length > 0 && (string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase));

    private void SaveUserPermissions(int userId, IEnumerable<AccessPermission> permissions)
    {
        // Saving replaces the user's whole grant set: existing rows are deleted, then re-inserted
        // from the list.
        _sql.Execute("DELETE FROM user_permissions WHERE user_id=$id", new SqlArg("$id", userId));

        // Grants with no flag set are dropped instead of stored as empty rows.
        foreach (var p in permissions.Where(p => p.CanView || p.CanEdit || p.CanRevealPasswords))
        {
            // View is stored as 1 whenever edit or reveal is set, so a stored grant is always at
            // least viewable; the path is normalized before storage.
            _sql.Execute(@"
    INSERT INTO user_permissions
        (user_id, scope, path, can_view, can_edit, can_reveal_passwords)
    VALUES
        ($userId, $scope, $path, $view, $edit, $reveal)",
                new SqlArg("$userId", userId),
                new SqlArg("$scope", p.Scope),
                new SqlArg("$path", NormalizeFolderPath(p.Path)),
                new SqlArg("$view", p.CanView || p.CanEdit || p.CanRevealPasswords ? 1 : 0),
                new SqlArg("$edit", p.CanEdit ? 1 : 0),
                new SqlArg("$reveal", p.CanRevealPasswords ? 1 : 0));
        }
    }

    /// <summary>
    /// The same parameter names serve both the INSERT and the UPDATE. A null `AllowedGroups` is
    /// stored as SQL NULL, and any list, even an empty one, is stored as JSON.
    /// </summary>
    private static SqlArg[] UserArgs(AppUser u) => new[]
    {
        new SqlArg("$u", u.Username),
        new SqlArg("$h", u.PasswordHash),
        new SqlArg("$s", u.Salt),
        new SqlArg("$a", u.IsAdmin ? 1 : 0),
        new SqlArg("$g", u.AllowedGroups is null ? null : JsonSerializer.Serialize(u.AllowedGroups)),
        new SqlArg("$mcp", u.MustChangePassword ? 1 : 0),
        new SqlArg("$ce", u.CanEdit ? 1 : 0),
        new SqlArg("$crp", u.CanRevealPasswords ? 1 : 0),
        new SqlArg("$cms", u.CanManageSnippets ? 1 : 0),
        new SqlArg("$aie", u.AiEnabled ? 1 : 0),
    };

    /// <summary>
    /// A NULL `allowed_groups` column stays null rather than becoming an empty list. A NULL flag
    /// column reads as false, except `ai_enabled`.
    /// </summary>
    private static AppUser ReadUser(SqlRow r) => new()
    {
        Id = r.GetInt32("id"),
        Username = r.GetString("username"),
        PasswordHash = r.GetString("password_hash"),
        Salt = r.GetString("salt"),
        IsAdmin = r.GetInt32("is_admin") == 1,
        AllowedGroups = r.IsNull("allowed_groups")
            ? null
            : JsonSerializer.Deserialize<List<string>>(r.GetString("allowed_groups")),
        MustChangePassword = !r.IsNull("must_change_password") && r.GetInt32("must_change_password") == 1,
        CanEdit = !r.IsNull("can_edit") && r.GetInt32("can_edit") == 1,
        CanRevealPasswords = !r.IsNull("can_reveal_passwords") && r.GetInt32("can_reveal_passwords") == 1,
        CanManageSnippets = !r.IsNull("can_manage_snippets") && r.GetInt32("can_manage_snippets") == 1,
        // NULL = no explicit grant → AI stays available. Explicit 0 = really forbidden.
        AiEnabled = r.IsNull("ai_enabled") || r.GetInt32("ai_enabled") == 1,
    };

    // ---- backup ---------------------------------------------------------

    internal DatabaseSnapshot ExportSnapshot()
    {
        // Passes false; the mirror export below passes true to the same overload.
        return ExportSnapshot(false);
    }

    /// <summary>
    /// The backup mirror's view of the database.
    /// </summary>
    internal DatabaseSnapshot ExportMirrorSnapshot()
    {
        return ExportSnapshot(true);
    }
}
