using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// Data layer. Talks to the database entirely through <see cref="ISqlExecutor"/> (the
/// dialect-aware wrapper around Npgsql/PostgreSQL). Parameters are passed separately
/// rather than inlined, so user input can never reach the parser as commands.
/// </summary>
public partial class DatabaseService
{
    public bool IsPamGateway => _pam != null;
    public PamGatewaySession PamSession => _pam;

    /// <summary>Runs a write that must land on the server. Within a transaction that is on the server the
    /// write simply runs; a transaction running on the mirror is refused. Outside a transaction the write is
    /// refused while its side is down, and is pinned to the server - a network error there becomes the
    /// refusal rather than a silent re-aim at the mirror.</summary>
    private T PgServerOrNothing<T>(string refusal, Func<T> write)
    {
        if (_pgPrimary is null || _sql is not FailoverSqlExecutor f)
            return write();
        if (f.InTransactionOnThisThread)
        {
            if (f.InTransactionOnTheMirror)
                throw new InvalidOperationException(refusal);
            return write();
        }
        if (FailoverSqlExecutor.ServerOrNothing)
            return write();
        // The write's own scope decides where it would land; refused while that side is down.
        FailoverSqlExecutor.WriteScope scope = f.CurrentWrite;
        // A scope already chosen for this write wins over the global offline flag, so a write
        // mid-failover is judged by where it would actually land.
        if (scope is not null ? scope.OnMirror : PgOffline)
            throw new InvalidOperationException(refusal);
        // Pinned to the server: a network error is reported as the refusal.
        using var primaryOnly = FailoverSqlExecutor.PrimaryOnly();
        try
        {
            return write();
        }
        catch (Exception e) when (SyncEngine.IsNetworkError(e))
        {
            throw new InvalidOperationException(refusal, e);
        }
    }

    private void PgServerOrNothing(string refusal, Action write) =>
        PgServerOrNothing<object>(refusal, () => { write(); return null; });

    /// <summary>The baseline an edit to a row that never reached the server must carry: the stamp
    /// remembered when the row was created, or the given base version when there is none.</summary>
    private string PgBaseBehindItsCreate(string entity, int tempId, string baseVersion) =>
        _store.CreatedStampFor(entity, tempId) ?? baseVersion;

    /// <summary>Asks the sync engine for a prompt flush when a server is configured and reachable.
    /// No-op while offline.</summary>
    private void PgFlushIfBackOnline()
    {
        if (_pgPrimary is not null && !PgOffline)
            _sync?.RequestFlushSoon();
    }

    /// <summary>True while the server is the source of truth but unreachable, so a Vault re-key
    /// cannot be carried out now.</summary>
    internal bool VaultRekeyBlockedOffline => PgOffline;

    /// <summary>True whenever the working database is the local mirror because the server is
    /// unreachable.</summary>
    internal bool WorkingFromOfflineMirror => PgOffline;

    /// <summary>Queued edits not yet flushed, or unresolved conflicts.</summary>
    internal bool HasPendingOfflineWork => _store != null && (_store.PendingUserOpCount > 0 || _store.ConflictCount > 0);

    /// <summary>An op is being sent right now - unlike <see cref="HasPendingOfflineWork"/>, which
    /// also holds while nothing is underway.</summary>
    internal bool HasOpOnTheWire => _store?.HasOpOnTheWire ?? false;

    /// <summary>True after the sync main file was removed (migration or renamed copy) - the
    /// cache must stop acting as the server's copy, or even a read would recreate it.</summary>
    internal bool SyncDetached => _store?.IsDiscarded ?? false;

    /// <summary>Where the mirror's copy of this database's PG state will be (created on
    /// demand - nothing reads it until offline use).</summary>
    internal ISqlExecutor PgMirrorSql(bool createIfMissing)
    {
        if (_pgPrimary is null || _store is null) return null;
        lock (_pgMirrorLock)
        {
            if (_pgMirrorDb is null)
            {
                // Without createIfMissing an absent mirror file stays absent, so merely asking
                // never creates one.
                if (!createIfMissing && !File.Exists(_store.MirrorDbPath)) return null;
                try { _pgMirrorDb = new DatabaseService(_store.MirrorDbPath); }
                catch (Exception ex)
                {
                    AppLog.Write("sync", "pg mirror open failed: " + ex.Message);
                    return null;
                }
            }
            return _pgMirrorDb._sql;
        }
    }

    /// <summary>Full PG->mirror refresh (initial fill - the mirror starts empty - and every
    /// completed flush, so a later crash loses nothing).</summary>
    private async Task PullPgAsync()
    {
        if (_store?.IsDiscarded == true) return;
        DatabaseSnapshot snap = await Task.Run(ExportMirrorSnapshot);
        // The snapshot export can take a while; the store may have been discarded meanwhile, and
        // writing the mirror then would recreate the file.
        if (_store?.IsDiscarded == true) return;
        DatabaseService mirror;
        lock (_pgMirrorLock)
        {
            // Checked again under the lock because another thread may discard the store between
            // the check above and opening the mirror.
            if (_store?.IsDiscarded == true) return;
            _pgMirrorDb ??= new DatabaseService(_store.MirrorDbPath);
            mirror = _pgMirrorDb;
        }
        await Task.Run(() => mirror.ReplaceWithMirrorSnapshot(snap));
        if (_store?.IsDiscarded == true) return;
        // Recorded only after the mirror holds the full snapshot, so a crash mid-replace leaves
        // the snapshot unmarked.
        _store.SaveSqlSnapshot("1");
        AppLog.Write("sync", "pg mirror refreshed: " + DatabasePath);
    }

    /// <summary>Runs <paramref name="body"/> in one transaction. The store ops queued meanwhile run
    /// only after the commit lands, followed by a single change notification.</summary>
    public void RunAtomically(Action body)
    {
        if (!SupportsTransactions) { body(); return; }
        // A nested call joins the outer transaction: its body runs inline and its store ops land
        // in the outer queue.
        if (_deferredQueue is not null) { body(); return; }
        var queue = new List<Action>();
        _deferredQueue = queue;
        try
        {
            _sql.RunInTransaction(body);
        }
        finally
        {
            // Cleared even when the transaction throws, so a failed body leaves no queue behind;
            // its collected ops are then dropped, not run.
            _deferredQueue = null;
        }
        // Store ops run only after the commit succeeded; a rolled-back body never reaches this
        // point, so nothing is queued for rows that do not exist.
        foreach (var op in queue) op();
        if (queue.Count > 0) _sync?.NotifyChanged();
    }

    private void QueueStoreOp(Action op)
    {
        // Inside RunAtomically the notification is left to the single one sent after the commit;
        // only the flush request travels with each op.
        if (_deferredQueue is not null) { _deferredQueue.Add(() => { op(); PgFlushIfBackOnline(); }); return; }
        op();
        _sync.NotifyChanged();
        PgFlushIfBackOnline();
    }

    /// <summary>When the write already landed on the server, the mirror only follows: a pull is
    /// requested (deferred until the commit inside <see cref="RunAtomically"/>) rather than queuing
    /// the write again.</summary>
    private void PgMirrorFollowsOnlineWrite()
    {
        if (_pgPrimary != null && !PgWriteOnMirror && _sync is { } sync)
            if (_deferredQueue is not null) _deferredQueue.Add(sync.RequestPull);
            else sync.RequestPull();
    }

    /// <summary>Re-home a new row under a negative temp id (queued create) and record it; when the
    /// write went to the server the mirror only follows.</summary>
    private void PgQueueCreate(string entity, string table, object model, Action<int> setId, int currentId)
    {
        // A write that reached the server needs no queuing; the mirror is refreshed by a pull
        // instead.
        if (!PgWriteOnMirror) { PgMirrorFollowsOnlineWrite(); return; }
        var temp = _store.NextTempId();
        // The local row is moved to a negative temp id so it cannot collide with ids the server
        // hands out; replay later maps it to the real id.
        _sql.Execute("UPDATE " + table + " SET id=$new WHERE id=$old",
            new[] { new SqlArg("$new", temp), new SqlArg("$old", currentId) });
        setId(temp);
        OwnObject(entity, temp, model);
        var payload = JsonSerializer.Serialize(SealedOutboxModel(StampOwnerForOutbox(model)));
        // A create made while the server was never tried can skip the already-landed lookup on
        // replay; one written after a failover may have reached the server.
        bool neverSent = !PgWriteFailedOver;
        QueueStoreOp(() => _store.Enqueue(entity + ".create", temp, payload, null, neverSent));
    }

    /// <summary>
    /// A fresh copy of a Client or Credential payload whose missing owner is filled in from the
    /// current login (<see cref="ResolveOwner"/>). A payload that already names its owner, or any
    /// other payload, is returned as it is.
    /// </summary>
    private static object StampOwnerForOutbox(object model)
    {
        switch (model)
        {
            case Client c when c.CreatedBy != null && c.CreatedByName != null:
                return model;
            case Client c:
                // Copied through JSON so filling in the owner never changes the caller's live
                // model.
                Client stamped = JsonSerializer.Deserialize<Client>(JsonSerializer.Serialize(c));
                (stamped.CreatedBy, stamped.CreatedByName) = ResolveOwner(c.CreatedBy, c.CreatedByName, AuthService.CurrentUser);
                return stamped;
            case Credential c when c.CreatedBy != null && c.CreatedByName != null:
                return model;
            case Credential c:
                Credential cs = JsonSerializer.Deserialize<Credential>(JsonSerializer.Serialize(c));
                (cs.CreatedBy, cs.CreatedByName) = ResolveOwner(c.CreatedBy, c.CreatedByName, AuthService.CurrentUser);
                return cs;
            default:
                return model;
        }
    }

    /// <summary>Queue a remote update, or rewrite the still-queued create/update for the same row.
    /// <paramref name="payload"/> is what goes out; <paramref name="model"/>, when given, supplies the
    /// row version the own save is recorded against.</summary>
    private void PgQueueUpdate(string entity, int id, string payload, string baseVersion = null, bool mirrorWritten = false, object model = null)
    {
        // mirrorWritten forces queuing even when the current write did not go to the mirror.
        if (!mirrorWritten && !PgWriteOnMirror) { PgMirrorFollowsOnlineWrite(); return; }
        string stamp = model is null ? null : RowVersionOf(model);
        QueueStoreOp(() =>
        {
            // An edit to a row whose create is still queued rewrites that create's payload instead
            // of queuing a separate update.
            if (id < 0 && _store.WriteTempRow(entity, id, payload, out bool deletedHere))
            {
                if (deletedHere)
                    throw new InvalidOperationException(LocalizationService.T(DeletedHereRefusal));
                return;                                                    // create still queued: its payload goes out later
            }
            // A temp id whose create was already pushed has a real id; the update targets that,
            // falling back to the temp id when no mapping exists.
            int targetId = id < 0 ? _store.RealIdFor(entity, id) ?? id : id; // a pushed create updates its real id
            // Connection updates keep marks carried by the update already queued for the row.
            if (entity == "conn") payload = WithQueuedMarks(payload, _store.PeekPayload("conn.update", targetId));
            if (!_store.TryReplacePayload(entity + ".update", targetId, payload))
                _store.Enqueue(entity + ".update", targetId, payload,
                    id < 0 ? PgBaseBehindItsCreate(entity, id, baseVersion) : baseVersion);
            PgOwnSaveQueued(entity, targetId, payload, model, stamp);
        });
    }

    private void PgQueueDelete(string entity, int id, string baseVersion = null)
    {
        if (!PgWriteOnMirror) { PgMirrorFollowsOnlineWrite(); return; }
        QueueStoreOp(() =>
        {
            // A temp id that was never mapped to a server row vanishes with the local row:
            // only a Mapped row is on the server, and only Mapped rows queue a delete.
            if (id < 0 && _store.DeleteTempRow(entity, id) != TempRowDeleted.Mapped)
                return;
            int targetId = id < 0 ? _store.RealIdFor(entity, id) ?? id : id; // a pushed row deletes on its real id
            // Pending updates are pointless once the row is deleted, so they are dropped before
            // the delete is queued.
            _store.RemoveOpsFor(entity + ".update", targetId);
            _store.Enqueue(entity + ".delete", targetId, null, id < 0 ? PgBaseBehindItsCreate(entity, id, baseVersion) : baseVersion);
        });
    }
    /// <summary>Queue a remote settings/folder/row-order blob, or rewrite the still-queued version.</summary>
    private void PgQueueBlob(string kind, string json, string seen)
    {
        if (!PgWriteOnMirror) { PgMirrorFollowsOnlineWrite(); return; }
        QueueStoreOp(() =>
        {
            if (!_store.TryReplacePayload(kind, 0, json))
                _store.Enqueue(kind, 0, json, PgLayoutBasePrefix + seen);
        });
    }

    /// <summary>The layout blob a queued folder-state/item-order op writes on replay: its own payload
    /// when it carries no remembered base or the server still holds that base, otherwise a merge of the
    /// offline edit with what the server holds now.</summary>
    private string PgReplayedLayout(OutboxOp op, bool isFolderState)
    {
        var payload = op.PayloadJson ?? "";
        var baseTag = op.BaseUpdatedAt;
        if (baseTag is null || !baseTag.StartsWith(PgLayoutBasePrefix, StringComparison.Ordinal))
            return payload;
        // A tag that is just the prefix means the edit was made against no remembered layout, so
        // seen is null.
        var seen = baseTag.Length == PgLayoutBasePrefix.Length ? null : baseTag.Substring(PgLayoutBasePrefix.Length);
        var current = GetMetaValue(isFolderState ? "folder_state" : "item_order");
        // If the server still holds what the edit was made against, the offline payload simply
        // wins; otherwise a three-way merge keeps both sides' changes.
        if (LayoutBlob.SameContent(current, seen, isFolderState))
            return payload;
        AppLog.Write("sync", op.Kind + ": changed on the server since this edit was made offline, merged");
        return LayoutBlob.MergeWithBase(seen, payload, current, isFolderState);
    }

    private void PgQueueOp(string kind, object payload)
    {
        if (!PgWriteOnMirror) { PgMirrorFollowsOnlineWrite(); return; }
        var json = JsonSerializer.Serialize(payload);
        QueueStoreOp(() => _store.Enqueue(kind, 0, json));
    }

    private Task ReplayPgOpAsync(OutboxOp op)
    {
        return Task.Run(() =>
        {
            BindReplayToThisDatabase();
            // Flag is per async flow and reset in finally so a failing replay never leaves later
            // writes marked as replays.
            _replayingQueuedOp.Value = true;
            try
            {
                // Replay is pinned to the server: it must never be re-aimed at the mirror it came
                // from.
                using var serverIsTheTarget = FailoverSqlExecutor.PrimaryOnly();
                ReplayPgOp(op);
            }
            finally
            {
                _replayingQueuedOp.Value = false;
            }
        });
    }

    /// <summary>
    /// One queued operation, replayed against the server. Updates and deletes carry the base
    /// version they were made against, so an op against a row changed on the server since fails
    /// the concurrency check and surfaces as a conflict.
    /// </summary>
    private void ReplayPgOp(OutboxOp op)
    {
        VaultLessReplay vaultLess = null;
        switch (op.Kind)
        {
            case "conn.create":
            {
                var (c, b) = PrepareVaultLessReplay(
                    JsonSerializer.Deserialize<Client>(op.PayloadJson));
                vaultLess = b;
                bool userCreate = op.EntityId < 0;
                // A create whose ack was lost may already exist on the server; it is found by item
                // uid and reconciled rather than inserted twice.
                if (PgAlreadyCreated(op, "clients", "conn", c.Uid) is { } landedId)
                {
                    c.Id = landedId;
                    PgUpdateReconciled(op, "conn", "clients", landedId,
                        () => Update(c, true));
                }
                else
                {
                    // The temp id from the payload must not be sent; zero lets the insert obtain a
                    // server id.
                    c.Id = 0;
                    // The attempt is recorded before the insert so a crash after sending leaves
                    // the op marked as possibly landed; a false result stops this replay.
                    if (!_store.MarkAttempted(op.Seq, op.PayloadJson)) return;
                    Insert(c);
                    if (userCreate && c.Id > 0) MapTempId("conn", op.EntityId, c.Id, CurrentRowVersion("clients", c.Id));
                }
                break;
            }
            case "conn.update":
            {
                var (c, b) = PrepareVaultLessReplay(
                    JsonSerializer.Deserialize<Client>(op.PayloadJson), false, op.EntityId);
                vaultLess = b;
                c.Id = op.EntityId;
                // When vault-held secrets were left out of the payload, the row keeps its stored
                // secrets, and the base read then is used if the op has none.
                string baseAtVaultCopy = vaultLess is not null ? KeepLeftOutSecretsOfRow(c, vaultLess) : null;
                BaseRowVersion = op.BaseUpdatedAt ?? baseAtVaultCopy;
                try
                {
                    Update(c, true);
                    // With secrets left out, the saved row is not what this payload describes, so
                    // no version is recorded as the own save.
                    PgOwnSaveLanded("conn", op, vaultLess?.AnyOut == true ? null : c.RowVersion);
                }
                catch (SyncConflictException)
                { PgOwnSaveForgotten("conn", op); throw; }
                finally { BaseRowVersion = null; }
                break;
            }
            case "conn.delete":
                BaseRowVersion = op.BaseUpdatedAt;
                try { Delete(op.EntityId); }
                finally { BaseRowVersion = null; }
                break;
            case "cred.create":
            {
                var (c, b) = PrepareVaultLessReplay(JsonSerializer.Deserialize<Credential>(op.PayloadJson));
                vaultLess = b;
                bool userCreate = op.EntityId < 0;
                if (PgAlreadyCreated(op, "credentials", "cred", c.Uid) is { } landedId)
                {
                    c.Id = landedId;
                    PgUpdateReconciled(op, "cred", "credentials", landedId,
                        () => UpdateCredential(c, true));
                }
                else
                {
                    // Same reason as the client branch: the id is reset and the attempt recorded
                    // before the insert.
                    c.Id = 0;                                       // see the client create branch
                    if (!_store.MarkAttempted(op.Seq, op.PayloadJson)) return;
                    InsertCredential(c);
                    if (userCreate && c.Id > 0) MapTempId("cred", op.EntityId, c.Id, CurrentRowVersion("credentials", c.Id));
                }
                break;
            }
            case "cred.update":
            {
                var (c, b) = PrepareVaultLessReplay(JsonSerializer.Deserialize<Credential>(op.PayloadJson), false, op.EntityId);
                vaultLess = b;
                c.Id = op.EntityId;
                string baseAtVaultCopy = vaultLess is not null ? KeepLeftOutSecretsOfRow(c, vaultLess) : null;
                BaseRowVersion = op.BaseUpdatedAt ?? baseAtVaultCopy;
                try
                {
                    UpdateCredential(c, true);
                    PgOwnSaveLanded("cred", op, vaultLess?.AnyOut == true ? null : c.RowVersion);
                }
                catch (SyncConflictException)
                { PgOwnSaveForgotten("cred", op); throw; }
                finally { BaseRowVersion = null; }
                break;
            }
            case "cred.delete":
                BaseRowVersion = op.BaseUpdatedAt;
                try
                {
                    DeleteCredential(op.EntityId);
                }
                finally { BaseRowVersion = null; }
                break;
            case "snippet.create":
            {
                // One row, no children - and no vault-less material.
                var s = JsonSerializer.Deserialize<Snippet>(op.PayloadJson);
                // A create that already landed on the server (ack lost) is reconciled onto that row
                // instead of being created twice.
                bool userCreate = op.EntityId < 0;
                if (PgSnippetAlreadyCreated(op, s) is { } landedId)
                {
                    s.Id = landedId;
                    PgUpdateReconciled(op, "snippet", "snippets", landedId, () => UpdateSnippet(s));
                }
                else
                {
                    s.Id = 0;
                    if (!_store.MarkAttempted(op.Seq, op.PayloadJson)) return;
                    InsertSnippet(s);
                    if (userCreate && s.Id > 0) MapTempId("snippet", op.EntityId, s.Id, CurrentRowVersion("snippets", s.Id));
                }
                break;
            }
            case "snippet.update":
            {
                var s = JsonSerializer.Deserialize<Snippet>(op.PayloadJson);
                s.Id = op.EntityId;
                BaseRowVersion = op.BaseUpdatedAt;
                try
                {
                    UpdateSnippet(s);
                    PgOwnSaveLanded("snippet", op, s.RowVersion);
                }
                catch (SyncConflictException)
                { PgOwnSaveForgotten("snippet", op); throw; }
                finally { BaseRowVersion = null; }
                break;
            }
            case "snippet.delete":
                BaseRowVersion = op.BaseUpdatedAt;
                try { DeleteSnippet(op.EntityId); }
                finally { BaseRowVersion = null; }
                break;
            case "folder.add":
            {
                var p = JsonSerializer.Deserialize<FolderOpPayload>(op.PayloadJson);
                if (p.Kind == "cred") AddCredentialFolderPathUnchecked(p.Path);
                else AddFolderPathUnchecked(p.Path);
                break;
            }
            case "folder.delete":
            {
                var p = JsonSerializer.Deserialize<FolderOpPayload>(op.PayloadJson);
                if (p.Kind == "cred") DeleteCredentialFolderPath(p.Path);
                else DeleteFolderPath(p.Path);
                break;
            }
            case "folder.setcred":
            {
                var p = JsonSerializer.Deserialize<FolderOpPayload>(op.PayloadJson);
                SetFolderCredential(p.Path, p.CredentialId);
                break;
            }
            case "folder.setcolor":
            {
                var p = JsonSerializer.Deserialize<FolderOpPayload>(op.PayloadJson);
                SetFolderColor(p.Kind == "cred" ? FolderTreeKind.Credentials : FolderTreeKind.Connections, p.Path, p.Color);
                break;
            }
            case "folderstate.set":
                SetFolderState(PgReplayedLayout(op, isFolderState: true));
                break;
            case "itemorder.set":
                SetItemOrder(PgReplayedLayout(op, isFolderState: false));
                break;
            default:
                AppLog.Write("sync", $"unknown pg outbox op {op.Kind} — parked");
                // An op this build does not know stays queued; refusing keeps it for a version that can send it.
                throw new InvalidOperationException(LocalizationService.T(
                    "This change was saved by a newer version of the app, and this version cannot send it."));
        }
        // Reached only by ops that replayed without throwing or returning early.
        NoteLeftOut(op, vaultLess);
    }

    /// <summary>The id of the server row a previously sent create already landed as (found by its
    /// item uid), or null when the op was never sent or no such row exists. A temp id is mapped to
    /// the found row.</summary>
    private int? PgAlreadyCreated(OutboxOp op, string table, string entity, string uid)
    {
        // A never-sent op cannot have landed, and an empty uid would match unrelated rows.
        if (op.NeverSent || string.IsNullOrEmpty(uid)) return null;
        int? found = null;
        // Lowest id first, so the earliest matching row is the one chosen when duplicates exist.
        foreach (var row in _sql.Query("SELECT id FROM " + table + " WHERE item_uid=$u ORDER BY id",
            new[] { new SqlArg("$u", uid) }))
        {
            found = row.GetInt32("id");
            break;
        }
        if (found is not int existingId) return null;
        if (op.EntityId < 0)
            MapTempId(entity, op.EntityId, existingId, CurrentRowVersion(table, existingId));
        AppLog.Write("sync", $"pg create already on the server: {entity} {op.EntityId} -> {existingId}");
        return existingId;
    }

    /// <summary>Like <see cref="PgAlreadyCreated"/> for snippets, which are matched by command and
    /// name (newest first).</summary>
    private int? PgSnippetAlreadyCreated(OutboxOp op, Snippet s)
    {
        if (op.NeverSent) return null;
        string name = CloudFieldMatch(s.Name);
        int? found = null;
        // Snippets have no uid; matching is by command and normalised name, newest row first.
        foreach (var row in _sql.Query("SELECT id, name FROM snippets WHERE command=$c ORDER BY id DESC",
            new[] { new SqlArg("$c", s.Command ?? "") }))
        {
            if (CloudFieldMatch(row.IsNull("name") ? "" : row.GetString("name")) == name)
            {
                found = row.GetInt32("id");
                break;
            }
        }
        if (found is not int existingId) return null;
        if (op.EntityId < 0)
            MapTempId("snippet", op.EntityId, existingId, CurrentRowVersion("snippets", existingId));
        AppLog.Write("sync", $"pg create already on the server: snippet {op.EntityId} -> {existingId}");
        return existingId;
    }

    /// <summary>Settles a create whose ack never came back but which the server already holds: the
    /// payload is written as an update against the row's current version - unless later edits or a
    /// delete for the row are still queued, or the op cannot hold an unsent edit.</summary>
    private void PgUpdateReconciled(OutboxOp op, string entity, string table, int id, Action update)
    {
        // Later queued edits or a delete will carry the user's state themselves; writing the
        // create payload now would overwrite them.
        if (_store.HasOpsFor(entity + ".update", id) || _store.HasOpsFor(entity + ".delete", id))
            return;
        if (!_store.MayHoldUnsentEdit(op.Seq)) return;
        // The update is based on the row's current server version so it cannot fail the
        // concurrency check against the create that already landed.
        BaseRowVersion = CurrentRowVersion(table, id);
        try { update(); }
        finally { BaseRowVersion = null; }
    }

    /// <summary>True when an item-order blob still names a negative (temp) id in any id list.</summary>
    internal static bool ItemOrderNamesTempId(string json)
    {
        JsonNode root;
        try { root = JsonNode.Parse(json); }
        // An UNREADABLE blob has no structure to trust: any negative number after a bracket or comma counts.
        catch (JsonException) { return Regex.IsMatch(json, @"[\[,]\s*""?\s*-\s*\d"); }
        if (root is not JsonObject o) return false;
        // Only the Conn and Cred sections hold id lists; other keys are ignored.
        foreach (var key in new[] { "Conn", "Cred" })
            if (o[key] is JsonObject sides)
                foreach (var (_, ids) in sides)
                    if (ids is JsonArray arr)
                        foreach (var id in arr)
                            // A negative number, or a string holding one, is a temp id.
                            if (id is JsonValue v && ((v.TryGetValue<double>(out var d) && d < 0)
                                || (v.TryGetValue<string>(out var s) && double.TryParse(s.Trim(),
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out var num) && num < 0)))
                                    return true;
        return false;
    }

    /// <summary>Rewrites every item-order reference to a temp id to the real id it was given.</summary>
    internal static string RewriteItemOrderIds(string json, string entity, int tempId, int realId)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root) return json;
            var sideKey = entity is "cred" ? "Cred" : "Conn";
            if (root[sideKey] is not JsonObject side) return json;
            foreach (var (_, node) in side)
            {
                if (node is not JsonArray ids) continue;
                for (int i = 0; i < ids.Count; i++)
                    if (ids[i] is JsonValue v && v.TryGetValue<int>(out var id) && id == tempId)
                        ids[i] = (JsonNode)realId;
            }
            return root.ToJsonString();
        }
        catch { return json; }
    }

    /// <summary>Remove every persisted item-order reference to one id.</summary>
    internal static string RemoveItemOrderId(string json, string entity, int id)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root) return json;
            var sideKey = entity is "cred" ? "Cred" : "Conn";
            if (root[sideKey] is not JsonObject side) return json;
            foreach (var (_, node) in side)
            {
                if (node is not JsonArray ids) continue;
                // Walks backwards so removing an entry does not skip the next one.
                for (int i = ids.Count - 1; i >= 0; i--)
                    if (ids[i] is JsonValue v && v.TryGetValue<int>(out var current) && current == id)
                        ids.RemoveAt(i);
            }
            return root.ToJsonString();
        }
        catch { return json; }
    }

    /// <summary>Folder layout as the user sees it: the remembered layout combined with the gateway's
    /// tree and its current closed folders, which are recorded as the folds this read was measured
    /// against.</summary>
    private string PamFolderState()
    {
        var folds = _pam.ClosedFolders;
        // The folds this read saw are remembered so a later save sends only the user's own changes
        // against them.
        s_pamFoldsRead = folds;
        return PamTreeState.Read(s_pamFolderState, _pam.Tree, folds);
    }

    private void SetPamFolderState(string json)
    {
        var session = _pam;
        // With no remembered read, the gateway's current folds serve as the base.
        var measured = s_pamFoldsRead ?? session.ClosedFolders;
        if (measured != null)
        {
            // Folds opened or closed relative to the read this blob was built on go to the gateway.
            (var open, var closed) = PamTreeState.Changes(json, session.Tree, measured);
            // The remembered folds are advanced at once, so a second save before the gateway
            // answers does not resend the same changes.
            s_pamFoldsRead = PamTreeState.Apply(measured, open, closed);
            if (open.Count > 0 || closed.Count > 0)
                session.SetFoldsAsync(open, closed).ContinueWith(
                    t => AppLog.Write("pam", "tree folds not kept: " + t.Exception?.GetBaseException().GetType().Name),
                    CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }
        s_pamFolderState = json;
    }

    /// <summary>The mirrored cloud row for a local cloud favourite, or null when the link has nothing
    /// under that id or the row belongs to another item.</summary>
    public PamTreeRow PamRowFor(Client c) =>
        _pam?.Tree.RowById(c.PamFavouriteRowId ?? c.Id) is { } row && string.Equals(row.ServerId.ToString("N"), c.Uid, StringComparison.Ordinal) ? row : null;

}
