using Npgsql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Data;
using TerminalManager.Models;

namespace TerminalManager.Services
{
    public partial class DatabaseService
    {
        /// <summary>Create or update a user group, and return its id.</summary>
        private int SaveUserGroupUnguarded(UserGroup g)
        {
            // Read-modify-write lost-update guard. Two administrators editing the same group at
            // once used to leave whichever saved last silently wiping the other's edits. A caller
            // that READ the group must send the row version it read back; if that no longer
            // matches, the group changed in between and the conflict is shown rather than
            // overwritten. A BRAND NEW group has no row to conflict with.
            if (g.Id > 0 && string.IsNullOrEmpty(g.Version))
                throw new InvalidOperationException(TerminalManager.Localization.LocalizationService.T(
                    "This group cannot be saved safely: it was opened without a change marker. Reload the list and try again."));
            // A blank or whitespace-only name is rejected after trimming, and the 200-character
            // limit counts the trimmed length.
            var name = (g.Name ?? "").Trim();
            if (name.Length == 0) throw new InvalidOperationException("A group name is required.");
            if (name.Length > 200) throw new InvalidOperationException("Group name is too long.");
            var description = (g.Description ?? "").Trim();
            // Grants with no right ticked are dropped here, so they are neither sent to the
            // account service nor stored.
            var permissions = g.Permissions.Where(p => p.CanView || p.CanEdit || p.CanRevealPasswords).ToList();

            // With a signed-in account client, the group is saved through the account service
            // instead of the local database.
            if (_cloud is not null)
            {
                // The account service uses "cred" and "conn" for scope, and "*" marks a wildcard
                // grant. Its use right always mirrors view.
                var grants = permissions.Select(pm => new
                {
                    scope = pm.Scope == "credentials" ? "cred" : "conn",
                    path = pm.Path,
                    wildcard = pm.Path == "*",
                    view = pm.CanView,
                    edit = pm.CanEdit,
                    use = pm.CanView,
                    reveal = pm.CanRevealPasswords,
                }).ToArray();
                var payload = new Dictionary<string, object?>
                {
                    ["name"] = name,
                    ["description"] = description,
                    ["can_manage_snippets"] = g.CanManageSnippets,
                    ["grants"] = grants,
                    ["users"] = g.UserIds.ToArray(),
                    ["members"] = g.MemberEmails.ToArray(),
                };
                // A payload without an id asks the account service to create the group; the
                // returned id is then written back into the group.
                if (g.Id > 0) payload["id"] = g.Id;
                // Only an EXISTING group can conflict, and only a client that actually read its
                // version sends it.
                if (g.Id > 0 && g.Version.Length > 0) payload["version"] = g.Version;
                var saved = RunSync(() => _cloud.UpsertUserGroupAsync(_cloudDbId, payload),
                                    nameof(SaveUserGroupUnguarded));
                g.Id = saved;          // carry the id back for a brand-new group
                return saved;
            }

            if (PgOffline)
                throw new InvalidOperationException(UserManagementOffline);

            _sql.RunInTransaction(() =>
            {
                // Group names must be unique, compared case-insensitively.
                var duplicate = _sql.Query("SELECT id, name FROM user_groups").Any(t =>
                    t.GetInt32("id") != g.Id &&
                    string.Equals(t.GetString("name").Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (duplicate)
                    throw new InvalidOperationException("A group with that name already exists.");
                // An empty version on an existing group was already rejected above, so this block
                // always runs for an existing group and never for a new one.
                if (g.Id > 0 && g.Version.Length > 0)
                {
                    // Compared INSIDE the transaction, so only one of two concurrent editors can
                    // hold the version they both read.
                    var stored = GetAllUserGroups()
                        .FirstOrDefault(x => x.Id == g.Id);
                    // A missing stored row is not treated as a conflict, so the update then
                    // affects no row while the permission and member rows are still rewritten for
                    // that id.
                    if (stored is not null && !string.Equals(stored.Version, g.Version, StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "This group was changed by someone else since you opened it. Reload the list and try again.");
                }
                // Each user is checked before any row is written, so a deleted user aborts the
                // whole transaction with nothing changed.
                foreach (var uid in g.UserIds.Distinct())
                {
                    if (_sql.Scalar("SELECT 1 FROM users WHERE id=$uid",
                            new SqlArg("$uid", uid)) is null)
                        throw new InvalidOperationException("That user no longer exists. Reload the list and try again.");
                }
                if (g.Id > 0)
                    _sql.Execute("UPDATE user_groups SET name=$n, description=$d, can_manage_snippets=$s WHERE id=$id",
                        new SqlArg("$n", name), new SqlArg("$d", description),
                        new SqlArg("$s", g.CanManageSnippets ? 1 : 0),
                        new SqlArg("$id", g.Id));
                else
                    g.Id = Convert.ToInt32(_sql.Scalar(
                        "INSERT INTO user_groups (name, description, can_manage_snippets)\n" +
                        "VALUES ($n, $d, $s) RETURNING id",
                        new SqlArg("$n", name), new SqlArg("$d", description),
                        new SqlArg("$s", g.CanManageSnippets ? 1 : 0)),
                        CultureInfo.InvariantCulture);

                // The group id is known here for both branches, because an insert has just written
                // its returned id back into g.Id.
                var gid = new SqlArg("$gid", g.Id);
                // Permissions are replaced wholesale, so an empty permission list leaves the group
                // with no grants at all.
                _sql.Execute("DELETE FROM user_group_permissions WHERE group_id=$gid", gid);
                foreach (var pm in permissions)
                    _sql.Execute("INSERT INTO user_group_permissions\n    (group_id, scope, path, can_view, can_edit, can_reveal_passwords)\nVALUES ($gid, $scope, $path, $view, $edit, $reveal)",
                        gid, new SqlArg("$scope", pm.Scope), new SqlArg("$path", NormalizeFolderPath(pm.Path)),
                        // A grant ticked only for edit or reveal still stores view, so the
                        // grant remains usable.
                        new SqlArg("$view", (pm.CanView || pm.CanEdit || pm.CanRevealPasswords) ? 1 : 0),
                        new SqlArg("$edit", pm.CanEdit ? 1 : 0),
                        new SqlArg("$reveal", pm.CanRevealPasswords ? 1 : 0));

                // Only rows with a user id are replaced; member rows with a null user id, such as
                // portal members, survive a save untouched.
                _sql.Execute("DELETE FROM user_group_members WHERE group_id=$gid AND user_id IS NOT NULL", gid);
                foreach (var uid in g.UserIds.Distinct())
                    _sql.Execute("INSERT INTO user_group_members (group_id, user_id) VALUES ($gid, $uid)",
                        gid, new SqlArg("$uid", uid));
            });
            return g.Id;
        }

        /// <summary>Delete a user group together with its permission and member rows.</summary>
        public void DeleteUserGroup(int id)
            => PgServerOrNothing(UserManagementOffline, () => DeleteUserGroupUnguarded(id));

        /// <summary>Delete a user group.</summary>
        private void DeleteUserGroupUnguarded(int id)
        {
            if (_cloud is not null)
            {
                // The account service is called instead of the local database, and the offline
                // check below is skipped.
                RunSync(() => _cloud!.DeleteUserGroupAsync(_cloudDbId, id),
                        nameof(DeleteUserGroupUnguarded));
                return;
            }

            if (PgOffline)
                throw new InvalidOperationException(UserManagementOffline);

            _sql.RunInTransaction(() =>
            {
                var gid = new SqlArg("$id", id);
                // Child rows are deleted before the group row, so no permission or member row is
                // left pointing at a removed group.
                _sql.Execute("DELETE FROM user_group_permissions WHERE group_id=$id", gid);
                _sql.Execute("DELETE FROM user_group_members WHERE group_id=$id", gid);
                _sql.Execute("DELETE FROM user_groups WHERE id=$id", gid);
            });
        }

        /// <summary>Replace a user's group memberships wholesale.</summary>
        private void SaveUserGroupMembership(int userId, IEnumerable<int> groupIds)
        {
            var user = new SqlArg("$uid", userId);
            // Every membership of the user is removed first. Group ids that no longer exist are
            // then skipped without any error, and duplicate ids are inserted only once.
            _sql.Execute("DELETE FROM user_group_members WHERE user_id=$uid", user);
            foreach (var gid in groupIds.Distinct())
            {
                if (_sql.Scalar("SELECT 1 FROM user_groups WHERE id=$gid",
                        new SqlArg("$gid", gid)) is not null)
                    _sql.Execute("INSERT INTO user_group_members (group_id, user_id) VALUES ($gid, $uid)",
                        new SqlArg("$gid", gid), user);
            }
        }

        private (List<SnapshotUserGroup> Groups,
                 List<SnapshotUserGroupMember> Members,
                 List<SnapshotUserGroupPermission> Permissions) ExportUserGroupSnapshot()
        {
            // Each query has a fixed ORDER BY, so the same data always exports in the same order.
            var groups = _sql.Query(
                    "SELECT id, name, description, can_manage_snippets, source, external_id FROM user_groups ORDER BY id")
                .Select(r => new SnapshotUserGroup(
                    r.GetInt32("id"), r.GetString("name"),
                    r.IsNull("description") ? null : r.GetString("description"),
                    r.IsNull("can_manage_snippets") ? 0 : r.GetInt32("can_manage_snippets"),
                    r.IsNull("source") ? "local" : r.GetString("source"),
                    r.IsNull("external_id") ? null : r.GetString("external_id")))
                .ToList();
            var members = _sql.Query(
                    "SELECT group_id, user_id, portal_user_id, source FROM user_group_members ORDER BY group_id, user_id, portal_user_id")
                .Select(r => new SnapshotUserGroupMember(
                    r.GetInt32("group_id"),
                    r.IsNull("user_id") ? null : r.GetInt32("user_id"),
                    r.IsNull("portal_user_id") ? null : r.GetInt64("portal_user_id"),
                    r.IsNull("source") ? "local" : r.GetString("source")))
                .ToList();
            var permissions = _sql.Query(
                    "SELECT group_id, scope, path, can_view, can_edit, can_reveal_passwords " +
                    "FROM user_group_permissions ORDER BY group_id, scope, path")
                .Select(r => new SnapshotUserGroupPermission(
                    r.GetInt32("group_id"), r.GetString("scope"), r.GetString("path"),
                    r.GetInt32("can_view"), r.GetInt32("can_edit"), r.GetInt32("can_reveal_passwords")))
                .ToList();
            return (groups, members, permissions);
        }

        private void RestoreUserGroupSnapshot(DatabaseSnapshot snapshot)
        {
            // Ids are inserted as they are, so the permission and member rows below keep pointing
            // at the same groups. Groups are written first so their ids exist before those child
            // rows. A missing list is treated as empty.
            foreach (var g in snapshot.UserGroups ?? [])
                _sql.Execute("INSERT INTO user_groups (id, name, description, can_manage_snippets, source, external_id)\nVALUES ($id, $name, $desc, $snip, $source, $ext)",
                    new SqlArg("$id", g.Id), new SqlArg("$name", g.Name), new SqlArg("$desc", g.Description),
                    new SqlArg("$snip", g.CanManageSnippets), new SqlArg("$source", g.Source),
                    new SqlArg("$ext", g.ExternalId));

            foreach (var p in snapshot.UserGroupPermissions ?? [])
                _sql.Execute("INSERT INTO user_group_permissions (group_id, scope, path, can_view, can_edit, can_reveal_passwords)\nVALUES ($gid, $scope, $path, $view, $edit, $reveal)",
                    new SqlArg("$gid", p.GroupId), new SqlArg("$scope", p.Scope), new SqlArg("$path", p.Path),
                    new SqlArg("$view", p.CanView), new SqlArg("$edit", p.CanEdit),
                    new SqlArg("$reveal", p.CanRevealPasswords));

            foreach (var m in snapshot.UserGroupMembers ?? [])
                _sql.Execute("INSERT INTO user_group_members (group_id, user_id, portal_user_id, source)\nVALUES ($gid, CAST($uid AS INTEGER), CAST($pid AS BIGINT), $source)",
                    new SqlArg("$gid", m.GroupId),
                    new SqlArg("$uid", m.UserId), new SqlArg("$pid", m.PortalUserId),
                    new SqlArg("$source", m.Source));
        }

        /// <summary>User groups read from the account service, mapped to
        /// <see cref="UserGroup"/>/<see cref="AccessPermission"/>. A backend without the
        /// user-group endpoint answers 404, which means "none exist": an empty list is returned
        /// and the result is remembered in <see cref="_cloudUserGroupsUnsupported"/>. Any other
        /// failure is re-thrown.</summary>
        private List<UserGroup> CloudUserGroups()
        {
            // Once a 404 has been seen, later calls return an empty list without asking the
            // account service again for the rest of the process.
            if (_cloudUserGroupsUnsupported)
                return new List<UserGroup>();

            List<BraromexCloudUserGroup> rows;
            try
            {
                rows = RunSync(() => _cloud!.UserGroupsAsync(_cloudDbId), nameof(CloudUserGroups));
            }
            catch (BraromexCloudApiException ex) when (ex.StatusCode == 404)
            {
                _cloudUserGroupsUnsupported = true;
                return new List<UserGroup>();
            }

            return rows.Select(r => new UserGroup
            {
                Id = r.Id,
                Name = r.Name ?? "",
                Description = r.Description ?? "",
                CanManageSnippets = r.CanManageSnippets,
                Permissions = (r.Grants ?? []).Select(gr => new AccessPermission
                {
                    Scope = gr.Scope == "cred" ? "credentials" : "connections",
                    Path = (gr.Wildcard ?? string.IsNullOrEmpty(gr.Path)) ? "*" : gr.Path,
                    CanView = gr.View,
                    CanEdit = gr.Edit,
                    CanRevealPasswords = gr.Reveal,
                }).ToList(),
                UserIds = (r.Users ?? []).Select(u => u.Id).ToList(),
                MemberEmails = (r.Members ?? []).ToList(),
                Version = r.Version ?? "",
            }).ToList();
        }

        // Schemas already verified in this process, keyed by schema name.
        private static readonly HashSet<string> _verifiedSchemas =
            new(StringComparer.Ordinal);

        /// <summary>Window within which a recent snapshot is reused.</summary>
        private static readonly TimeSpan SnapshotReuseWindow = TimeSpan.FromSeconds(20);

        // Row version the current write was planned against, ambient per async flow.
        private static readonly AsyncLocal<string?> _baseRowVersion = new();

        /// <summary>
        /// The SET list is captured lazily up to the first WHERE.
        /// </summary>
        private static readonly Regex UpdateSetList = new(
            @"\bSET\b(?<items>.*?)\bWHERE\b", RegexOptions.Singleline | RegexOptions.CultureInvariant);
        /// <summary>
        /// A SET item matches only a plain "column = $arg" pair; any item holding an expression
        /// fails to match.
        /// </summary>
        private static readonly Regex UpdateSetItem = new(
            @"^\s*(?<column>[a-z_][a-z0-9_]*)\s*=\s*(?<arg>\$[A-Za-z0-9_]+)\s*$",
            RegexOptions.CultureInvariant);

        /// <summary>True while a queued operation is being replayed.</summary>
        private static readonly AsyncLocal<bool> _replayingQueuedOp = new();

        /// <summary>Associates a queued statement with its row uid, weakly keyed so the entry
        /// dies with its key.</summary>
        private static readonly ConditionalWeakTable<string, string> _queuedUidOf = new();

        /// <summary>Protects a password with the given key, or for the current Windows user when
        /// there is no key.</summary>
        internal static string? ProtectPassword(byte[]? key, string? pwd, in SecretRef secret) =>
            (key is null) ? CryptoService.ProtectForCurrentWindowsUser(pwd)
                          : CryptoService.ProtectWith(key, pwd, secret);

        private static bool IsAtOrUnderFolder(string stored, ref FolderPathMatch folder)
        {
            var n = NormalizeFolderPath(stored);
            // Matches the folder itself or anything below it, ignoring case. For example, "A\B"
            // matches "a\b\c" but not "A\BC".
            return string.Equals(n, folder.Normalized, StringComparison.OrdinalIgnoreCase)
                || n.StartsWith(folder.Normalized + "\\", StringComparison.OrdinalIgnoreCase);
        }

        public readonly record struct StoredSecret(string Slot, int Id, string? Uid, string? Blob)
        {
            public string Slot { get; init; } = Slot;
            public int Id { get; init; } = Id;
            public string? Uid { get; init; } = Uid;
            public string? Blob { get; init; } = Blob;

            /// <summary>The stored address rebuilt as a <see cref="SecretRef"/> from slot and uid.</summary>
            public SecretRef Ref => new(Slot, Uid);
            public bool IsAiKey => Slot == "ai_keys";
        }

        /// <summary>Row ids collected while processing queued operations.</summary>
        private sealed class QueuedRows
        {
            /// <summary>
            /// Only Carry and Hide decide emptiness; ids in the other sets do not count.
            /// </summary>
            public bool Empty => Carry.Count == 0 && Hide.Count == 0;
            public readonly HashSet<int> Carry = new();
            public readonly HashSet<int> Creates = new();
            public readonly HashSet<int> Hide = new();
            public readonly HashSet<int> HiddenTemp = new();
            public readonly HashSet<int> Landed = new();
        }

        /// <summary>Ends one bulk write: on the outermost dispose it clears the bulk-write flags,
        /// releases the deferred persist window and, when something is pending, requests a
        /// debounced flush. Disposing twice does nothing.</summary>
        private sealed class BulkWriteScope(DatabaseService owner, IDisposable? deferredPersist) : IDisposable
        {
            private int _done;

            public void Dispose()
            {
                // Only the first Dispose gets past the exchange, so the depth counter is never
                // decremented twice by the same scope.
                if (Interlocked.Exchange(ref _done, 1) != 0) return;  // idempotent
                // Nested scopes share the depth counter; only the one that brings it back to zero
                // clears the flags.
                var outermost = Interlocked.Decrement(ref owner._bulkWriteDepth) == 0;
                if (outermost && owner._cloud is not null)
                    owner._cloud.BulkWrite = false;
                // The deferred persist window is released on every dispose, including inner ones,
                // and before the outermost check.
                deferredPersist?.Dispose();
                if (!outermost || owner._sync is null) return;

                owner._sync.BulkWriteInProgress = false;
                // Only when something is actually pending is a debounced flush requested.
                if (owner._store is { PendingCount: > 0 }) owner._sync.RequestFlushSoon();
            }
        }

        private sealed record FolderOpPayload(
            string Kind, string Path, string? NewPath = null, int? CredentialId = null, string? Color = null);
        private sealed partial record LayoutEcho(string Fingerprint, long Generation, string Content);
    }
}
