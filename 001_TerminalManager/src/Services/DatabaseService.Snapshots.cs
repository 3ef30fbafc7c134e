/*
 * Copies the whole local database to and from an in-memory DatabaseSnapshot, and sets up offline
 * support for cloud databases. ExportSnapshot reads every table in key order into snapshot
 * records. ReplaceWithSnapshot deletes every table and reinserts the snapshot's rows inside one
 * RunInTransaction call, parents before the rows that point at them. It keeps existing AI keys
 * only when the snapshot has no key list and carries the same vault. It then rewrites the schema
 * stamp and, on PostgreSQL, moves the id sequences past the copied ids. Both directions refuse to
 * run in cloud mode, where the remaining methods attach the offline sync engine and answer
 * permission checks from a cached catalog.
 */
using System.Globalization;
using TerminalManager.Models;

namespace TerminalManager.Services;

public partial class DatabaseService
{
    // Current schema version is now stored in app_meta.schema_version (not user_version pragma).
    // v2: users table; v3: sessions table; v4: salt+created_at migration;
    // v5: must_change_password on users; v6: encrypted passwords on clients and sessions;
    // v7: credentials table + clients.credential_id for multi-client credential reuse;
    // v8: cred_folders table for empty credential vault folders;
    // v9: clients.is_favorite, clients.tags, clients.last_connected_at, clients.last_connected_by;
    // v10: clients.ssh_* columns for full SSH support;
    // v11: clients.terminal_right_click_mode;
    // v12: clients.item_uid foundation for Drive;
    // v13: clients.rdp_options for per-client RDP settings;

    // ---- Backend ------------------------------------------------------------------------

    private DatabaseSnapshot ExportSnapshot(bool withLastUsedBy)
    {
        // Export and replace only work against the local SQL store, so any cloud connection makes
        // them throw before a table is touched.
        if (_cloud is not null)
        {
            throw new NotSupportedException("Import/export is not available in BURSUcloud mode.");
        }

        // This column list and the INSERT in ReplaceWithSnapshot have to name the same columns. A
        // column read here but not written there, or the reverse, is silently lost on every export
        // and re-import round trip.
        var clients = _sql.Query("""
    SELECT id, name, type, host, port, username, password, group_name, notes,
           created_at, credential_id, is_favorite, tags, last_connected_at,
           last_connected_by, last_connected_by_at,
           ssh_auth_method, ssh_private_key_path, ssh_key_passphrase,
           ssh_keepalive_seconds, ssh_connect_timeout_seconds, ssh_jump_host_id,
           ssh_is_jump_host, terminal_right_click_mode, rdp_options, protocol_options,
           -- item_uid FIRST among these: it is the AAD every "mp:" blob is sealed to
           -- (bcm1|<slot>|<uid>), so a snapshot without it turns every stored secret into
           -- ciphertext nobody can ever open again. ssh_key holds private-key MATERIAL and
           -- was likewise dropped, which NULLed the key on the server via the offline
           -- mirror. created_by/updated_at complete the row.
           item_uid, ssh_key, created_by, created_by_label, updated_at, link_agent_id,
           os, os_manual, icon, icon_color
    FROM clients
    ORDER BY id
""")
        .Select(r =>
        {
            // The key and identity columns are read directly with no NULL check. Every optional
            // column goes through StringOrNull or IntOrNull, so a NULL arrives in the snapshot as
            // C# null.
            var id      = r.GetInt32("id");
            var name    = r.GetString("name");
            var type    = r.GetString("type");
            var host    = r.GetString("host");
            var port    = r.GetInt32("port");
            var username = r.GetString("username");
            var password = StringOrNull(r, "password");
            var group   = StringOrNull(r, "group_name");
            var notes   = StringOrNull(r, "notes");
            // A row with no created_at gets the current UTC time in round-trip "O" format, so
            // every exported client carries a creation stamp.
            var created = StringOrNull(r, "created_at") ?? DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            var credId  = IntOrNull(r, "credential_id");
            // A NULL flag column is exported as 0 (off) rather than null.
            var fav     = r.IsNull("is_favorite") ? 0 : r.GetInt32("is_favorite");
            var tags    = StringOrNull(r, "tags");
            var lastC   = StringOrNull(r, "last_connected_at");

            var sshAuth    = StringOrNull(r, "ssh_auth_method");
            var sshKeyPath = StringOrNull(r, "ssh_private_key_path");
            var sshKeyPass = StringOrNull(r, "ssh_key_passphrase");
            var sshKeep    = IntOrNull(r, "ssh_keepalive_seconds");
            var sshTimeout = IntOrNull(r, "ssh_connect_timeout_seconds");
            var sshJump    = IntOrNull(r, "ssh_jump_host_id");
            var sshIsJump  = r.IsNull("ssh_is_jump_host") ? 0 : r.GetInt32("ssh_is_jump_host");

            var rcMode     = StringOrNull(r, "terminal_right_click_mode");
            var rdpOptions = StringOrNull(r, "rdp_options");
            var protoOptions = StringOrNull(r, "protocol_options");

            var uid       = StringOrNull(r, "item_uid");
            var sshKeyPem = StringOrNull(r, "ssh_key");
            var cBy = IntOrNull(r, "created_by");
            var cByL = StringOrNull(r, "created_by_label");
            var uAt = StringOrNull(r, "updated_at");
            // last_connected_by and its timestamp are exported only for mirror snapshots. A plain
            // export blanks them, while last_connected_at is always kept.
            var lby = withLastUsedBy ? StringOrNull(r, "last_connected_by") : null;
            var lbyAt = withLastUsedBy ? StringOrNull(r, "last_connected_by_at") : null;

            var linkAgent = StringOrNull(r, "link_agent_id");
            var os        = StringOrNull(r, "os");
            var osManual  = r.IsNull("os_manual") ? 0 : r.GetInt32("os_manual");
            var icon      = StringOrNull(r, "icon");
            var iconColor = StringOrNull(r, "icon_color");

            // SnapshotClient takes its fields by position, so this argument order must match its
            // constructor exactly.
            return new SnapshotClient(
                id, name, type, host, port, username, password, group, notes, created, credId, fav, tags, lastC,
                sshAuth, sshKeyPath, sshKeyPass, sshKeep, sshTimeout, sshJump, sshIsJump, rcMode, rdpOptions, protoOptions,
                uid, sshKeyPem, cBy, cByL, uAt, lby, lbyAt, linkAgent,
                os, osManual, icon, iconColor);
        })
        .ToList();

        // Credentials are exported in id order with every optional column null-mapped, including
        // the SSH key fields and the TOTP secret.
        var credentials = _sql.Query("SELECT id, name, username, password, group_name, totp_secret, item_uid, created_by, created_by_label, updated_at, kind, private_key, key_passphrase, public_key, comment FROM credentials ORDER BY id")
            .Select(r =>
            {
                var id          = r.GetInt32("id");
                var name        = r.GetString("name");
                var username    = r.GetString("username");
                var password    = StringOrNull(r, "password");
                var group       = StringOrNull(r, "group_name");
                var totp        = StringOrNull(r, "totp_secret");
                return new SnapshotCredential(id, name, username, password, group, totp, StringOrNull(r, "item_uid"), IntOrNull(r, "created_by"), StringOrNull(r, "created_by_label"), StringOrNull(r, "updated_at"), StringOrNull(r, "kind"), StringOrNull(r, "private_key"), StringOrNull(r, "key_passphrase"), StringOrNull(r, "public_key"), StringOrNull(r, "comment"));
            })
            .ToList();

        // Folders have no id and are keyed and ordered by their path, so the same path cannot
        // appear twice in the export.
        var folders = _sql.Query("SELECT path, credential_id, color FROM folders ORDER BY path")
            .Select(r => new SnapshotFolder(
                r.GetString("path"),
                IntOrNull(r, "credential_id"),
                StringOrNull(r, "color")))
            .ToList();

        // password_hash and salt are read as non-null strings and exported unchanged, so the
        // restored users keep their current passwords.
        var users = _sql.Query("""
    SELECT id, username, password_hash, salt, is_admin, allowed_groups,
           must_change_password, can_edit, can_reveal_passwords, can_manage_snippets, ai_enabled
    FROM users
    ORDER BY id
""")
        .Select(r =>
        {
            var id = r.GetInt32("id");
            var username = r.GetString("username");
            var hash = r.GetString("password_hash");
            var salt = r.GetString("salt");
            var isAdmin = r.GetInt32("is_admin");
            var groups = StringOrNull(r, "allowed_groups");
            var mustChange = r.IsNull("must_change_password") ? 0 : r.GetInt32("must_change_password");
            var canEdit = r.IsNull("can_edit") ? 0 : r.GetInt32("can_edit");
            var canReveal = r.IsNull("can_reveal_passwords") ? 0 : r.GetInt32("can_reveal_passwords");
            var canMS = r.IsNull("can_manage_snippets") ? 0 : r.GetInt32("can_manage_snippets");
            // Unlike the other permission flags, a NULL ai_enabled is exported as 1 (on).
            var aiEnabled = r.IsNull("ai_enabled") ? 1 : r.GetInt32("ai_enabled");
            return new SnapshotUser(
                id, username, hash, salt, isAdmin, groups, mustChange,
                canEdit, canReveal, canMS, aiEnabled);
        })
        .ToList();

        var snippets = _sql.Query("SELECT id, name, command, description, group_name, updated_at FROM snippets ORDER BY id")
            .Select(r =>
            {
                var id      = r.GetInt32("id");
                var name    = r.GetString("name");
                var command = r.GetString("command");
                var desc    = StringOrNull(r, "description");
                var group   = StringOrNull(r, "group_name");
                var updated = StringOrNull(r, "updated_at");
                return new SnapshotSnippet(id, name, command, desc, group, updated);
            })
            .ToList();

        // The rows are materialized once so that the path list and the color map both come from a
        // single query.
        var credFolderRows = _sql.Query("SELECT path, color FROM cred_folders ORDER BY path").ToList();
        var credFolders = credFolderRows.Select(r => r.GetString("path")).ToList();
        var credFolderColors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var r in credFolderRows)
        {
            // Folders with a NULL color are left out of the map. On restore the lookup then
            // misses, and the color is written back as NULL.
            if (!r.IsNull("color"))
            {
                credFolderColors[r.GetString("path")] = r.GetString("color");
            }
        }

        // The order by user, scope and path makes two exports of the same data produce identical
        // permission lists.
        var permissions = _sql.Query("""
    SELECT user_id, scope, path, can_view, can_edit, can_reveal_passwords
    FROM user_permissions
    ORDER BY user_id, scope, path
""")
        .Select(r => new SnapshotPermission(
            r.GetInt32("user_id"),
            r.GetString("scope"),
            r.GetString("path"),
            r.GetInt32("can_view"),
            r.GetInt32("can_edit"),
            r.GetInt32("can_reveal_passwords")))
        .ToList();

        // ---- AI keys ---------------------------------------------------------------------
        var aiKeys = _sql.Query("""
    SELECT id, uid, user_id, provider, label, base_url, model, key_ciphertext, is_active, created_at
    FROM ai_keys ORDER BY id
""")
        .Select(r => new SnapshotAiKey(
            r.GetInt32("id"), r.GetString("uid"), r.GetInt32("user_id"),
            r.GetString("provider"), StringOrNull(r, "label"), StringOrNull(r, "base_url"),
            StringOrNull(r, "model"), StringOrNull(r, "key_ciphertext"),
            r.GetInt32("is_active"), StringOrNull(r, "created_at")))
        .ToList();

        // All of app_meta is exported, including the vault.* entries and schema_version. Both are
        // read again on restore: SnapshotBringsThisVault checks the vault entries, and
        // schema_version is overwritten there.
        var meta = _sql.Query("SELECT meta_key, value FROM app_meta ORDER BY meta_key")
            .ToDictionary(r => r.GetString("meta_key"), r => r.GetString("value"), StringComparer.Ordinal);

        // ---- Groups (access policy) ------------------------------------------------------
        var (uGroups, ugMembers, ugPermissions) = ExportUserGroupSnapshot();

        // DatabaseSnapshot is built positionally, so the argument order must match its
        // constructor.
        return new DatabaseSnapshot(clients, credentials, folders, users, permissions, meta,
            snippets, credFolders, aiKeys, uGroups, ugMembers, ugPermissions, credFolderColors);
    }


    /// <summary>
    /// A plain import never restores last_connected_by and last_connected_by_at, even if the
    /// snapshot contains them.
    /// </summary>
    internal void ReplaceWithSnapshot(DatabaseSnapshot snapshot) => ReplaceWithSnapshot(snapshot, false);

    /// Whether the snapshot brings the vault this database already holds (`vault.*` in app_meta).
    ///
    /// "The held vault" means either:
    ///
    ///   (a) the snapshot carries exactly the same vault rows this database already holds, or
    ///   (b) the vault this database already holds can also open the snapshot's vault rows.
    private bool SnapshotBringsThisVault(IReadOnlyDictionary<string, string?> snapshotMeta)
    {
        // Reads only this database's vault.* entries. Their values may be NULL, and two NULLs
        // compare as equal below.
        var current = _sql.Query("SELECT meta_key, value FROM app_meta")
            .Select(r => (k: r.GetString("meta_key"), v: StringOrNull(r, "value")))
            .Where(e => e.k.StartsWith(VaultMetaPrefix, StringComparison.Ordinal))
            .ToDictionary(e => e.k, e => e.v, StringComparer.Ordinal);

        var incoming = snapshotMeta
            .Where(e => e.Key.StartsWith(VaultMetaPrefix, StringComparison.Ordinal))
            .ToDictionary(e => e.Key, e => e.Value, StringComparer.Ordinal);

        // When both sides have the same key count and every value matches exactly, the vaults are
        // the same. For example, two databases with no vault entries at all give counts 0 and 0,
        // and the empty All() is true.
        if (incoming.Count == current.Count &&
            incoming.All(e => current.TryGetValue(e.Key, out var v) && string.Equals(v, e.Value, StringComparison.Ordinal)))
        {
            return true;
        }

        // When the rows differ, it falls back to asking whether the key already held can open both
        // sets.
        return VaultService.HeldKeyOpensBoth(current, incoming);
    }

    /// Keys kept when the snapshot brings no key list: only those whose owner is restored
    /// with the same id and user name.
    private List<SnapshotAiKey> KeysKeptWithoutAList(IReadOnlyList<SnapshotUser> restoredUsers)
    {
        // The inner join drops any key whose user_id has no row in users, so an orphaned key is
        // never kept.
        var keys = _sql.Query("""
    SELECT k.id, k.uid, k.user_id, k.provider, k.label, k.base_url, k.model, k.key_ciphertext,
           k.is_active, k.created_at, u.username
    FROM ai_keys k JOIN users u ON u.id = k.user_id
    ORDER BY k.id
""");
        // A key is kept only if its owner comes back with the same id and the same name, ignoring
        // case. For example, a key of user 3 "alice" survives a snapshot user 3 "Alice" but not a
        // snapshot user 3 "bob".
        return keys
            .Where(r => restoredUsers.Any(u => u.Id == r.GetInt32("user_id")
                && string.Equals(u.Username, r.GetString("username"), StringComparison.OrdinalIgnoreCase)))
            .Select(r => new SnapshotAiKey(
                r.GetInt32("id"), r.GetString("uid"), r.GetInt32("user_id"),
                r.GetString("provider"), StringOrNull(r, "label"), StringOrNull(r, "base_url"),
                StringOrNull(r, "model"), StringOrNull(r, "key_ciphertext"),
                r.GetInt32("is_active"), StringOrNull(r, "created_at")))
            .ToList();
    }

    /// <summary>
    /// A mirror restore is the same as a plain import, except that it writes last_connected_by and
    /// last_connected_by_at back from the snapshot.
    /// </summary>
    internal void ReplaceWithMirrorSnapshot(DatabaseSnapshot snapshot) => ReplaceWithSnapshot(snapshot, true);

    private void ReplaceWithSnapshot(DatabaseSnapshot snapshot, bool withLastUsedBy)
    {
        // Replace is refused in cloud mode for the same reason as export.
        if (_cloud is not null)
        {
            throw new NotSupportedException("Import/export is not available in BURSUcloud mode.");
        }

        // The key check, every delete and every insert run inside one RunInTransaction callback.
        _sql.RunInTransaction(() =>
        {
            // null AiKeys = the snapshot has no opinion about keys. That is distinct from an
            // empty list: a snapshot without a key list must not take away keys this
            // database already holds.
            var keptKeys = snapshot.AiKeys is null && SnapshotBringsThisVault(snapshot.Meta)
                ? KeysKeptWithoutAList(snapshot.Users)
                : null;

            // The tables that point at users, credentials or groups by id are deleted before those
            // tables themselves. app_meta is deleted last, after keptKeys has already read it.
            _sql.Execute("DELETE FROM user_group_permissions");
            _sql.Execute("DELETE FROM user_group_members");
            _sql.Execute("DELETE FROM user_groups");
            _sql.Execute("DELETE FROM user_permissions");
            _sql.Execute("DELETE FROM ai_keys");
            _sql.Execute("DELETE FROM clients");
            _sql.Execute("DELETE FROM folders");
            _sql.Execute("DELETE FROM cred_folders");
            _sql.Execute("DELETE FROM snippets");
            _sql.Execute("DELETE FROM users");
            _sql.Execute("DELETE FROM credentials");
            _sql.Execute("DELETE FROM app_meta");

            // Credentials go in first because clients and folders below refer to them by
            // credential_id. The original ids are inserted explicitly.
            foreach (var c in snapshot.Credentials)
            {
                // A credential without an item_uid gets a new one here, so every restored row has
                // a uid.
                _sql.Execute("""
    INSERT INTO credentials (id, name, username, password, group_name, totp_secret,
         item_uid, created_by, created_by_label, updated_at,
         kind, private_key, key_passphrase, public_key, comment)
    VALUES ($id, $name, $username, $password, $group, $totp,
         $itemUid, $createdBy, $createdByLabel, $updatedAt,
         $kind, $privateKey, $keyPassphrase, $publicKey, $comment)
""",
                new SqlArg("$itemUid", string.IsNullOrEmpty(c.ItemUid) ? NewItemUid() : c.ItemUid),
                new SqlArg("$createdBy", c.CreatedBy),
                new SqlArg("$createdByLabel", c.CreatedByLabel),
                new SqlArg("$updatedAt", c.UpdatedAt),
                new SqlArg("$id", c.Id),
                new SqlArg("$name", c.Name),
                new SqlArg("$username", c.Username),
                new SqlArg("$password", c.Password),
                new SqlArg("$group", c.GroupName),
                new SqlArg("$totp", c.TotpSecret),
                new SqlArg("$kind", c.Kind),
                new SqlArg("$privateKey", c.PrivateKey),
                new SqlArg("$keyPassphrase", c.KeyPassphrase),
                new SqlArg("$publicKey", c.PublicKey),
                new SqlArg("$comment", c.Comment));
            }


            // Users are inserted before AI keys and permissions, which refer to them by user_id.
            foreach (var u in snapshot.Users)
            {
                _sql.Execute("""
    INSERT INTO users
        (id, username, password_hash, salt, is_admin, allowed_groups,
         must_change_password, can_edit, can_reveal_passwords, can_manage_snippets, ai_enabled)
    VALUES
        ($id, $username, $hash, $salt, $admin, $groups, $mcp, $edit, $reveal, $msnip, $aie)
""",
                new SqlArg("$id", u.Id),
                new SqlArg("$username", u.Username),
                new SqlArg("$hash", u.PasswordHash),
                new SqlArg("$salt", u.Salt),
                new SqlArg("$admin", u.IsAdmin),
                new SqlArg("$groups", u.AllowedGroups),
                new SqlArg("$mcp", u.MustChangePassword),
                new SqlArg("$edit", u.CanEdit),
                new SqlArg("$reveal", u.CanRevealPasswords),
                new SqlArg("$msnip", u.CanManageSnippets),
                new SqlArg("$aie", u.AiEnabled));
            }

            // An explicit key list wins, even when it is empty, and in that case every key is
            // removed. A null list falls back to the kept keys, and when the vault did not match
            // there are none, so no keys are written.
            foreach (var k in snapshot.AiKeys ?? keptKeys ?? [])
            {
                _sql.Execute("""
    INSERT INTO ai_keys
        (id, uid, user_id, provider, label, base_url, model, key_ciphertext, is_active, created_at)
    VALUES ($id,$uid,$user,$provider,$label,$base,$model,$cipher,$active,$created)
""",
                    new SqlArg("$id", k.Id), new SqlArg("$uid", k.Uid), new SqlArg("$user", k.UserId),
                    new SqlArg("$provider", k.Provider), new SqlArg("$label", k.Label),
                    new SqlArg("$base", k.BaseUrl), new SqlArg("$model", k.Model),
                    new SqlArg("$cipher", k.KeyCiphertext), new SqlArg("$active", k.IsActive),
                    new SqlArg("$created", k.CreatedAt));
            }

            // This runs after the users are inserted, so it works on the restored password hashes.
            // Its result decides the schema stamp written at the end.
            var upgradedLegacy = UpgradeLegacyPasswordHashes();

            // Clients are inserted after credentials so that credential_id resolves.
            // ssh_jump_host_id points at another client, and this insert is made in snapshot
            // order.
            foreach (var c in snapshot.Clients)
            {
                // As with credentials, a blank item_uid is replaced by a new one. The last-user
                // columns are written only when withLastUsedBy is set.
                _sql.Execute("""
    INSERT INTO clients
        (id, name, type, host, port, username, password, group_name, notes,
         created_at, credential_id, is_favorite, tags, last_connected_at,
         last_connected_by, last_connected_by_at,
         ssh_auth_method, ssh_private_key_path, ssh_key_passphrase,
         ssh_keepalive_seconds, ssh_connect_timeout_seconds, ssh_jump_host_id,
         ssh_is_jump_host, terminal_right_click_mode, rdp_options, protocol_options,
         item_uid, ssh_key, created_by, created_by_label, updated_at, link_agent_id,
         os, os_manual, icon, icon_color)
    VALUES
        ($id, $name, $type, $host, $port, $username, $password, $group, $notes,
         $created, $credId, $favorite, $tags, $lastConnected,
         $lastConnectedBy, $lastConnectedByAt,
         $sshAuth, $sshKeyPath, $sshKeyPass, $sshKeepAlive, $sshTimeout, $sshJump,
         $sshIsJump, $termRcm, $rdpOpt, $protoOpt,
         $itemUid, $sshKey, $createdBy, $createdByLabel, $updatedAt, $linkAgent,
         $os, $osManual, $icon, $iconColor)
""",
                    new SqlArg("$id", c.Id),
                    new SqlArg("$name", c.Name),
                    new SqlArg("$type", c.Type),
                    new SqlArg("$host", c.Host),
                    new SqlArg("$port", c.Port),
                    new SqlArg("$username", c.Username),
                    new SqlArg("$password", c.Password),
                    new SqlArg("$group", c.GroupName),
                    new SqlArg("$notes", c.Notes),
                    new SqlArg("$created", c.CreatedAt),
                    new SqlArg("$credId", c.CredentialId),
                    new SqlArg("$favorite", c.IsFavorite),
                    new SqlArg("$tags", c.Tags),
                    new SqlArg("$lastConnected", c.LastConnectedAt),
                    new SqlArg("$lastConnectedBy", withLastUsedBy ? c.LastConnectedBy : null),
                    new SqlArg("$lastConnectedByAt", withLastUsedBy ? c.LastConnectedByAt : null),
                    new SqlArg("$sshAuth", c.SshAuthMethod),
                    new SqlArg("$sshKeyPath", c.SshPrivateKeyPath),
                    new SqlArg("$sshKeyPass", c.SshKeyPassphrase),
                    new SqlArg("$sshKeepAlive", c.SshKeepAliveSeconds),
                    new SqlArg("$sshTimeout", c.SshConnectTimeoutSeconds),
                    new SqlArg("$sshJump", c.SshJumpHostId),
                    new SqlArg("$sshIsJump", c.SshIsJumpHost),
                    new SqlArg("$termRcm", c.TerminalRightClickMode),
                    new SqlArg("$rdpOpt", c.RdpOptions),
                    new SqlArg("$protoOpt", c.ProtocolOptions),
                    new SqlArg("$itemUid", string.IsNullOrEmpty(c.ItemUid) ? NewItemUid() : c.ItemUid),
                    new SqlArg("$sshKey", c.SshKey),
                    new SqlArg("$createdBy", c.CreatedBy),
                    new SqlArg("$createdByLabel", c.CreatedByLabel),
                    new SqlArg("$updatedAt", c.UpdatedAt),
                    new SqlArg("$linkAgent", c.LinkAgentId),
                    new SqlArg("$os", c.Os),
                    new SqlArg("$osManual", c.OsManual),
                    new SqlArg("$icon", c.Icon),
                    new SqlArg("$iconColor", c.IconColor));
            }

            // Folders are restored after credentials because each folder may name a credential_id.
            foreach (var f in snapshot.Folders)
            {
                _sql.Execute("""
    INSERT INTO folders (path, credential_id, color)
    VALUES ($path, $credentialId, $color)
""",
                    new SqlArg("$path", f.Path),
                    new SqlArg("$credentialId", f.CredentialId),
                    new SqlArg("$color", f.Color));
            }

            // Groups and their members are restored after users and before the per-user
            // permissions.
            RestoreUserGroupSnapshot(snapshot);

            // Permissions are inserted with their explicit user_id values, which match the user
            // ids restored above.
            foreach (var p in snapshot.Permissions)
            {
                _sql.Execute("""
    INSERT INTO user_permissions
        (user_id, scope, path, can_view, can_edit, can_reveal_passwords)
    VALUES
        ($userId, $scope, $path, $view, $edit, $reveal)
""",
                    new SqlArg("$userId", p.UserId),
                    new SqlArg("$scope", p.Scope),
                    new SqlArg("$path", p.Path),
                    new SqlArg("$view", p.CanView),
                    new SqlArg("$edit", p.CanEdit),
                    new SqlArg("$reveal", p.CanRevealPasswords));
            }

            // A snapshot with a null snippet list inserts no snippets; it does not keep the old
            // ones, which were already deleted.
            foreach (var s in snapshot.Snippets ?? [])
            {
                _sql.Execute("""
    INSERT INTO snippets (id, name, command, description, group_name, updated_at)
    VALUES ($id, $name, $command, $desc, $group, $updated)
""",
                    new SqlArg("$id", s.Id),
                    new SqlArg("$name", s.Name),
                    new SqlArg("$command", s.Command),
                    new SqlArg("$desc", s.Description),
                    new SqlArg("$group", s.GroupName),
                    new SqlArg("$updated", s.UpdatedAt));
            }

            // A null folder list inserts nothing. A folder whose path is missing from the color
            // map, or every folder when the map is null, gets a NULL color.
            foreach (var path in snapshot.CredFolders ?? [])
            {
                _sql.Execute(
                    "INSERT INTO cred_folders (path, color) VALUES ($p, $c)",
                    new SqlArg("$p", path),
                    new SqlArg("$c", snapshot.CredFolderColors is not null && snapshot.CredFolderColors.TryGetValue(path, out var color) ? color : null));
            }

            // Every meta entry is written back as it was exported, including the vault.* keys and
            // whatever schema_version the snapshot carried.
            foreach (var (k, v) in snapshot.Meta)
            {
                SetMetaValueUnguarded(k, v);
            }

            // Migrated legacy hashes must keep the current schema stamp after an older
            // snapshot without it is restored.
            SetMetaValueUnguarded(
                "schema_version",
                (upgradedLegacy ? SchemaVersion : 14L).ToString(CultureInfo.InvariantCulture));

            // Explicit ids were copied above, not allocated: without this the next row created
            // here lands on a key that already exists.
            ResetIdentitySequences();
        });
    }

    /// Inserting explicit ids does not advance the serial sequences, so they are set to the
    /// highest id of each table. Folders have no id: they key on a path.
    private void ResetIdentitySequences()
    {
        // Only PostgreSQL needs its sequences moved after explicit ids are inserted. Other
        // dialects return here.
        if (_sql.Dialect != SqlDialect.PostgreSql)
        {
            return;
        }

        // The table names come from this fixed array. Folders and cred_folders are left out
        // because they have no id.
        foreach (var table in new[] { "clients", "credentials", "users", "snippets", "ai_keys", "user_groups" })
        {
            // setval's third argument decides the next id. An empty table gives setval(seq, 1,
            // false), so the next id is 1. A table whose highest id is 42 gives setval(seq, 42,
            // true), so the next id is 43.
            _sql.Scalar($"""
    SELECT setval(
        pg_get_serial_sequence('{table}', 'id'),
        GREATEST(COALESCE((SELECT MAX(id) FROM {table}), 0), 1),
        (SELECT COUNT(*) FROM {table}) > 0
    )
""");
        }
    }

    /// <summary>
    /// Returns null for a database NULL instead of reading the column as a string.
    /// </summary>
    private static string? StringOrNull(SqlRow row, string name)
    {
        return row.IsNull(name) ? null : row.GetString(name);
    }

    /// <summary>
    /// Returns null for a database NULL instead of reading the column as an int.
    /// </summary>
    private static int? IntOrNull(SqlRow row, string name)
    {
        return row.IsNull(name) ? null : row.GetInt32(name);
    }

    // ---- Cloud bridge ---------------------------------------------------------------

    private static string NormalizeFolderPath(string path) => AppUser.NormalizePath(path);

    /// Trims whitespace and control characters from every segment of a folder path and
    /// drops the segments left empty.
    internal static string PortalFolderPath(string path) => string.Join(
        "\\",
        path.Split('\\')
            .Select(x => x.Trim(' ', '\t', '\n', '\r', '\0', '\v'))
            .Where(x => x.Length > 0));

    /// The offline replica and its outbox for a cloud database, or null offline.
    public SyncEngine? Sync => _sync;

    // ---- Offline cloud support ------------------------------------------------------

    private void InitOfflineCloud()
    {
        // The cache store and the sync engine are both looked up by the offline identity, so the
        // engine works on this database's own replica.
        _store = OfflineCacheStore.For(OfflineIdentity!);
        _sync = SyncEngine.For(OfflineIdentity!);
        // Attach hands the engine four callbacks, in this order: a reachability probe, replay of
        // one queued operation, a pull from the server, and release of a discarded create.
        _sync.Attach(
            // Reachability comes from the database's own GET.
            async () =>
            {
                // Only a 404 is caught here. Any other failure of the ping, or a failure of the
                // follow-up request, leaves the probe through its exception.
                try { await _cloud!.PingDatabaseAsync(_cloudDbId); }
                catch (BraromexCloudApiException ex) when (ex.StatusCode == 404)
                {
                    // One authenticated request tells an unreachable server apart from a
                    // database that is gone.
                    await _cloud!.GetAuthProviderAsync();
                }
            },
            ReplayCloudOpAsync,
            PullCloudAsync,
            ReleaseDiscardedCreate);
        // This runs after Attach, so the requeued layout conflicts go to an engine that already
        // has its callbacks.
        RequeueParkedLayoutConflicts();
    }

    /// A create needs a catalog to number the row, so offline-before-first-read is refused.
    private void RefuseCreateWithoutCatalog()
    {
        // It checks the in-memory catalog first and then the stored one. Only when neither exists
        // is the create refused, with a localized message.
        if (_catalogCache is null && LoadCachedCatalog() is null)
        {
            throw new InvalidOperationException(TerminalManager.Localization.LocalizationService.T(
                "This database has not been read on this device yet, so nothing can be added " +
                "to it offline. Connect once, then try again."));
        }
    }

    /// Refuses a change when the known access of this database allows only viewing.
    private void RefuseWriteWithoutEditRight()
    {
        // When no catalog is known, access is null and the write is allowed. A write is refused
        // only when the known access grants neither edit nor admin rights.
        var access = (_catalogCache ?? LoadCachedCatalog())?.Access;
        if (access is not null && !access.CanEdit && !access.IsAdmin)
        {
            throw new InvalidOperationException(
                TerminalManager.Localization.LocalizationService.T(
                    "You may only view this database, so nothing can be changed in it."));
        }
    }

    /// Latest cached catalog with the outbox laid over it, parsed for cloud-mode methods that
    /// answer from memory. Null until something online has stored one.
    private BraromexCloudCatalog? LoadCachedCatalog()
    {
        // Without a store this returns null. GetCatalogJson receives LayQueueOverStaleCatalog, and
        // that callback lays the queued changes over the stored catalog.
        var json = _store?.GetCatalogJson(LayQueueOverStaleCatalog);
        if (json is null)
        {
            return null;
        }

        try
        {
            // Deserializes the stored JSON into a catalog for the permission checks above.
            return System.Text.Json.JsonSerializer.Deserialize<BraromexCloudCatalog>(json);
        }
        catch
        {
            // Stored JSON that cannot be parsed counts as no catalog. RefuseCreateWithoutCatalog
            // then refuses a create, while RefuseWriteWithoutEditRight allows the write.
            return null;
        }
    }
}
