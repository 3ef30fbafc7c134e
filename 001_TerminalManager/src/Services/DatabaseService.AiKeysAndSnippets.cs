using System.Security.Cryptography;
using TerminalManager.Models;
using TerminalManager.Services.Ai;

namespace TerminalManager.Services;

public partial class DatabaseService
{
    // ============================================================
    //  Snippets (role-based snippets feature)
    // ============================================================

    public List<Snippet> GetAllSnippets()
    {
        // The _pam mode sees no snippets and, below, may not manage them or use AI.
        if (_pam != null) return new List<Snippet>();
        if (_cloud != null)
            return (CloudCatalog().Snippets ?? new List<BraromexCloudSnippetDto>()).Select(CloudToSnippet).ToList();
        return _sql.Query(
            "SELECT id, name, command, description, group_name, updated_at FROM snippets ORDER BY group_name, name")
            .Select(ReadSnippet).ToList();
    }

    /// <summary>May the current user create, edit, and delete snippets? Cloud reads the catalog's
    /// flag; local reads the AppUser's own effective toggle.</summary>
    public bool CanManageSnippets()
    {
        if (_pam != null) return false;
        if (_cloud != null) return CloudCatalog().CanManageSnippets;
        var u = AuthService.CurrentUser;
        // With no signed-in user the local checks allow the action.
        return u == null || u.EffectiveCanManageSnippets;
    }

    /// <summary>Applies the cloud catalog's access slice to <paramref name="user"/>. No-op outside
    /// cloud mode.</summary>
    public void ApplyCloudAccessTo(AppUser user)
    {
        if (_cloud == null) return;
        var a = CloudCatalog().Access;
        if (a == null) return;
        CloudAccessRights.Apply(user, a);
        // Set after Apply so the catalog's snippet flag always wins over whatever Apply wrote.
        user.CanManageSnippets = CloudCatalog().CanManageSnippets;
    }

    // ---- AI key / enablement ------------------------------------------------
    //
    // A user's AI keys are a per-user list (not one row): several providers at once, one active,
    // all sealed under that user's DEK. Only one can be active — enforced here in SQL, by clearing
    // the user's other active flags in the same transaction.
    //
    // Deleting the active key automatically picks another one as active if any remain, so a user
    // is never left with keys but nothing usable.

    /// <summary>Whether AI is enabled for the current user (editable local toggle; admins ignore it).</summary>
    public bool AiEnabledForCurrentUser()
    {
        if (_pam != null) return false;
        // A catalog without an access slice leaves AI enabled.
        if (_cloud != null) return CloudCatalog().Access?.AiEnabled ?? true;
        var user = AuthService.CurrentUser;
        return user == null || user.EffectiveAiEnabled;
    }

    public List<AiKey> GetAiKeys(int userId)
    {
        if (_pam != null) return new List<AiKey>();
        if (_cloud != null) return CloudGetAiKeys(userId);

        // Ordered by id so GetActiveAiKey and the promotion in DeleteAiKeyUnguarded agree on a
        // stable order.
        return _sql.Query("""
            SELECT id, uid, user_id, provider, label, base_url, model, key_ciphertext, is_active
            FROM ai_keys WHERE user_id=$uid ORDER BY id
            """,
            new SqlArg("$uid", userId))
            .Select(ReadAiKey).ToList();
    }

    /// <summary>The user's active AI key, or null when none is configured.</summary>
    public AiKey? GetActiveAiKey(int userId)
        => GetAiKeys(userId).FirstOrDefault(k => k.IsActive);

    /// <summary>
    /// Records that the admin has reviewed and accepted this key's destination, so calls may go out.
    /// </summary>
    public void ConfirmAiKeyDestination(AiKey key) => AiKeyDestinations.Remember(key);

    /// <summary>True when the user has an active key.</summary>
    public bool HasActiveAiKey(int userId) => GetAiKeys(userId).Any(k => k.IsActive);

    /// <summary>
    /// Creates or updates a key row. The API key is plaintext here and sealed under the user's DEK;
    /// an empty string clears it, null keeps the stored one.
    ///
    /// Refuses to store a new key while the master password is locked, because then it would have to
    /// be stored in a form that only this computer can read. Unlock the master password and
    /// save again. Returns the stored record.
    /// </summary>
    public AiKey UpsertAiKey(int userId, AiKey key, string? plainKey)
        => PgServerOrNothing(AiKeysOffline, () => UpsertAiKeyUnguarded(userId, key, plainKey));

    private AiKey UpsertAiKeyUnguarded(int userId, AiKey key, string? plainKey)
    {
        if (_cloud != null) return CloudUpsertAiKey(userId, key, plainKey);
        if (PgOffline) throw new InvalidOperationException(AiKeysOffline);

        var uid = string.IsNullOrEmpty(key.Uid) ? Guid.NewGuid().ToString("N") : key.Uid;

        string cipher;
        if (key.Id > 0)
        {
            var savedUid = _sql.Scalar(
                "SELECT uid FROM ai_keys WHERE id=$id AND user_id=$user",
                new("$id", key.Id), new("$user", userId)) as string;
            if (string.IsNullOrEmpty(savedUid)) throw new InvalidOperationException("AI key not found.");
            // A caller may omit the uid on an edit, but a supplied one must match the stored row
            // exactly; the comparison is constant-time over the UTF-8 bytes.
            if (!string.IsNullOrEmpty(key.Uid) && !CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(key.Uid), System.Text.Encoding.UTF8.GetBytes(savedUid)))
                throw new InvalidOperationException("An AI key UID cannot be changed.");
            // Reusing the stored uid keeps the SecretRef used to seal and unseal this key
            // unchanged; a different uid would make the existing ciphertext fail to open and the
            // key would read as unavailable.
            uid = savedUid;   // keep the stored AAD stable across edits
        }
        else if (Convert.ToInt64(_sql.Scalar(
            "SELECT COUNT(*) FROM ai_keys WHERE user_id=$user AND uid=$uid",
            new("$user", userId), new("$uid", uid)) ?? 0L) > 0)
        {
            throw new InvalidOperationException("An AI key with this UID already exists.");
        }

        // Reads the existing ciphertext only for an edit; a new row saved with a null key gets an
        // empty ciphertext, which reads back as no key.
        if (plainKey == null)     // null keeps the existing sealed key; a string replaces it
            cipher = key.Id == 0 ? "" : _sql.Scalar(
                "SELECT key_ciphertext FROM ai_keys WHERE id=$id AND user_id=$uid",
                new("$id", key.Id), new("$uid", userId)) as string ?? "";
        else if (plainKey.Length == 0) cipher = "";
        else if (!CryptoService.MasterKeyLoaded)
            throw new InvalidOperationException(
                "This API key can't be saved while the vault is locked — it would have to be stored in a form " +
                "only this computer can read. Set or unlock the master password, then save it.");
        else cipher = CryptoService.Protect(plainKey, new SecretRef("ai_keys", uid));

        // is_active is managed only by SetActiveAiKey / DeleteAiKey, never by a save.
        var p = new[] { new SqlArg("$uid_", uid), new SqlArg("$user", userId),
                        new SqlArg("$prov", AiProviders.Normalize(key.Provider)), new SqlArg("$label", key.Label ?? ""),
                        new SqlArg("$base", string.IsNullOrWhiteSpace(key.BaseUrl) ? null : key.BaseUrl.Trim()),
                        new SqlArg("$model", key.Model ?? ""),
                        new SqlArg("$cipher", cipher) };

        if (key.Id == 0)
        {
            var id = Convert.ToInt32(_sql.Scalar("""
                INSERT INTO ai_keys (uid, user_id, provider, label, base_url, model, key_ciphertext, is_active, created_at)
                VALUES ($uid_, $user, $prov, $label, $base, $model, $cipher, 0, $created)
                RETURNING id
                """, p.Append(new SqlArg("$created", DateTime.UtcNow.ToString("O"))).ToArray()),
                System.Globalization.CultureInfo.InvariantCulture);
            key.Id = id;
        }
        else
        {
            _sql.Execute("""
                UPDATE ai_keys SET provider=$prov, label=$label, base_url=$base, model=$model,
                    key_ciphertext=$cipher
                WHERE id=$id AND user_id=$user
                """, p.Append(new SqlArg("$id", key.Id)).ToArray());
        }
        key.Uid = uid;
        key.UserId = userId;
        // Only a freshly entered key records its destination; a null plainKey keeps the stored key
        // and grants nothing.
        if (plainKey != null) AiKeyDestinations.Remember(key);
        return key;
    }

    /// <summary>Makes one of the user's own keys the active one, clearing the others.</summary>
    public void SetActiveAiKey(int userId, int keyId)
        => PgServerOrNothing(AiKeysOffline, () => SetActiveAiKeyUnguarded(userId, keyId));

    private void SetActiveAiKeyUnguarded(int userId, int keyId)
    {
        if (_cloud != null) { CloudSetActiveAiKey(userId, keyId); return; }

        _sql.RunInTransaction(() =>
        {
            var exists = Convert.ToInt64(_sql.Scalar(
                "SELECT COUNT(*) FROM ai_keys WHERE id=$id AND user_id=$uid",
                new("$id", keyId), new("$uid", userId)) ?? 0L) == 1L;
            if (!exists) throw new InvalidOperationException("AI key not found.");
            // Clearing every active flag and then setting one inside the same transaction keeps at
            // most one active key per user; the existence check above makes an unknown or foreign
            // id throw before anything is cleared.
            _sql.Execute("UPDATE ai_keys SET is_active=0 WHERE user_id=$uid", new SqlArg("$uid", userId));
            _sql.Execute("UPDATE ai_keys SET is_active=1 WHERE id=$id AND user_id=$uid",
                new("$id", keyId), new("$uid", userId));
        });
    }

    /// <summary>
    /// Deletes one of the user's keys. If it was the active one, another key is promoted so the
    /// user keeps a usable key; deleting the last key simply leaves none.
    /// </summary>
    public void DeleteAiKey(int userId, int keyId)
        => PgServerOrNothing(AiKeysOffline, () => DeleteAiKeyUnguarded(userId, keyId));

    private void DeleteAiKeyUnguarded(int userId, int keyId)
    {
        if (_cloud != null) { CloudDeleteAiKey(userId, keyId); return; }

        _sql.RunInTransaction(() =>
        {
            // Read before the delete, since the row and its flag are gone afterwards.
            var wasActive = Convert.ToInt64(_sql.Scalar(
                "SELECT COUNT(*) FROM ai_keys WHERE id=$id AND user_id=$uid AND is_active=1",
                new("$id", keyId), new("$uid", userId)) ?? 0L) == 1L;

            _sql.Execute("DELETE FROM ai_keys WHERE id=$id AND user_id=$uid",
                new("$id", keyId), new("$uid", userId));

            // Promotes the lowest remaining id; when no keys remain the subquery yields NULL, no
            // row matches and the user is left with none.
            if (wasActive)
                _sql.Execute("""
                    UPDATE ai_keys SET is_active=1
                    WHERE id=(SELECT id FROM ai_keys WHERE user_id=$uid ORDER BY id LIMIT 1)
                    """, new SqlArg("$uid", userId));
        });
    }

    // ---- AI keys — cloud mode -----------------------------------------

    private List<AiKey> CloudGetAiKeys(int userId)
    {
        var keys = (CloudCatalog().AiKeys ?? new List<BraromexCloudAiKey>()).Select(CloudToAiKey).ToList();
        // Every key returned, local or cloud, goes through the destination gate, matching
        // ReadAiKey.
        keys.ForEach(AiKeyDestinations.Gate);
        return keys;
    }

    private AiKey CloudToAiKey(BraromexCloudAiKey d)
    {
        var key = new AiKey
        {
            Id = d.Id, Uid = d.Uid, Provider = d.Provider, Label = d.Label ?? "", BaseUrl = d.BaseUrl,
            Model = d.Model ?? "", IsActive = d.IsActive
        };
        // An empty ciphertext means no key; a ciphertext that fails to open sets KeyUnavailable
        // instead of throwing, so the list still loads.
        var cipher = d.KeyCiphertext ?? "";
        if (string.IsNullOrEmpty(cipher))
            key.Key = null;
        else if (CryptoService.TryUnprotect(cipher, new SecretRef("ai_keys", key.Uid), out var plain))
            key.Key = plain;
        else
            key.KeyUnavailable = true;
        return key;
    }

    private AiKey CloudUpsertAiKey(int userId, AiKey key, string? plainKey)
    {
        var uid = string.IsNullOrEmpty(key.Uid) ? Guid.NewGuid().ToString("N") : key.Uid;
        if (key.Id > 0)
        {
            var existing = CloudGetAiKeys(userId).SingleOrDefault(candidate => candidate.Id == key.Id)
                ?? throw new InvalidOperationException("AI key not found.");
            if (!string.IsNullOrEmpty(key.Uid) && !CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(key.Uid), System.Text.Encoding.UTF8.GetBytes(existing.Uid)))
                throw new InvalidOperationException("An AI key UID cannot be changed.");
            uid = existing.Uid;   // keep the stored AAD stable across edits
        }

        var payload = new Dictionary<string, object?>
        {
            ["uid"] = uid,
            ["provider"] = AiProviders.Normalize(key.Provider),
            ["label"] = key.Label ?? "",
            ["base_url"] = string.IsNullOrWhiteSpace(key.BaseUrl) ? null : key.BaseUrl.Trim(),
            ["model"] = key.Model ?? "",
        };
        if (key.Id > 0) payload["id"] = key.Id;

        // A null plainKey leaves key_ciphertext out of the payload so the cloud keeps the stored
        // key; an empty string clears it.
        if (plainKey != null)
        {
            if (plainKey.Length == 0) payload["key_ciphertext"] = "";
            else
            {
                // In cloud mode the sealed value leaves this machine, so a DPAPI result below is
                // refused even when the master key reports loaded; such a value could only be read
                // on this computer.
                RecheckVaultBeforeSealing(plainKey);
                if (!CryptoService.MasterKeyLoaded)
                    throw new InvalidOperationException(
                        "This API key can't be saved while the vault is locked — it would have to be stored in a form " +
                        "only this computer can read. Unlock the master password, then save it.");
                var sealed_ = CryptoService.Protect(plainKey, new SecretRef("ai_keys", uid));
                if (CryptoService.IsDpapiProtected(sealed_))
                    throw new InvalidOperationException(
                        "This API key could not be sealed for the cloud. Unlock the master password and try again.");
                payload["key_ciphertext"] = sealed_;
            }
        }

        var result = RunSync(() => _cloud!.UpsertAiKeyAsync(_cloudDbId, payload), "CloudUpsertAiKey");
        // Invalidated after every cloud write so the next CloudCatalog read reflects the change.
        InvalidateCloud();
        key.Uid = uid;
        // Id is taken from the result only when positive, so an edit keeps its id if the result
        // carries none.
        if (result.Id is > 0) key.Id = result.Id.Value;
        if (plainKey != null)
            AiKeyDestinations.Remember(key);   // see UpsertAiKeyUnguarded: only a fresh plainKey is this user's decision
        return key;
    }

    private void CloudSetActiveAiKey(int userId, int keyId)
    {
        RunSync(() => _cloud!.SetActiveAiKeyAsync(_cloudDbId, keyId), "CloudSetActiveAiKey");
        InvalidateCloud();
    }

    private void CloudDeleteAiKey(int userId, int keyId)
    {
        RunSync(() => _cloud!.DeleteAiKeyAsync(_cloudDbId, keyId), "CloudDeleteAiKey");
        InvalidateCloud();
    }

    private static AiKey ReadAiKey(SqlRow r)
    {
        var key = new AiKey
        {
            Id = r.GetInt32("id"),
            Uid = r.GetString("uid"),
            UserId = r.GetInt32("user_id"),
            Provider = r.GetString("provider"),
            Label = r.IsNull("label") ? "" : r.GetString("label"),
            BaseUrl = r.IsNull("base_url") ? null : r.GetString("base_url"),
            Model = r.IsNull("model") ? "" : r.GetString("model"),
            IsActive = !r.IsNull("is_active") && r.GetInt32("is_active") == 1,
        };

        var cipher = r.IsNull("key_ciphertext") ? "" : r.GetString("key_ciphertext");
        // Same three outcomes as CloudToAiKey: no key, decrypted key, or KeyUnavailable for a
        // value that cannot be opened.
        if (string.IsNullOrEmpty(cipher))
            key.Key = null;
        else if (CryptoService.TryUnprotect(cipher, new SecretRef("ai_keys", key.Uid), out var plain))
            key.Key = plain;
        else
            key.KeyUnavailable = true;

        AiKeyDestinations.Gate(key);
        return key;
    }

    public int InsertSnippet(Snippet s)
    {
        using var busy = PgWrite();
        if (_cloud != null) { CloudInsertSnippet(s); return s.Id; }

        // The UTC round-trip timestamp doubles as the row version for later conflict checks.
        var rv = DateTime.UtcNow.ToString("O");
        var sid = Convert.ToInt32(_sql.Scalar("""
            INSERT INTO snippets (name, command, description, group_name, updated_at)
            VALUES ($name,$command,$description,$group,$rowVersion)
            RETURNING id
            """, SnippetArgs(s).Append(new SqlArg("$rowVersion", rv)).ToArray()),
            System.Globalization.CultureInfo.InvariantCulture);
        s.Id = sid;
        s.RowVersion = rv;
        // Queued with a callback so the local id can be replaced once the server assigns its own.
        PgQueueCreate("snippet", "snippets", s, i => s.Id = i, sid);
        return s.Id;
    }

    public void UpdateSnippet(Snippet s)
    {
        using var busy = PgWrite();
        // Maps a queued local id to the server id before any lookup uses it.
        s.Id = PgRealId("snippet", s.Id);

        if (_cloud != null) { CloudUpdateSnippet(s); return; }

        var newRowVersion = DateTime.UtcNow.ToString("O");
        // Both bases are read before the UPDATE, since afterwards updated_at already holds the new
        // version.
        var queuedBase = PgQueuedBase("snippets", s.Id, s.RowVersion);
        var onlineBase = PgOnlineFormBase("snippets", s.Id, s.RowVersion);
        var args = SnippetArgs(s).Append(new SqlArg("$id", s.Id)).Append(new SqlArg("$rowVersion", newRowVersion))
            .Append(new SqlArg("$baseVersion", BaseRowVersion ?? onlineBase)).ToArray();
        // The WHERE clause only accepts the write when no base version is given, the row has no
        // version yet, or the stored version still equals the base; otherwise changed is 0.
        var changed = _sql.Execute(
            "UPDATE snippets SET name=$name, command=$command, description=$description, group_name=$group, updated_at=$rowVersion WHERE id=$id AND (CAST($baseVersion AS TEXT) IS NULL OR updated_at IS NULL OR updated_at=$baseVersion)",
            args);
        // A write that raced against one of the app's own earlier writes can leave `updated_at`
        // already carrying this write's own value by the time we run this, making `changed == 0`
        // below falsely read as a conflict. Check before concluding that.
        string? idempotentVersion = null;
        // A zero count with a base version is a conflict unless the row already holds exactly what
        // this write would store; the exception reports the current version and whether the row
        // was deleted.
        if (changed == 0 && BaseRowVersion != null)
            idempotentVersion = VersionIfRowAlreadyAsWritten("snippets", s.Id,
                "UPDATE snippets SET name=$name, command=$command, description=$description, group_name=$group, updated_at=$rowVersion WHERE id=$id AND (CAST($baseVersion AS TEXT) IS NULL OR updated_at IS NULL OR updated_at=$baseVersion)",
                args)
                ?? throw new SyncConflictException(CurrentRowVersion("snippets", s.Id), !RowExists("snippets", s.Id));

        // A zero count against the online form base may still be resolved by the mirror; only when
        // it is not is the save reported as changed while open.
        var cutSaveResolved = changed == 0 && onlineBase != null
            && PgCutSaveTakenByTheMirror(
                "UPDATE snippets SET name=$name, command=$command, description=$description, group_name=$group, updated_at=$rowVersion WHERE id=$id AND (CAST($baseVersion AS TEXT) IS NULL OR updated_at IS NULL OR updated_at=$baseVersion)",
                args);
        if (changed == 0 && onlineBase != null && !cutSaveResolved) throw ChangedWhileOpen();
        // An idempotent match keeps the version already in the row so the caller's copy agrees
        // with the database.
        s.RowVersion = idempotentVersion ?? newRowVersion;
        PgQueueUpdate("snippet", s.Id,
            System.Text.Json.JsonSerializer.Serialize(s), queuedBase, cutSaveResolved, s);
    }

    public void DeleteSnippet(int id)
    {
        using var busy = PgWrite();
        id = PgRealId("snippet", id);

        if (_cloud != null) { CloudDeleteSnippet(id); return; }

        var baseVersion = BaseRowVersion;
        var queuedBase = PgQueuedDeleteBase("snippets", id);
        var args = new[] { new SqlArg("$id", id), new SqlArg("$baseVersion", baseVersion) };
        var changed = _sql.Execute("""
            DELETE FROM snippets
            WHERE id=$id AND (CAST($baseVersion AS TEXT) IS NULL OR updated_at IS NULL OR updated_at=$baseVersion)
            """, args);
        // A zero count on a row that is already gone is treated as deleted, not as a conflict.
        if (changed == 0 && baseVersion != null && RowExists("snippets", id))
            throw new SyncConflictException(CurrentRowVersion("snippets", id), false);
        PgQueueDelete("snippet", id, queuedBase);
    }

    private static SqlArg[] SnippetArgs(Snippet s)
        => new SqlArg[]
        {
            new("$name", s.Name), new("$command", s.Command),
            new("$description", string.IsNullOrWhiteSpace(s.Description) ? null : s.Description),
            new("$group", string.IsNullOrWhiteSpace(s.Group) ? null : s.Group),
        };

    private static Snippet ReadSnippet(SqlRow r) => new()
    {
        Id = r.GetInt32("id"),
        RowVersion = StringOrNull(r, "updated_at"),
        Name = r.GetString("name"),
        Command = r.GetString("command"),
        Description = r.IsNull("description") ? null : r.GetString("description"),
        Group = r.IsNull("group_name") ? null : r.GetString("group_name"),
    };

    // --- Cloud-mode snippet catalog/write passthrough ---
    private static string? CloudFieldMatch(string? value)
    {
        // Trimmed, and capped at a 120-character prefix.
        var text = (value ?? "").Trim();
        // Example: a 150-character value, once trimmed, keeps only its first 120 characters.
        return text.Length <= 120 ? text : text[..120];
    }

    private static object SnippetPayload(Snippet s) => new
    {
        name = s.Name, command = s.Command,
        description = string.IsNullOrWhiteSpace(s.Description) ? null : s.Description,
        group = s.Group ?? "",
    };

    // Create form — also carries the item's uid when it has one.
    private static object SnippetCreatePayload(Snippet s) => new
    {
        name = s.Name, command = s.Command,
        description = string.IsNullOrWhiteSpace(s.Description) ? null : s.Description,
        group = s.Group ?? "",
        uid = string.IsNullOrEmpty(s.ItemUid) ? null : s.ItemUid,
    };

    private static Snippet CloudToSnippet(BraromexCloudSnippetDto d) => new()
    {
        Id = d.Id,
        RowVersion = d.UpdatedAt,
        Name = d.Name, Command = d.Command, ItemUid = d.ItemUid,
        Description = string.IsNullOrEmpty(d.Description) ? null : d.Description,
        Group = string.IsNullOrEmpty(d.Group) ? null : d.Group,
    };

    /// <summary>
    /// A false result keeps the schema version where it was, so the pass runs again on the next
    /// open.
    /// </summary>
    private bool UpgradeLegacyPasswordHashes()
    {
        // Returns success or failure instead of swallowing the batch: a failed pass must not advance
        // the schema version, so the upgrade is retried the next time this database is opened.
        List<(int Id, string Hash)> legacy;
        try
        {
            legacy = _sql.Query("SELECT id, password_hash FROM users")
                .Select(r => (Id: r.GetInt32("id"), Hash: r.IsNull("password_hash") ? "" : r.GetString("password_hash")))
                .Where(r => AuthService.IsUnwrappedLegacyHash(r.Hash))
                .ToList();
        }
        catch (Exception ex)
        {
            AppLog.Write("users",
                $"Legacy account password upgrade could not read the users table: {ex.Message}. " +
                "Schema version NOT advanced; the upgrade is retried the next time this database is opened.");
            return false;
        }

        var failures = 0;
        foreach (var row in legacy)
        {
            try
            {
                // A zero row count counts as a failure because that account would keep an
                // unstretched hash and could not sign in.
                if (_sql.Execute("UPDATE users SET password_hash=$h WHERE id=$id",
                        new SqlArg("$h", AuthService.WrapLegacyHash(row.Hash)), new SqlArg("$id", row.Id)) == 0)
                {
                    failures++;
                    AppLog.Write("users", $"Legacy account password upgrade: user id {row.Id} was not rewritten (no row matched).");
                }
            }
            catch (Exception ex)
            {
                failures++;
                AppLog.Write("users", $"Legacy account password upgrade failed for user id {row.Id}: {ex.Message}");
            }
        }

        if (failures > 0)
        {
            AppLog.Write("users",
                $"Legacy account password upgrade incomplete: {failures} of {legacy.Count} account(s) still hold an " +
                "unstretched hash and therefore cannot sign in. Schema version NOT advanced; the upgrade is retried " +
                "the next time this database is opened. If this keeps repeating, check that the application's " +
                "database role holds UPDATE on the users table.");
            return false;
        }
        // Returns true also when no legacy hashes were found.
        if (legacy.Count > 0)
            AppLog.Write("users", $"Stretched {legacy.Count} legacy account password hash(es) in place.");
        return true;
    }

    /// <summary>
    /// Seals plaintext client/credential passwords left by older versions. With the vault enabled this
    /// needs the held vault key; with the vault off, only a local database is resealed.
    /// </summary>
    private void EncryptLegacyPasswords()
    {
        var meta = GetMetaValues("vault.enabled", "vault.salt", "vault.verifier");
        byte[]? key = null;
        // With the vault enabled and no held key the method returns at once, leaving plaintext
        // untouched rather than sealing it in another form.
        if (meta.GetValueOrDefault("vault.enabled") == "1")
        {
            key = VaultService.HeldKeyFor(meta);
            if (key == null) return;
        }
        else if (_sql.IsCloud) return;

        try    // the key-wiping finally must cover every path out of the loop below
        {
            foreach (var table in new[] { "clients", "credentials" })
            {
                foreach (var r in _sql.Query(
                    $"SELECT id, item_uid, password FROM {table} WHERE password IS NOT NULL AND password <> ''"))
                {
                    var pw = r.GetString("password");
                    // Already sealed values are skipped, so running this again is harmless.
                    if (CryptoService.IsProtected(pw)) continue;
                    // A null item_uid becomes an empty uid in the SecretRef, and the same value
                    // has to be used when unsealing.
                    var uid = r.IsNull("item_uid") ? "" : r.GetString("item_uid");
                    _sql.Execute($"UPDATE {table} SET password=$p WHERE id=$id",
                        new SqlArg("$p", SealLegacyPassword(key, pw, new SecretRef(table, uid))),
                        new SqlArg("$id", r.GetInt32("id")));
                }
            }
        }
        finally { if (key != null) CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Whether any unsealed plaintext password remains.</summary>
    private bool HasUnsealedLegacyPasswords()
    {
        foreach (var table in new[] { "clients", "credentials" })
            foreach (var r in _sql.Query(
                $"SELECT password FROM {table} WHERE password IS NOT NULL AND password <> ''"))
                if (!CryptoService.IsProtected(r.GetString("password"))) return true;
        return false;
    }
}
