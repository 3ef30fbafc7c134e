/*
 * Gathers, rewrites and re-keys stored secrets across three backends: a _pam source, a cloud
 * catalog, and a SQL executor (local SQLite or PostgreSQL). Each secret is addressed by a table
 * key, either a bare table name or "table#slot". GetAllSecrets produces these keys, and
 * SetSecretUnguarded and the cloud re-key payloads map them back to columns. In cloud mode,
 * single-secret writes are refused; vault changes go as one request through RekeyCloudVault,
 * EnableCloudVault or PostVaultSeal. The file also holds schema checks for column migration,
 * client listing and insertion, and helpers for transactions, backup and id or uid lookup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TerminalManager.Models;

namespace TerminalManager.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns every stored secret cell, each tagged with a table key, row id, item uid and
        /// stored value. When _pam is set the list is empty. In cloud mode entries come from the
        /// catalog and include only values marked encrypted or reported by CryptoService as
        /// master-key protected. In SQL mode every non-empty value is returned, whatever its form.
        /// </summary>
        public List<StoredSecret> GetAllSecrets()
        {
            if (_pam is not null) return new List<StoredSecret>();
            if (_cloud is not null)
            {
                var cat = CloudCatalog();
                var list = new List<StoredSecret>();
                foreach (var d in cat.Connections ?? new List<BraromexCloudConnectionDto>())
                {
                    // A client password counts only when it is marked encrypted, is non-empty and
                    // sits in the "clients" slot. Its uid is SecretUid, while the key fields below
                    // use ItemUid.
                    if (d.PasswordState == "encrypted" && !string.IsNullOrEmpty(d.Password) && d.SecretSlot == "clients") list.Add(new("clients", d.Id, d.SecretUid, d.Password!));
                    if (CryptoService.IsMasterKeyProtected(d.SshKey)) list.Add(new("clients#sshkey", d.Id, d.ItemUid, d.SshKey!));
                    if (CryptoService.IsMasterKeyProtected(d.SshKeyPassphrase)) list.Add(new("clients#keypass", d.Id, d.ItemUid, d.SshKeyPassphrase!));
                }
                foreach (var d in cat.Credentials ?? new List<BraromexCloudCredentialDto>())
                {
                    if (d.PasswordState == "encrypted" && !string.IsNullOrEmpty(d.Password)) list.Add(new("credentials", d.Id, d.ItemUid, d.Password!));
                    if (CryptoService.IsMasterKeyProtected(d.TotpSecret)) list.Add(new("credentials#totp", d.Id, d.ItemUid, d.TotpSecret!));
                    if (CryptoService.IsMasterKeyProtected(d.PrivateKey)) list.Add(new("credentials#privkey", d.Id, d.ItemUid, d.PrivateKey!));
                    if (CryptoService.IsMasterKeyProtected(d.KeyPassphrase)) list.Add(new("credentials#keypass", d.Id, d.ItemUid, d.KeyPassphrase!));
                }
                return list;
            }
            // SQL path: one query per secret column. The keys match the slots SetSecretUnguarded
            // maps back, so "clients#sshkey" round-trips to the ssh_key column.
            var rows = new List<StoredSecret>();
            // The table name is interpolated from this fixed two-item array, so only the clients
            // and credentials password columns are read here.
            foreach (var t in new[] { "clients", "credentials" })
                foreach (var r in _sql.Query($"SELECT id, item_uid, password FROM {t} WHERE password IS NOT NULL AND password <> ''"))
                    rows.Add(new(t, r.GetInt32("id"), r.GetString("item_uid"), r.GetString("password")));
            foreach (var r in _sql.Query("SELECT id, item_uid, totp_secret FROM credentials WHERE totp_secret IS NOT NULL AND totp_secret <> ''"))
                rows.Add(new("credentials#totp", r.GetInt32("id"), r.GetString("item_uid"), r.GetString("totp_secret")));
            foreach (var r in _sql.Query("SELECT id, item_uid, ssh_key_passphrase FROM clients WHERE ssh_key_passphrase IS NOT NULL AND ssh_key_passphrase <> ''"))
                rows.Add(new("clients#keypass", r.GetInt32("id"), r.GetString("item_uid"), r.GetString("ssh_key_passphrase")));
            foreach (var r in _sql.Query("SELECT id, item_uid, ssh_key FROM clients WHERE ssh_key IS NOT NULL AND ssh_key <> ''"))
                rows.Add(new("clients#sshkey", r.GetInt32("id"), r.GetString("item_uid"), r.GetString("ssh_key")));
            foreach (var r in _sql.Query("SELECT id, item_uid, private_key FROM credentials WHERE private_key IS NOT NULL AND private_key <> ''"))
                rows.Add(new("credentials#privkey", r.GetInt32("id"), r.GetString("item_uid"), r.GetString("private_key")));
            foreach (var r in _sql.Query("SELECT id, item_uid, key_passphrase FROM credentials WHERE key_passphrase IS NOT NULL AND key_passphrase <> ''"))
                rows.Add(new("credentials#keypass", r.GetInt32("id"), r.GetString("item_uid"), r.GetString("key_passphrase")));
            // AI keys read the uid column instead of item_uid, and their key is the bare "ai_keys"
            // with no slot.
            foreach (var r in _sql.Query("SELECT id, uid, key_ciphertext FROM ai_keys "
                + "WHERE key_ciphertext IS NOT NULL AND key_ciphertext <> ''"))
                rows.Add(new("ai_keys", r.GetInt32("id"), r.GetString("uid"), r.GetString("key_ciphertext")));
            return rows;
        }

        /// <summary>
        /// Fills 16 bytes from the cryptographic random generator and renders them as lowercase
        /// hex, giving a 32-character identifier.
        /// </summary>
        public static string NewItemUid()
        {
            var b = new byte[16];
            System.Security.Cryptography.RandomNumberGenerator.Fill(b);
            return Convert.ToHexString(b).ToLowerInvariant();
        }

        /// <summary>
        /// Overwrites a secret unconditionally. The write runs only through PgServerOrNothing, with
        /// MasterPasswordOffline as its first argument.
        /// </summary>
        public void SetSecret(string table, int id, string value)
            => PgServerOrNothing(MasterPasswordOffline, () => SetSecretUnguarded(table, id, value));

        /// <summary>
        /// Compare-and-swap form that returns true only when exactly one row still held the
        /// expected value and was updated. A null expected value is rejected up front, because null
        /// would select the unconditional update path.
        /// </summary>
        internal bool SetSecretIfUnchanged(string table, int id, string expected, string value)
        {
            ArgumentNullException.ThrowIfNull(expected);
            return PgServerOrNothing(MasterPasswordOffline, () => SetSecretUnguarded(table, id, value, expected) == 1);
        }

        /// <summary>
        /// Resolves the table key to a table and column, runs an UPDATE and returns the affected
        /// row count. For example, "credentials#privkey" splits at '#' into table "credentials" and
        /// slot "privkey", giving column private_key. A bare "clients" keeps the default password
        /// column. An unknown slot or table throws ArgumentException, and cloud mode throws
        /// NotSupportedException.
        /// </summary>
        private int SetSecretUnguarded(string table, int id, string value, string? expected = null)
        {
            // ai_keys is handled before slot parsing because its column is key_ciphertext, not
            // password.
            if (table == "ai_keys")
            {
                if (_cloud is not null)
                    throw new NotSupportedException("Per-secret writes aren't available in BURSUcloud mode; " +
                        "cloud vault re-keying goes through RekeyCloudVault.");
                return expected is null
                    ? _sql.Execute("UPDATE ai_keys SET key_ciphertext=$p WHERE id=$id",
                        new SqlArg("$p", value), new SqlArg("$id", id))
                    : _sql.Execute("UPDATE ai_keys SET key_ciphertext=$p WHERE id=$id AND key_ciphertext=$old",
                        new SqlArg("$p", value), new SqlArg("$id", id), new SqlArg("$old", expected));
            }
            string col = "password";
            int hash = table.IndexOf('#', System.StringComparison.Ordinal);
            if (hash >= 0)
            {
                string slot = table[(hash + 1)..];
                table = table[..hash];
                col = (table, slot) switch
                {
                    ("credentials", "totp") => "totp_secret",
                    ("credentials", "privkey") => "private_key",
                    ("credentials", "keypass") => "key_passphrase",
                    ("clients", "sshkey") => "ssh_key",
                    ("clients", "keypass") => "ssh_key_passphrase",
                    _ => throw new ArgumentException($"Unknown secret slot '{slot}' on '{table}'", nameof(table)),
                };
            }
            // This check runs after the slot is stripped, so only the two base tables reach the
            // interpolated SQL.
            if (table != "clients" && table != "credentials")
                throw new ArgumentException("Invalid table", nameof(table));
            if (_cloud is not null)
                throw new NotSupportedException("Per-secret writes aren't available in BURSUcloud mode; " +
                    "cloud vault re-keying goes through RekeyCloudVault.");
            // The conditional update also sets updated_at to the current UTC time in round-trip
            // "O" format. The unconditional path leaves updated_at untouched.
            return expected is null
                ? _sql.Execute($"UPDATE {table} SET {col}=$p WHERE id=$id",
                    new SqlArg("$p", value), new SqlArg("$id", id))
                : _sql.Execute($"UPDATE {table} SET {col}=$p, updated_at=$rowVersion WHERE id=$id AND {col}=$old",
                    new SqlArg("$p", value), new SqlArg("$rowVersion", System.DateTime.UtcNow.ToString("O")),
                    new SqlArg("$id", id), new SqlArg("$old", expected));
        }

        /// <summary>
        /// Reports transactions as available only for the plain SQL backend, when neither _cloud
        /// nor _pam is set.
        /// </summary>
        public bool SupportsTransactions => _cloud is null && _pam is null;
        public void RunInTransaction(System.Action body)
        {
            // With no executor, the body still runs, just without a transaction around it.
            if (_sql is null) { body(); return; }
            _sql.RunInTransaction(body);
        }

        public void RunInSerializableTransaction(System.Action body)
        {
            if (_sql is null) { body(); return; }
            _sql.RunInSerializableTransaction(body);
        }

        /// <summary>
        /// Only a LocalSqlExecutor can be copied to a file; any other executor throws.
        /// </summary>
        public void BackupDatabaseTo(string destinationPath)
        {
            if (_sql is not LocalSqlExecutor local)
                throw new NotSupportedException("Database file export is available only for local SQLite databases.");
            local.BackupTo(destinationPath);
        }

        public void CheckpointAndReleaseWal()
        {
            if (_sql is LocalSqlExecutor local)
                local.CheckpointAndReleasePool();
        }

        /// <summary>
        /// Returns true without doing anything for a non-local executor; otherwise returns the
        /// result of the local compaction.
        /// </summary>
        public bool CompactAfterSecretMove() =>
            _sql is not LocalSqlExecutor local || local.Compact();

        /// <summary>
        /// Sends new vault parameters and every re-encrypted secret to the cloud in one request.
        /// Secrets are grouped by table key into separately named lists, so a key that matches none
        /// of the filters is left out of the payload. Requires cloud mode and a sync state that is
        /// not offline. Afterwards the cloud data is invalidated so later reads reload it.
        /// </summary>
        public void RekeyCloudVault(string saltHex, string kdf, string verifier,
            IEnumerable<(string Table, int Id, string Value)> secrets,
            string? wrapRecovery = null)
        {
            if (_cloud is null) throw new NotSupportedException("RekeyCloudVault is only valid in BURSUcloud mode.");
            if (_sync is not null && _sync.IsOffline)
                throw new InvalidOperationException("Vault re-key is unavailable offline. Reconnect and try again.");
            // Each filter enumerates secrets again, so the sequence passed in must yield the same
            // items on every pass.
            var clients = secrets.Where(s => s.Table == "clients").Select(s => new { id = s.Id, password = s.Value }).ToList();
            var credentials = secrets.Where(s => s.Table == "credentials").Select(s => new { id = s.Id, password = s.Value }).ToList();
            var credentialTotp = secrets.Where(s => s.Table == "credentials#totp").Select(s => new { id = s.Id, totpSecret = s.Value }).ToList();
            var clientKeyPass = secrets.Where(s => s.Table == "clients#keypass").Select(s => new { id = s.Id, sshKeyPassphrase = s.Value }).ToList();
            var clientSshKey = secrets.Where(s => s.Table == "clients#sshkey").Select(s => new { id = s.Id, sshKey = s.Value }).ToList();
            var credentialPrivateKey = secrets.Where(s => s.Table == "credentials#privkey").Select(s => new { id = s.Id, privateKey = s.Value }).ToList();
            var credentialKeyPass = secrets.Where(s => s.Table == "credentials#keypass").Select(s => new { id = s.Id, keyPassphrase = s.Value }).ToList();
            var aiKeys = secrets.Where(s => s.Table == "ai_keys")
                .Select(s => new { id = s.Id, keyCiphertext = s.Value }).ToList();
            // The body carries the salt, KDF, verifier, all eight secret groups and the optional
            // recovery wrap.
            RunSync(() => _cloud.VaultRekeyAsync(_cloudDbId, new { saltHex, kdf, verifier, clients, credentials, credentialTotp, clientKeyPass, clientSshKey, credentialPrivateKey, credentialKeyPass, aiKeys, wrapRecovery }));
            InvalidateCloud();
        }

        /// <summary>
        /// Uses the same checks and grouping as RekeyCloudVault but calls the vault-enable
        /// endpoint. It builds no aiKeys list, so "ai_keys" entries are dropped.
        /// </summary>
        public void EnableCloudVault(string saltHex, string kdf, string verifier,
            IEnumerable<(string Table, int Id, string Value)> secrets,
            string? wrapRecovery = null)
        {
            if (_cloud is null) throw new NotSupportedException("EnableCloudVault is only valid in BURSUcloud mode.");
            if (_sync is not null && _sync.IsOffline)
                throw new InvalidOperationException("Setting the master password is unavailable offline. Reconnect and try again.");
            var clients = secrets.Where(s => s.Table == "clients").Select(s => new { id = s.Id, password = s.Value }).ToList();
            var credentials = secrets.Where(s => s.Table == "credentials").Select(s => new { id = s.Id, password = s.Value }).ToList();
            var credentialTotp = secrets.Where(s => s.Table == "credentials#totp").Select(s => new { id = s.Id, totpSecret = s.Value }).ToList();
            var clientKeyPass = secrets.Where(s => s.Table == "clients#keypass").Select(s => new { id = s.Id, sshKeyPassphrase = s.Value }).ToList();
            var clientSshKey = secrets.Where(s => s.Table == "clients#sshkey").Select(s => new { id = s.Id, sshKey = s.Value }).ToList();
            var credentialPrivateKey = secrets.Where(s => s.Table == "credentials#privkey").Select(s => new { id = s.Id, privateKey = s.Value }).ToList();
            var credentialKeyPass = secrets.Where(s => s.Table == "credentials#keypass").Select(s => new { id = s.Id, keyPassphrase = s.Value }).ToList();
            RunSync(() => _cloud.VaultEnableAsync(_cloudDbId, new { saltHex, kdf, verifier, clients, credentials, credentialTotp, clientKeyPass, clientSshKey, credentialPrivateKey, credentialKeyPass, wrapRecovery }));
            InvalidateCloud();
        }
        /// <summary>
        /// Derives the secret cells from the current cloud catalog through CloudSecretSeal.Cells.
        /// Valid only in cloud mode.
        /// </summary>
        public CloudSecretCells GetCloudSecretCells()
        {
            if (_cloud is null) throw new NotSupportedException("GetCloudSecretCells is only valid in BURSUcloud mode.");
            return CloudSecretSeal.Cells(CloudCatalog());
        }

        /// <summary>
        /// Posts a body built by the caller to the vault seal call and returns its string result.
        /// Unlike the re-key methods, it does not invalidate the cloud data here.
        /// </summary>
        public string? PostVaultSeal(object body)
        {
            if (_cloud is null) throw new NotSupportedException("PostVaultSeal is only valid in BURSUcloud mode.");
            if (_sync is not null && _sync.IsOffline)
                throw new InvalidOperationException("Moving passwords under the master password is unavailable offline. Reconnect and try again.");
            return RunSync(() => _cloud.VaultSealAsync(_cloudDbId, body));
        }


        /// <summary>
        /// Adds a column only if it is absent. If ALTER TABLE fails but the column now exists, for
        /// instance because it appeared between the check and the ALTER, the error is swallowed.
        /// Otherwise the original exception is rethrown.
        /// </summary>
        private void AddMissingColumn(string table, string column, string definition)
        {
            if (ColumnExists(table, column)) return;
            try
            {
                _sql.Execute($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
            }
            catch
            {
                if (!ColumnExists(table, column)) throw;
            }
        }
        /// <summary>
        /// True only when every listed column and the user_groups table exist; any missing one
        /// gives false.
        /// </summary>
        private bool SchemaHasCurrentColumns()
        {
            return ColumnExists("users", "ai_enabled")
                && ColumnExists("credentials", "comment")
                && TableExists("user_groups")
                && ColumnExists("clients", "last_connected_by")
                && ColumnExists("clients", "last_connected_by_at")
                && ColumnExists("clients", "link_agent_id")
                && ColumnExists("clients", "os")
                && ColumnExists("cred_folders", "color");
        }
        private bool ColumnExists(string table, string column)
        {
            if (_sql.Dialect == SqlDialect.PostgreSql)
            {
                return _sql.Scalar(@"
    SELECT 1
    FROM information_schema.columns
    WHERE table_schema = current_schema()
      AND table_name = $table
      AND column_name = $column
    LIMIT 1",
                    new("$table", table), new("$column", column)) is not null;
            }
            return _sql.Query("PRAGMA table_info(" + table + ")").Any(row =>
                string.Equals(row.GetString("name"), column, StringComparison.OrdinalIgnoreCase));
        }

        public List<Client> GetAll()
        {
            // With _pam set, returns PAM clients. In cloud mode, maps each catalog connection
            // through CloudToClient, computing the reveal right once, and takes ServerCanEdit from
            // the catalog's edit rights. In SQL mode, reads every client row sorted by group, then
            // name.
            if (_pam is not null) return PamClients();
            if (_cloud is not null)
            {
                var canReveal = CloudCanReveal();
                var cat = CloudCatalog();
                return (cat.Connections ?? new List<BraromexCloudConnectionDto>())
                    .Select(d =>
                    {
                        var c = CloudToClient(d, canReveal);
                        c.ServerCanEdit = cat.EditRightOf(d.Id, d.CanEdit);
                        return c;
                    })
                    .ToList();
            }
            return _sql.Query(@"
    SELECT id, name, type, host, port, username, password, group_name, notes,
           created_at, credential_id, is_favorite, tags, last_connected_at, last_connected_by, last_connected_by_at,
           ssh_auth_method, ssh_private_key_path, ssh_key_passphrase,
           ssh_keepalive_seconds, ssh_connect_timeout_seconds, ssh_jump_host_id,
           ssh_is_jump_host, terminal_right_click_mode, link_agent_id,
           rdp_options, protocol_options, item_uid, created_by, created_by_label, ssh_key, updated_at,
           os, os_manual, icon, icon_color
    FROM clients
    ORDER BY group_name, name").Select(ReadClient).ToList();
        }

        /// <summary>
        /// Validates secrets before any write, assigns a fresh uid when none is set, then stores
        /// the client in the cloud or through SQL. In SQL mode the new id comes from RETURNING id,
        /// converted with the invariant culture. MarksEdited is cleared on both paths.
        /// </summary>
        public void Insert(Client c)
        {
            // The disposable from PgWrite is held until the method returns.
            using var _ = PgWrite();
            // The vault recheck runs before the storability check, and both run before a uid is
            // assigned or any row is written.
            RecheckVaultBeforeSealing(c.Password, c.SshKeyPassphrase, c.SshKey);
            AssertSecretsStorable(c.Password, c.SshKeyPassphrase, c.SshKey);
            if (string.IsNullOrEmpty(c.Uid)) c.Uid = NewItemUid();
            if (_cloud is not null)
            {
                CloudInsertClient(c);
                c.MarksEdited = false;
                return;
            }
            c.MarksEdited = false;
            c.Id = Convert.ToInt32(_sql.Scalar(@"
    INSERT INTO clients (name, type, host, port, username, password, group_name, notes,
                         credential_id, is_favorite, tags, last_connected_at,
                         ssh_auth_method, ssh_private_key_path, ssh_key_passphrase,
                         ssh_keepalive_seconds, ssh_connect_timeout_seconds, ssh_jump_host_id,
                         ssh_is_jump_host, terminal_right_click_mode, link_agent_id,
                         rdp_options, protocol_options, item_uid, created_by, created_by_label, ssh_key,
                         os, os_manual, icon, icon_color)
    VALUES ($name,$type,$host,$port,$username,$password,$group,$notes,
            $credId,$favorite,$tags,$lastConnected,
            $sshAuth,$sshKeyPath,$sshKeyPass,$sshKeepAlive,$sshTimeout,$sshJumpHostId,
            $sshIsJumpHost,$rightClick,$linkAgent,$rdpOptions,$protocolOptions,$itemUid,$createdBy,$createdByLabel,$sshKey,
            $os,$osManual,$icon,$iconColor)
    RETURNING id",
                ClientArgs(c).Concat(OwnerArgs(c.CreatedBy, c.CreatedByName, isInsert: true))
                             .Concat(MarkArgs(c, MarkFields.All)).ToArray())!, System.Globalization.CultureInfo.InvariantCulture);
            // The callback passed here can later replace c.Id with the id the queue reports.
            PgQueueCreate("conn", "clients", c, id => c.Id = id, c.Id);
        }
        /// <summary>
        /// Returns the item uid stored for a row, or the fallback when the row is missing or its
        /// uid is null or empty. Cloud mode reads the in-memory catalog and calls LoadCachedCatalog
        /// only when that cache is null.
        /// </summary>
        private string StoredUid(string table, int id, string fallback)
        {
            if (table != "clients" && table != "credentials")
                throw new ArgumentException("Invalid table", nameof(table));
            if (_cloud is not null)
            {
                var cat = _catalogCache ?? LoadCachedCatalog();
                var stored = table == "clients"
                    ? cat?.Connections?.FirstOrDefault(x => x.Id == id)?.ItemUid
                    : cat?.Credentials?.FirstOrDefault(x => x.Id == id)?.ItemUid;
                return string.IsNullOrEmpty(stored) ? fallback : stored;
            }
            // A row whose uid is null or empty falls through to the fallback.
            foreach (var r in _sql.Query($"SELECT item_uid FROM {table} WHERE id=$id", new SqlArg("$id", id)))
                if (!r.IsNull("item_uid"))
                    {
                        var stored = r.GetString("item_uid");
                        if (!string.IsNullOrEmpty(stored))
                        {
                            return stored;
                        }
                    }
            return fallback;
        }

        /// <summary>
        /// Outside cloud mode, a negative id is looked up through _store.RealIdFor, and a returned
        /// value replaces it. Otherwise the id is returned unchanged; for example, -3 with no
        /// mapping stays -3.
        /// </summary>
        private int PgRealId(string entity, int id)
            => id < 0 && _cloud is null && _store?.RealIdFor(entity, id) is { } real ? real : id;
    }
}
