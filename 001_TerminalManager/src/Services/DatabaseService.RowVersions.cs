using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Npgsql;
using TerminalManager.Models;
using TerminalManager.Services.PamGateway;
using static TerminalManager.Models.ConnectionMarks;

namespace TerminalManager.Services;

/// <summary>Provides data access and persistence for the application's configured databases.</summary>
public partial class DatabaseService
{
    /// <summary>The version a conditional write in the current async flow must match, or null for an unconditional write.</summary>
    private string? BaseRowVersion { get => _baseRowVersion.Value; set => _baseRowVersion.Value = value; }

    public void Update(Client c, bool secretsEdited = true)
    {
        using var attempt = PgWrite();
        c.Id = PgRealId("conn", c.Id);
        ForgetDetectedOsOnNewHost(c);
        if (_cloud != null)
        {
            // A card that drops the stored row's credential link carries no readable password of its own unless the stored secret sits in the client slot.
            var stored = CachedConnDto(c.Id);
            // The credential link is being dropped: the row had a positive credential id and the
            // card now has none.
            var unlinked = stored?.CredentialId > 0 && (c.CredentialId ?? 0) == 0;
            if (unlinked && c.PasswordUnavailable
                && !string.Equals(stored?.SecretSlot, "clients", StringComparison.OrdinalIgnoreCase))
            {
                // Any readable password came from the dropped credential. Clearing it stops that
                // password from being stored into the client row.
                c.Password = null; c.ProtectedPassword = null; c.PasswordUnavailable = false;
            }
            // The vault is checked again only when secrets may change, either through an edit or
            // through the dropped link.
            if (secretsEdited || unlinked) RecheckVaultBeforeSealing(c.Password, c.SshKeyPassphrase, c.SshKey);
            if (!CryptoService.MasterKeyLoaded && (secretsEdited || unlinked))
                AssertSecretsStorable(
                    UnchangedToNull(c.Password, unlinked || stored?.PasswordState != "plain" ? null : stored!.Password),
                    UnchangedToNull(c.SshKeyPassphrase, PlainOrNull(stored?.SshKeyPassphrase)),
                    UnchangedToNull(c.SshKey, PlainOrNull(stored?.SshKey)));
        }
        else if (!CryptoService.MasterKeyLoaded)
            AssertSecretsStorable(ChangedLocalSecrets("clients", c.Id, c.Uid,
                ("password", "clients", c.Password, v => c.ProtectedPassword = v),
                ("ssh_key_passphrase", "clients#keypass", c.SshKeyPassphrase, v => c.ProtectedKeyPassphrase = v),
                ("ssh_key", "clients#sshkey", c.SshKey, v => c.ProtectedSshKey = v)));
        // The uid is settled before ClientArgs seals secrets under it, because every secret slot
        // is keyed by the uid.
        c.Uid = StoredUid("clients", c.Id, c.Uid);
        if (_cloud != null)
        {
            CloudUpdateClient(c);
            // The cloud path returns early, so the mark flags are reset here as well.
            c.MarksEdited = false;
            return;
        }

        var now = DateTime.UtcNow.ToString("O");
        // Both bases are taken before the UPDATE changes updated_at.
        var formBase = PgQueuedBase("clients", c.Id, c.RowVersion);
        var onlineBase = PgOnlineFormBase("clients", c.Id, c.RowVersion);
        // last_connected is left out. MarkConnectedAsync owns those columns, and an edit must not
        // roll back a newer use.
        var args = ClientArgs(c).Where(a => a.Name != "$lastConnected")
            .Concat(OwnerArgs(c.CreatedBy, c.CreatedByName, isInsert: false))
            .Concat(MarkArgs(c, c.MarkFieldsEdited))
            .Append(new SqlArg("$id", c.Id)).Append(new SqlArg("$rowVersion", now))
            .Append(new SqlArg("$baseVersion", BaseRowVersion ?? onlineBase)).ToArray();
        // MarkAssignments adds only the marks this edit touched, each with a leading space and a
        // trailing comma, so the SET list stays valid before updated_at. The WHERE lets the write
        // through when no base is given or the row was never stamped.
        var update = """
                UPDATE clients SET name=$name, type=$type, host=$host, port=$port,
                username=$username, password=$password, group_name=$group, notes=$notes,
                credential_id=$credId, is_favorite=$favorite, tags=$tags,
                ssh_auth_method=$sshAuth, ssh_private_key_path=$sshKeyPath, ssh_key_passphrase=$sshKeyPass,
                ssh_keepalive_seconds=$sshKeepAlive, ssh_connect_timeout_seconds=$sshTimeout,
                ssh_jump_host_id=$sshJumpHostId,
                ssh_is_jump_host=$sshIsJumpHost,
                terminal_right_click_mode=$rightClick, link_agent_id=$linkAgent, rdp_options=$rdpOptions,
                protocol_options=$protocolOptions, created_by=$createdBy, created_by_label=$createdByLabel,
                ssh_key=$sshKey,{MARKS} updated_at=$rowVersion
            WHERE id=$id AND (CAST($baseVersion AS TEXT) IS NULL OR updated_at IS NULL OR updated_at=$baseVersion)
            """.Replace("{MARKS}", MarkAssignments(c.MarkFieldsEdited));
        var n = _sql.Execute(update, args);
        string? takenAt = null;
        if (n == 0 && BaseRowVersion != null)
        {
            // No row matched the version this flow expects. If every sent column already holds the
            // written value, an earlier replay of this edit succeeded and its answer was lost, so
            // that row's version is taken instead of raising a conflict. The conflict's second
            // argument reports whether the row has gone.
            takenAt = VersionIfRowAlreadyAsWritten("clients", c.Id, update, args, ClientSecretColumns(c.Uid))
                      ?? throw new SyncConflictException(CurrentRowVersion("clients", c.Id),
                          !RowExists("clients", c.Id));
        }
        // An online form check that finds no matching row may still be written onto the mirror,
        // without the version condition, when this session writes there outside a transaction. The
        // save is then queued for the server.
        var cutSavedOnMirror = n == 0 && onlineBase != null && PgCutSaveTakenByTheMirror(update, args);
        // The version moved between the form check and the write, so the edit is refused rather
        // than overwriting the other device's change.
        if (n == 0 && onlineBase != null && !cutSavedOnMirror) throw ChangedWhileOpen();
        // A replayed edit keeps the version already stored. Any other write keeps the stamp it has
        // just set.
        c.RowVersion = takenAt ?? now;
        if (PgWriteOnMirror || cutSavedOnMirror)
        {
            // The queued payload is sealed, and formBase was resolved before the write, so the
            // replay is checked against the version the form was opened on.
            PgQueueUpdate("conn", c.Id, JsonSerializer.Serialize(SealedForOutbox(c)), formBase, cutSavedOnMirror, c);
        }
        else PgMirrorFollowsOnlineWrite();
        c.MarksEdited = false;
    }

    /// <summary>Clears a detected OS when an edit moves the connection to another host, unless the user picked the OS in this edit.</summary>
    private void ForgetDetectedOsOnNewHost(Client c)
    {
        // A new row (id 0) has no stored host to compare against.
        if (_pam != null || c.Id == 0) return;
        // A mark gesture in flight means the user already chose the OS: the rule erases detections, never choices.
        var markGestureInFlight = (c.MarkFieldsEdited & (MarkFields.Os | MarkFields.OsManual)) != 0;
        if (markGestureInFlight) return;
        string? storedHost, storedType, storedOs;
        bool storedFlag;
        if (_cloud != null)
        {
            var stored = CachedConnDto(c.Id);
            if (stored == null) return;
            storedHost = stored.Host; storedType = stored.Type; storedOs = stored.Os; storedFlag = stored.OsManual == true;
        }
        else
        {
            SqlRow? row = null;
            // Only the first row is read. Any failure other than a network error skips the rule
            // instead of failing the save.
            try { foreach (var r in _sql.Query("SELECT host, type, os, os_manual FROM clients WHERE id=$id", new SqlArg("$id", c.Id))) { row = r; break; } }
            catch (Exception ex) when (!SyncEngine.IsNetworkError(ex)) { return; }   // a network error propagates rather than reading as an empty row
            if (row == null) return;
            storedHost = row.IsNull("host") ? null : row.GetString("host");
            storedType = row.IsNull("type") ? null : row.GetString("type");
            storedOs = row.IsNull("os") ? null : row.GetString("os");
            storedFlag = !row.IsNull("os_manual") && row.GetInt32("os_manual") != 0;
        }
        if (!HostChangeClearsOs(markGestureInFlight, storedOs, storedFlag, storedType, c.Type, storedHost, c.Host))
            return;
        c.Os = null;
        // A local UPDATE writes only the flagged marks. Without the flag the old OS would stay in
        // the row.
        if (_cloud == null) c.MarkFieldsEdited |= MarkFields.Os;   // local: write the NULL explicitly
    }

    /// <summary>The <c>updated_at</c> an online write must match: the form's own version, checked against the server's current one before writing.</summary>
    private string? PgOnlineFormBase(string table, int id, string form)
    {
        // A null result means no online version check: there is no primary, the write goes to the
        // mirror, or this flow already carries its own base.
        if (_pgPrimary == null || PgWriteOnMirror || BaseRowVersion != null) return null;
        var baseAt = CurrentRowVersion(table, id);
        if (baseAt == null) return null;
        // Example: a form stamped at one time against a server row stamped later refuses the save
        // before anything is written.
        if (!string.Equals(form, baseAt, StringComparison.Ordinal))
            throw ChangedWhileOpen();
        return form;
    }

    /// <summary>The <c>updated_at</c> a queued save is made against, resolved at queue time.</summary>
    private string? PgQueuedBase(string table, int id, string form)
    {
        if (_pgPrimary == null || BaseRowVersion != null) return null;
        // On the mirror the server's version is unknown at queue time, so an unstamped form must
        // still detect a stamp the row already carries.
        if (PgWriteOnMirror) return PgFormBase(table, id, form);
        if (!string.IsNullOrEmpty(form)) return form;
        return PgNoVersionBase(id);
    }

    /// <summary>An unstamped form's base: a stamp already present on the row is a concurrent edit to detect.</summary>
    private string PgFormBase(string table, int id, string form)
    {
        if (!string.IsNullOrEmpty(form)) return form;
        // The form has no stamp but the row does, so someone stamped the row after the form was
        // loaded.
        if (CurrentRowVersion(table, id) != null) return UnknownBase;
        return PgNoVersionBase(id);
    }

    /// <summary>The base for an absent stamp, or none for a row id that is not a real one.</summary>
    private static string? PgNoVersionBase(int id)
    {
        // An id of zero or below is not a server row and has nothing to bind to.
        if (id <= 0) return null;
        return NoVersionBase;
    }

    /// <summary>The <c>updated_at</c> a queued delete is bound to, resolved at capture.</summary>
    private string? PgQueuedDeleteBase(string table, int id)
    {
        if (_pgPrimary == null || BaseRowVersion != null) return null;
        return CurrentRowVersion(table, id) ?? PgNoVersionBase(id);
    }

    /// <summary>Writes a save that failed its version check straight onto the mirror, unconditioned, when this session writes on the mirror outside a transaction.</summary>
    private bool PgCutSaveTakenByTheMirror(string update, SqlArg[] args)
    {
        // Only a failover executor outside a transaction on this thread may write straight onto
        // the mirror.
        if (!PgWriteOnMirror || _sql is not FailoverSqlExecutor { InTransactionOnThisThread: false }) return false;
        var mirror = PgMirrorSql(false);
        if (mirror == null) return false;
        // Nulling $baseVersion turns the WHERE into an unconditional write.
        mirror.Execute(update, args.Select(a => a.Name == "$baseVersion" ? new SqlArg("$baseVersion", null) : a).ToArray());
        return true;
    }

    /// <summary>Remembers a queued card save until its answer is known, so a replay that wrote can hand its version back to the open model.</summary>
    private void PgOwnSaveQueued(string entity, int rowId, string payload, object? model, string stamp)
    {
        if (_pgPrimary == null || rowId <= 0) return;
        // A missing model or stamp removes any pending entry, so an older save cannot later push
        // its version onto the model.
        lock (_pgQueuedSaves) { if (model == null || string.IsNullOrEmpty(stamp)) _pgQueuedSaves.Remove((entity, rowId)); else _pgQueuedSaves[(entity, rowId)] = (new WeakReference<object>(model), stamp, payload); }
    }
    private void PgOwnSaveLanded(string entity, OutboxOp op, string? written)
    {
        lock (_pgQueuedSaves)
            if (_pgQueuedSaves.TryGetValue((entity, op.EntityId), out var p) && string.Equals(p.Payload, op.PayloadJson, StringComparison.Ordinal))
            {
                _pgQueuedSaves.Remove((entity, op.EntityId));
                // The version is handed back only if the model is still at the stamp it was queued
                // with. A model edited since keeps its newer version.
                if (!string.IsNullOrEmpty(written) && p.Model.TryGetTarget(out var model) && string.Equals(RowVersionOf(model), p.Stamp, StringComparison.Ordinal))
                    SetRowVersion(model, written);
            }
    }
    private void PgOwnSaveForgotten(string entity, OutboxOp op)
    { lock (_pgQueuedSaves) if (_pgQueuedSaves.TryGetValue((entity, op.EntityId), out var p) && string.Equals(p.Payload, op.PayloadJson, StringComparison.Ordinal)) _pgQueuedSaves.Remove((entity, op.EntityId)); }

    private static InvalidOperationException ChangedWhileOpen() =>
        new("This item was changed on another device while you had it open. Your change was not saved -- reload it and apply your edit again.");

    /// <summary>The row's <c>updated_at</c>, or null for one that does not exist or was never stamped.</summary>
    private string? CurrentRowVersion(string table, int id)
    {
        try
        {
            foreach (var row in _sql.Query($"SELECT updated_at FROM {table} WHERE id=$id", new SqlArg("$id", id)))
                return row.IsNull("updated_at") ? null : row.GetString("updated_at");
        }
        catch { }
        return null;
    }

    /// <summary>Whether the row still exists; an unreachable count is treated as "still there".</summary>
    private bool RowExists(string table, int id)
    {
        try
        {
            // The id is an int, so putting it straight into the SQL text stays numeric.
            return GetScalarInt64($"SELECT COUNT(*) FROM {table} WHERE id={id}") > 0;
        }
        catch { return true; }
    }

    /// <summary>The row's version when every column this write sent is already stored as written — a replayed edit whose answer was lost. Secret columns named in <paramref name="secrets"/> are compared by the secret they hold rather than by their sealed bytes.</summary>
    private string? VersionIfRowAlreadyAsWritten(string table, int id, string updateSql, SqlArg[] args,
        IReadOnlyDictionary<string, SecretRef>? secrets = null)
    {
        var set = UpdateSetList.Match(updateSql);
        if (!set.Success) return null;
        var checks = new List<string>();
        var secretChecks = new List<(string Column, object? Value, SecretRef Reference)>();
        var params_ = new Dictionary<string, SqlArg>(StringComparer.Ordinal) { ["$id"] = new("$id", id) };
        foreach (var raw in set.Groups["items"].Value.Split(','))
        {
            var assign = UpdateSetItem.Match(raw);
            // A SET item the pattern cannot read makes the whole check give up. Only an exact
            // match proves the edit landed.
            if (!assign.Success) return null;
            var column = assign.Groups["column"].Value;
            // updated_at carries the new stamp, which can never match the old one.
            if (column == "updated_at") continue;
            var param = assign.Groups["arg"].Value;
            var index = Array.FindIndex(args, a => a.Name == param);
            if (index < 0) return null;
            if (secrets != null && secrets.TryGetValue(column, out var reference))
            {
                secretChecks.Add((column, args[index].Value, reference));
                continue;
            }
            // IS NOT DISTINCT FROM treats NULL as equal to NULL, and casting to text compares
            // values of mixed types.
            checks.Add($"CAST({column} AS TEXT) IS NOT DISTINCT FROM CAST({param} AS TEXT)");
            params_[param] = args[index];
        }
        // With only secrets or stamps to compare, nothing narrows the match, so no version is
        // claimed.
        if (checks.Count == 0) return null;
        var read = $"SELECT updated_at{string.Concat(secretChecks.Select(c => ", " + c.Column))} FROM {table}"
                 + $" WHERE id=$id AND {string.Join(" AND ", checks)}";
        foreach (var row in _sql.Query(read, params_.Values.ToArray()))
        {
            // An unstamped row cannot hand back a version.
            if (row.IsNull("updated_at")) return null;
            foreach (var (column, written, reference) in secretChecks)
            {
                // A secret bound as anything other than a string cannot be compared as text.
                if (written != null && written is not string) return null;
                if (!SameSecret(row.IsNull(column) ? null : row.GetString(column), (string?)written, reference))
                    return null;
            }
            AppLog.Write("sync", $"{table} {id}: the replayed edit is already stored (its answer was lost) — no conflict");
            return row.GetString("updated_at");
        }
        return null;
    }

    /// <summary>Whether a stored secret column and the value this write sealed name the same secret, unsealing both under <paramref name="reference"/> only when their bytes differ.</summary>
    internal static bool SameSecret(string? stored, string? written, in SecretRef reference)
    {
        // A missing value matches only another missing value.
        if (stored == null || written == null) return stored == null && written == null;
        if (SameText(stored, written)) return true;   // the identical write: nothing to resolve, nothing to unwrap
        // A stored form weaker than the written one is a different secret.
        if (SecretFormRank(stored) < SecretFormRank(written)) return false;
        // A value that will not unseal under this slot counts as a different secret.
        if (!CryptoService.TryUnprotect(stored, in reference, out var storedText) || storedText == null) return false;
        if (!CryptoService.TryUnprotect(written, in reference, out var writtenText) || writtenText == null) return false;
        return SameText(storedText, writtenText);
    }

    /// <summary>Compares the UTF-8 encodings of both texts in fixed time and wipes the buffers afterwards.</summary>
    private static bool SameText(string one, string other)
    {
        var a = Encoding.UTF8.GetBytes(one);
        var b = Encoding.UTF8.GetBytes(other);
        try { return CryptographicOperations.FixedTimeEquals(a, b); }
        finally { CryptographicOperations.ZeroMemory(a); CryptographicOperations.ZeroMemory(b); }
    }

    /// <summary>The stored form's strength: bound format 2, other protected forms 1, anything else 0.</summary>
    private static int SecretFormRank(string value) =>
        CryptoService.IsBoundFormat(value) ? 2 : CryptoService.IsProtected(value) ? 1 : 0;

    /// <summary>The secret slots of a client row's columns, keyed by the row's uid.</summary>
    private static Dictionary<string, SecretRef> ClientSecretColumns(string uid) => new(StringComparer.Ordinal)
    {
        ["password"] = new("clients", uid),
        ["ssh_key_passphrase"] = new("clients#keypass", uid),
        ["ssh_key"] = new("clients#sshkey", uid),
    };

    /// <summary>The secret slots of a credential row's columns, keyed by the row's uid.</summary>
    private static Dictionary<string, SecretRef> CredentialSecretColumns(string uid) => new(StringComparer.Ordinal)
    {
        ["password"] = new("credentials", uid),
        ["totp_secret"] = new("credentials#totp", uid),
        ["private_key"] = new("credentials#privkey", uid),
        ["key_passphrase"] = new("credentials#keypass", uid),
    };

    public void Delete(int id)
    {
        using var attempt = PgWrite();
        id = PgRealId("conn", id);
        if (_cloud != null) { CloudDeleteClient(id); return; }
        // The base is read before the DELETE, because afterwards the row and its stamp are gone.
        var baseAt = PgQueuedDeleteBase("clients", id);
        // A delete bound to a version another edit has moved is a conflict; with no version it deletes unconditioned.
        if (_sql.Execute("DELETE FROM clients WHERE id=$id AND (CAST($baseVersion AS TEXT) IS NULL OR updated_at IS NULL OR updated_at=$baseVersion)", new SqlArg("$id", id), new("$baseVersion", BaseRowVersion)) == 0
            && BaseRowVersion != null && RowExists("clients", id))
            throw new SyncConflictException(CurrentRowVersion("clients", id), false);
        // The delete is queued with the captured base, so a replay detects edits made since.
        PgQueueDelete("conn", id, baseAt);
    }

    /// <summary>Records that the signed-in account opened a connection, returning when and by whom it was last used, or null when nothing was recorded.</summary>
    public async Task<ConnectionUse?> MarkConnectedAsync(int id)
    {
        // A _pam session records nothing and returns null.
        if (_pam != null) return null;
        try
        {
            if (_cloud != null)
            {
                var result = await _cloud.MarkConnectedAsync(_cloudDbId, id).ConfigureAwait(false);
                var at = ParseDate(result.LastConnectedAt);
                var instant = at.HasValue ? LastUsedText.AsUtc(at.Value) : (DateTime?)null;
                bool held = false, wrote = false;
                if (instant.HasValue)
                {
                    // held reports whether the cached catalog took the new use. wrote is never set
                    // here, so the flag is true only when the cache did not hold it.
                    MutateCachedCatalogIfLoaded(c => c.UpsertConn(result, instant.Value, w => held = w));
                }
                return instant is { } stamp ? new ConnectionUse(stamp, result.LastConnectedBy, !held || wrote) : null;
            }
            var now = DateTime.UtcNow;
            // The account name is recorded only for a database other users share.
            var by = _sql.IsCloud ? AuthService.CurrentUser?.Username : null;
            // PG → FailoverSqlExecutor blocks on a reachability handshake; never run that on the UI thread.
            var use = _sql.IsCloud
                ? await Task.Run(() => RecordConnectInDatabase(id, now, by)).ConfigureAwait(false)
                : RecordConnectInDatabase(id, now, by);
            return use;
        }
        catch (Exception ex)
        {
            // A failure to record a use is logged and reported as nothing recorded, so opening the
            // connection still goes ahead.
            AppLog.Write("db", $"MarkConnected {id} failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The stamped write, made only when the server can take it.</summary>
    private ConnectionUse? RecordConnectInDatabase(int id, DateTime now, string? by) =>
        PgServerOrNothing(LastUsedNotRecorded, () => RecordConnectInDatabaseUnguarded(id, now, by));

    private ConnectionUse? RecordConnectInDatabaseUnguarded(int id, DateTime now, string? by)
    {
        // last_connected_at and last_connected_by_at get the same instant.
        _sql.Execute("UPDATE clients SET last_connected_at=$at, last_connected_by=$by, last_connected_by_at=$at WHERE id=$id",
            new SqlArg("$id", id), new SqlArg("$at", now.ToString("O")),
            new SqlArg("$by", string.IsNullOrWhiteSpace(by) ? null : by));
        // The returned use matches what was written, with a blank name stored and returned as
        // null.
        return new ConnectionUse(now, string.IsNullOrWhiteSpace(by) ? null : by, true);
    }

    /// <summary>The bound values of a client row's columns, with each secret sealed under its own slot.</summary>
    private static SqlArg[] ClientArgs(Client c) =>
    [
        new("$name", c.Name), new("$type", c.Type), new("$host", c.Host),
        new("$port", c.Port), new("$username", c.Username),
        new("$password", PasswordDbValue(c.Password, c.ProtectedPassword, c.PasswordUnavailable, new("clients", c.Uid))),
        new("$group", c.Group), new("$notes", c.Notes), new("$credId", c.CredentialId), new("$favorite", c.IsFavorite ? 1 : 0), new("$tags", c.Tags),
        new("$lastConnected", c.LastConnectedAt.HasValue ? c.LastConnectedAt.Value.ToString("O") : null),
        new("$sshAuth", string.IsNullOrWhiteSpace(c.SshAuthMethod) ? null : c.SshAuthMethod),
        new("$sshKeyPath", string.IsNullOrWhiteSpace(c.SshPrivateKeyPath) ? null : c.SshPrivateKeyPath),
        new("$sshKeyPass", PasswordDbValue(c.SshKeyPassphrase, c.ProtectedKeyPassphrase, c.KeyPassphraseUnavailable, new("clients#keypass", c.Uid))),
        new("$sshKey", PasswordDbValue(c.SshKey, c.ProtectedSshKey, c.SshKeyUnavailable, new("clients#sshkey", c.Uid))),
        new("$itemUid", c.Uid),
        new("$sshKeepAlive", c.SshKeepAliveSeconds), new("$sshTimeout", c.SshConnectTimeoutSeconds),
        new("$sshJumpHostId", c.SshJumpHostId),
        new("$sshIsJumpHost", c.SshIsJumpHost ? 1 : 0),
        new("$rightClick", string.IsNullOrWhiteSpace(c.TerminalRightClickMode) ? "copy" : c.TerminalRightClickMode),
        new("$linkAgent", string.IsNullOrWhiteSpace(c.LinkAgentId) ? null : c.LinkAgentId),
        new("$rdpOptions", JsonSerializer.Serialize(c.Rdp ?? new RdpOptions())),
        new("$protocolOptions", JsonSerializer.Serialize(c.Protocol ?? new ProtocolOptions())),
    ];

    /// <summary>Whether a value is set but outside the known lists.</summary>
    private static bool HoldsUnknownOs(string? os) => !string.IsNullOrEmpty(os) && !IsOs(os);
    private static bool HoldsUnknownColor(string? color) => !string.IsNullOrEmpty(color) && !IsColor(color);

    private static SqlArg[] MarkArgs(Client c, MarkFields fields)
    {
        var m = c.Marks;
        // The capacity of four matches the four mark fields.
        var args = new List<SqlArg>(4);
        if (fields.HasFlag(MarkFields.Os)) args.Add(new("$os", m.Os));
        if (fields.HasFlag(MarkFields.OsManual)) args.Add(new("$osManual", m.OsManual ? 1 : 0));
        if (fields.HasFlag(MarkFields.Icon)) args.Add(new("$icon", m.Icon));
        if (fields.HasFlag(MarkFields.IconColor)) args.Add(new("$iconColor", m.IconColor));
        return args.ToArray();
    }

    /// <summary>The SET fragment carrying exactly the fields <see cref="MarkArgs"/> binds.</summary>
    private static string MarkAssignments(MarkFields fields) =>
        (fields.HasFlag(MarkFields.Os) ? " os=$os," : "")
        + (fields.HasFlag(MarkFields.OsManual) ? " os_manual=$osManual," : "")
        + (fields.HasFlag(MarkFields.Icon) ? " icon=$icon," : "")
        + (fields.HasFlag(MarkFields.IconColor) ? " icon_color=$iconColor," : "");

    /// <summary>The owner columns of a write; only an insert outside a queued replay falls back to the signed-in account.</summary>
    private static SqlArg[] OwnerArgs(int? createdBy, string? createdByName, bool isInsert) =>
        ResolveOwner(createdBy, createdByName, isInsert && !_replayingQueuedOp.Value ? AuthService.CurrentUser : null) is var (by, label)
            ? [new SqlArg("$createdBy", by), new SqlArg("$createdByLabel", label)] : [];

    /// <summary>The given owner id wins, then the given name, then the signed-in account; a non-positive id and a blank label become null.</summary>
    internal static (int? By, string? Label) ResolveOwner(int? createdBy, string? createdByName, AppUser? signedIn)
    {
        // Example: createdBy 0 with a signed-in id of 7 gives 0, which then becomes null. Only a
        // null id falls back to the account.
        var by = createdBy ?? signedIn?.Id;
        var label = createdByName ?? signedIn?.Username;
        // A label of spaces becomes null, the same as a missing one.
        return (by is > 0 ? by : null, string.IsNullOrWhiteSpace(label) ? null : label);
    }
}
