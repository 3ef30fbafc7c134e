using System.Collections;
using System.Data;
using Npgsql;
using System.Runtime.InteropServices;
using TerminalManager.Models;
using System.Text.Json;
using TerminalManager.Localization;

namespace TerminalManager.Services;

public partial class DatabaseService
{
    /// <summary>
    /// Only stamps the op; whether the rebase matters is left to whoever reads RebaseKind and
    /// RebaseBaseUpdatedAt.
    /// </summary>
    private static void RebaseIfCoalesced(OutboxOp opRaw, string kind, string baseUpdatedAt)
    {
        opRaw.RebaseKind = kind;
        opRaw.RebaseBaseUpdatedAt = baseUpdatedAt;
    }

    // Conflict resolution: kind + base follow what the row holds after the pull — when several of
    // these ops collapsed to one, the survivor carries the change only because the pull took it.
    private void RebaseReconciled(OutboxOp opRaw, string entity)
    {
        int id = RealIdOf(entity, opRaw.EntityId);
        // Anything that isn't "conn" or "cred" is read as a snippet stamp, so a new entity kind
        // would silently fall into that branch.
        string stamp = entity switch { "conn" => ConnStamp(id), "cred" => CredStamp(id), _ => SnippetStamp(id) };
        RebaseIfCoalesced(opRaw, entity + ".update", stamp);
        // Forced only for a real (positive) id with no queued update or delete of its own. A temp
        // id, or one that still has queued writes, rebases only when something changed.
        opRaw.RebaseEvenIfUnchanged = id > 0 && !_store.HasOpsFor(entity + ".update", id)
                                      && !_store.HasOpsFor(entity + ".delete", id);
    }

    private void CloudInsertClient(Client c)
    { c.CredentialId = RealIdOf("cred", c.CredentialId); c.SshJumpHostId = RealIdOf("conn", c.SshJumpHostId);
        // A link whose target isn't on the server yet can't be sent online; the create is queued instead.
        var catalogReady = false;
        // Ids are mapped from temp to real first, so a link to a create that the pull has already
        // sent counts as sent here.
        if (!ReferencesUnsentRow(c.CredentialId, c.SshJumpHostId) && TryCloudOnline(() =>
        {
            var dto = RunSync(() => _cloud.CreateConnectionAsync(_cloudDbId, CloudClientPayload(c)), "CloudInsertClient");
            OwnObject("conn", dto.Id, c);
            c.Id = dto.Id; c.LogonNameTemplate = dto.LogonNameTemplate; c.RowVersion = dto.UpdatedAt; c.CreatedBy = dto.CreatedBy; c.CreatedByName = dto.CreatedByName; c.CreatedByExists = dto.CreatedByExists;
            // The cached row is stamped with the server's UpdatedAt, so the next pull sees it as
            // already current.
            ApplyOnlineWrite(dto.UpdatedAt, cat => cat with { Connections = [.. (cat.Connections ?? []), ClientToDto(c, dto.UpdatedAt, cat)] });
        }, out catalogReady)) return;
        // Both refusals throw before a temp id is taken, so a refused create leaves nothing in the
        // queue.
        RefuseWriteWithoutEditRight();
        if (!catalogReady) RefuseCreateWithoutCatalog();
        // The temp id stands in for the row until the drain maps it to the real one; OwnObject is
        // tied to it for the same reason.
        c.Id = _store.NextTempId();
        OwnObject("conn", c.Id, c);
        // The last argument records that no catalogue was cached when the create was queued.
        _store.Enqueue("conn.create", c.Id, JsonSerializer.Serialize(SealedForOutbox(c)), null, !catalogReady);
        MutateCachedCatalog(cat => cat with { Connections = [.. (cat.Connections ?? []), ClientToDto(c, c.RowVersion, cat)] });
        _sync.NotifyChanged();
    }

    // The update PUT sends the whole row, but the UI is every sync's fallback — its snapshot predates the pull, so
    // the copy can carry values another device changed since. Whatever differs from the base gets refused; what
    // matches it is unchanged at both ends, so a guarded 409 only ever means a real edit elsewhere.
    private void SendCloudClientUpdate(Client c)
    {
        var payload = CloudClientPayload(c, false);
        AddOwnerChange(payload, c.Id, false, c.CreatedBy, c.CreatedByName);
        // WithBase attaches the base the edit was made against, so the server can refuse with a
        // 409 when the row changed elsewhere.
        var r = RunSync(() => _cloud.UpdateConnectionAsync(_cloudDbId, c.Id, WithBase(payload, ConnBase(c))), "SendCloudClientUpdate");
        // A response without UpdatedAt keeps the old version rather than nulling it.
        c.RowVersion = r.UpdatedAt ?? c.RowVersion;
        c.CreatedBy = r.CreatedBy; c.CreatedByName = r.CreatedByName; c.CreatedByExists = r.CreatedByExists;
        ApplyOnlineWrite(r.UpdatedAt,
                         cat => cat with { Connections = ReplaceRow(cat.Connections, ClientToDto(c, r.UpdatedAt, cat)) });
    }

    private bool CloudRecordDetectedOs(Client c, string os)
    {
        // A deferred op for this row would land after this PUT and rewrite what's recorded. Rechecked here because the
        // suggestion arrives from an async probe while the editor can reconnect at any moment.
        if (QueueHoldsRow("conn", c.Id, c.CredentialId, c.SshJumpHostId)) return false;
        // These are saved so the manual values come back if the PUT is not sent.
        var manual = (c.Os, c.OsManual, c.MarkFieldsEdited);
        // Only Os and OsManual are marked edited, so the full-row PUT treats every other field as
        // unchanged.
        c.Os = os; c.OsManual = false; c.MarkFieldsEdited = MarkFields.Os | MarkFields.OsManual;
        var sent = false;
        // The restore runs in finally, so a throw inside the send also rolls the fields back
        // before it propagates.
        try { sent = TryCloudOnline(() => SendCloudClientUpdate(c)); }
        finally
        { if (sent) c.MarksEdited = false; else (c.Os, c.OsManual, c.MarkFieldsEdited) = manual; }
        return sent;
    }

    private void CloudUpdateClient(Client c)
    { c.Id = RealIdOf("conn", c.Id); c.CredentialId = RealIdOf("cred", c.CredentialId); c.SshJumpHostId = RealIdOf("conn", c.SshJumpHostId);
        // Example: a connection with Id 12 and SshJumpHostId 12 is saved with no jump host at all.
        if (c.SshJumpHostId == c.Id) c.SshJumpHostId = null; // UI guards, but the server CHECK is the backstop
        // A DELETE queued for this row would land after this PUT and delete what was just saved; a still-queued
        // create the same way. Reconnecting means being connected, so the queue gets the final word here as well.
        // A link into this outbox has to stay a referent too: its null rewrite would land after the PUT and mark
        // these values unchanged while the rows say they changed, and the NOT NULL rewrite can no longer preserve
        // a link the queue has since nulled. Queuing is the heal, not only the fallback.
        if (!QueueHoldsRow("conn", c.Id, c.CredentialId, c.SshJumpHostId) && TryCloudOnline(() => SendCloudClientUpdate(c))) return;
        RefuseWriteWithoutEditRight();
        // Runs before the payload is built, so the flags from an earlier queued payload reach this
        // one.
        MergeStickyOutboxFlags(c);
        var payload = JsonSerializer.Serialize(SealedForOutbox(WithoutUnchangedSecrets(c)));
        var dropped = false;
        // Only a temp id can be rewritten in place; for a real id, written stays false and the
        // update path below runs.
        var written = c.Id < 0 && _store.WriteTempRow("conn", c.Id, payload, out dropped);
        // Dropped means the temp row went away while queued, so the save is refused rather than
        // resurrecting it.
        if (dropped) throw new InvalidOperationException(LocalizationService.T(DeletedHereRefusal));
        if (!written)
        { if (c.Id < 0)
            { c.Id = RealIdOf("conn", c.Id); // the pull mapped it, but TryCloudOnline failed mid-call: queue what the server knows
              payload = JsonSerializer.Serialize(SealedForOutbox(WithoutUnchangedSecrets(c))); }
            var prior = ConnBase(c);
            // A previous deferral's edit still in the row would wipe this one if the resend lands first: the drain coalesces, so the newer base survives.
            if (prior != ConnStamp(c.Id) || !_store.TryReplacePayload("conn.update", c.Id, payload))
                _store.Enqueue("conn.update", c.Id, payload, prior); }
        OwnObject("conn", c.Id, c);
        // The cache is stamped with the current stamp, not a server answer, because nothing was
        // sent.
        MutateCachedCatalog(cat => cat with { Connections = ReplaceRow(cat.Connections, ClientToDto(c, ConnStamp(c.Id), cat)) });
        _sync.NotifyChanged();
    }

    /// <summary>
    /// Saving the row queues its own plaintext secrets. To reach that queue the form must first
    /// reveal them, and the moment it does every other save re-sends them — from any device of
    /// this account, through managed encryption's fallback and manual encryption alike. So the
    /// queue itself reverts a secret whose bytes are the catalogue's own to the unavailable
    /// marker: the server then keeps what it has, and every install renders a vault lock until
    /// it reveals again on its own. New secrets, queued rewrites and custom-vault PUTs all queue,
    /// so none of them spend the local copy of the marker. Only the plaintext tier is reverted;
    /// the authority that can recover what the server holds already refuses it.
    /// </summary>
    private TerminalManager.Models.Client WithoutUnchangedSecrets(TerminalManager.Models.Client c)
    {
        // The original object comes back untouched when there is no cloud or store, when the id is
        // temp or zero, or when the vault is enabled.
        if (_cloud == null || _store == null || c.Id <= 0 || VaultService.IsEnabledFor(this)) return c;
        // While an update is queued, the cached DTO no longer matches what will be sent, so
        // nothing is reverted.
        if (_store.PeekPayload("conn.update", c.Id) != null) return c; // a queued edit is newer than the pull
        var dto = CachedConnDto(c.Id);
        if (dto == null) return c;
        // A JSON round-trip gives a separate copy, so the caller's object keeps its plaintext for
        // the UI. Only serialized members survive the copy.
        var copy = JsonSerializer.Deserialize<TerminalManager.Models.Client>(
            JsonSerializer.Serialize(c))!;
        // The password is reverted only when the row sends its own password, the server holds it
        // as "plain", and the bytes are identical.
        if (SendsOwnPassword(c) && !string.IsNullOrEmpty(c.Password) && dto.PasswordState == "plain" && c.Password == dto.Password)
        { copy.Password = null; copy.ProtectedPassword = null; copy.PasswordUnavailable = true; }
        // An empty local value is never treated as unchanged, so clearing a secret still goes
        // through.
        if (!string.IsNullOrEmpty(c.SshKeyPassphrase) && c.SshKeyPassphrase == PlainOrNull(dto.SshKeyPassphrase))
        { copy.SshKeyPassphrase = null; copy.ProtectedKeyPassphrase = null; copy.KeyPassphraseUnavailable = true; }
        if (!string.IsNullOrEmpty(c.SshKey) && c.SshKey == PlainOrNull(dto.SshKey))
        { copy.SshKey = null; copy.ProtectedSshKey = null; copy.SshKeyUnavailable = true; }
        return copy;
    }

    // (The same reversal for credentials.)
    private TerminalManager.Models.Credential WithoutUnchangedSecrets(TerminalManager.Models.Credential c)
    {
        // Same guards as the connection overload, against the cred queue and cache.
        if (_cloud == null || _store == null || c.Id <= 0 || VaultService.IsEnabledFor(this)) return c;
        if (_store.PeekPayload("cred.update", c.Id) != null) return c;
        var dto = CachedCredDto(c.Id);
        if (dto == null) return c;
        var copy = JsonSerializer.Deserialize<TerminalManager.Models.Credential>(
            JsonSerializer.Serialize(c))!;
        if (!string.IsNullOrEmpty(c.Password) && dto.PasswordState == "plain" && c.Password == dto.Password)
        { copy.Password = null; copy.ProtectedPassword = null; copy.PasswordUnavailable = true; }
        if (!string.IsNullOrEmpty(c.TotpSecret) && c.TotpSecret == PlainOrNull(dto.TotpSecret))
        { copy.TotpSecret = null; copy.ProtectedTotpSecret = null; copy.TotpUnavailable = true; }
        if (!string.IsNullOrEmpty(c.PrivateKey) && c.PrivateKey == PlainOrNull(dto.PrivateKey))
        { copy.PrivateKey = null; copy.ProtectedPrivateKey = null; copy.PrivateKeyUnavailable = true; }
        if (!string.IsNullOrEmpty(c.KeyPassphrase) && c.KeyPassphrase == PlainOrNull(dto.KeyPassphrase))
        { copy.KeyPassphrase = null; copy.ProtectedKeyPassphrase = null; copy.KeyPassphraseUnavailable = true; }
        return copy;
    }

    /// <summary>
    /// The editor copies a queued row back when it reopens it, and the copy never carries the
    /// guard's destructive request: it ships with a save and the next reopen has nothing to
    /// copy back. Saving then asks the server — which holds the row's last reveal — to discard
    /// its own answer, handing back the very rows the catalogue's local copy is for.
    /// </summary>
    private void MergeStickyOutboxFlags(TerminalManager.Models.Client c)
    {
        // A real id can only have an update queued. A temp id may still sit in its create, so that
        // payload is checked second.
        string? prior = c.Id >= 0 ? _store.PeekPayload("conn.update", c.Id)
                      : _store.PeekPayload("conn.update", c.Id) ?? _store.PeekPayload("conn.create", c.Id);
        if (prior == null) return;
        try
        {
            var old = JsonSerializer.Deserialize<TerminalManager.Models.Client>(prior);
            if (old == null) return;
            // OR-ing means a flag set by an earlier queued save is never lost when this save has
            // it false.
            c.SecretsDroppedByGuard |= old.SecretsDroppedByGuard;
            c.CredentialLinkEdited |= old.CredentialLinkEdited;
            CarryQueuedMarks(c, old);
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// The guard empties the copy of what the last reveal brought down, so a save made inside
    /// that window writes the emptying through — and records on the queued row that the catalog
    /// thought it had. The request survives that; the record has to follow it. Clearing is the
    /// one direction this carries: a mark never goes back to manual, so a queued clear beats a
    /// manual mark the catalog already holds.
    /// </summary>
    private static void CarryQueuedMarks(TerminalManager.Models.Client c, TerminalManager.Models.Client old)
    {
        // Fields marked in the queued copy but not in this save. Example: old Os|Icon and new Os
        // give carry Icon, so the icon comes from old.Marks.
        var carry = old.MarkFieldsEdited & ~c.MarkFieldsEdited;
        if (carry == 0) return;
        var m = old.Marks;
        // A field this save marked itself is left alone; the newer edit wins.
        if (carry.HasFlag(MarkFields.Os)) c.Os = m.Os;
        if (carry.HasFlag(MarkFields.OsManual)) c.OsManual = m.OsManual;
        if (carry.HasFlag(MarkFields.Icon)) c.Icon = m.Icon;
        if (carry.HasFlag(MarkFields.IconColor)) c.IconColor = m.IconColor;
        // The carried fields are marked too, so a later merge carries them again.
        c.MarkFieldsEdited |= carry;
    }

    /// <summary>
    /// Queue rewrites do the same thing when the require-reveal flag flips mid-queue: the last
    /// encryption pin holds the redacted copy, and a save made while the mode is off writes
    /// that copy's empties through the drain. Carrying the pin's marks into the incoming
    /// payload is what lets the drain keep what the server has — that is what the pin is for.
    /// </summary>
    private static string WithQueuedMarks(string payload, string? prior)
    {
        // With nothing queued there is nothing to carry, and the payload is returned unchanged.
        if (prior == null) return payload;
        try
        {
            var old = JsonSerializer.Deserialize<TerminalManager.Models.Client>(prior);
            var next = JsonSerializer.Deserialize<TerminalManager.Models.Client>(payload);
            if (old == null || next == null) return payload;
            // Re-serializing is skipped when nothing would be carried, so the payload string stays
            // byte-identical.
            if ((old.MarkFieldsEdited & ~next.MarkFieldsEdited) == 0) return payload;
            CarryQueuedMarks(next, old);
            return JsonSerializer.Serialize(next);
        }
        catch (JsonException) { return payload; }
    }

    private void MergeStickyOutboxFlags(TerminalManager.Models.Credential c)
    {
        string? prior = c.Id >= 0 ? _store.PeekPayload("cred.update", c.Id)
                      : _store.PeekPayload("cred.update", c.Id) ?? _store.PeekPayload("cred.create", c.Id);
        if (prior == null) return;
        try
        {
            var old = JsonSerializer.Deserialize<TerminalManager.Models.Credential>(prior);
            // Credentials carry only the guard flag; they have no marks.
            if (old != null) c.SecretsDroppedByGuard |= old.SecretsDroppedByGuard;
        }
        catch (JsonException) { }
    }

    private void CloudDeleteClient(int id)
    { id = RealIdOf("conn", id);
        if (!QueueHoldsRow("conn", id) && TryCloudOnline(() =>
        {
            // The current stamp goes with the delete as its base, so the server can refuse it when
            // the row changed elsewhere.
            RunSync(() => _cloud.DeleteConnectionAsync(_cloudDbId, id, ConnStamp(id)), "CloudDeleteClient");
            MutateCachedCatalog(cat => cat with { Connections = (cat.Connections ?? []).Where(d => d.Id != id).ToList() });
        })) return;
        // Deleting offline must actually remove the row: its own queued writes shadow the delete in the same
        // queue (replaying would just recreate it).
        RefuseWriteWithoutEditRight();
        // For a temp id that is not Mapped, the create is removed locally along with links
        // pointing at it; nothing is queued.
        if (id < 0 && _store.DeleteTempRow("conn", id) != TempRowDeleted.Mapped) ClearTempReferences("conn", id);
        else
        { id = RealIdOf("conn", id); _store.RemoveOpsFor("conn.update", id);
          _store.Enqueue("conn.delete", id, null, ConnStamp(id)); }
        MutateCachedCatalog(cat => cat with { Connections = (cat.Connections ?? []).Where(d => d.Id != id).ToList() });
        _sync.NotifyChanged();
    }

    /// <summary>The server's vocabulary words for one credential — every field rides the same path a connection's password does.</summary>
    private Dictionary<string, object?> CloudCredentialPayload(Credential c)
    {
        // Group, public key and comment go out as "" rather than null.
        var payload = new Dictionary<string, object?> { ["name"] = c.Name, ["username"] = c.Username };
        payload["group_name"] = c.Group ?? "";
        payload["item_uid"] = c.Uid;
        AddCloudSecret(payload, "password", c.Password, c.ProtectedPassword, c.PasswordUnavailable, new("credentials", c.Uid));
        // The last argument is "" when the guard already dropped the secrets, so that clearing is
        // not requested twice.
        AddCloudSecret(payload, "totp_secret", c.TotpSecret, c.ProtectedTotpSecret, c.TotpUnavailable, new("credentials#totp", c.Uid),
                       c.SecretsDroppedByGuard ? "" : ClearWithWhenPerItemReveal());
        payload["kind"] = CredentialKinds.ToStorage(c.Kind);
        AddCloudSecret(payload, "private_key", c.PrivateKey, c.ProtectedPrivateKey, c.PrivateKeyUnavailable, new("credentials#privkey", c.Uid),
                       c.SecretsDroppedByGuard ? "" : ClearWithWhenPerItemReveal());
        AddCloudSecret(payload, "key_passphrase", c.KeyPassphrase, c.ProtectedKeyPassphrase, c.KeyPassphraseUnavailable, new("credentials#keypass", c.Uid),
                       c.SecretsDroppedByGuard ? "" : ClearWithWhenPerItemReveal());
        payload["public_key"] = c.PublicKey ?? "";
        payload["comment"] = c.Comment ?? "";
        return payload;
    }

    private void CloudInsertCredential(Credential c)
    {
        // Fallback: queue until the reconnect pull rebuilds the cached catalog.
        if (TryCloudOnline(() =>
        {
            var dto = RunSync(() => _cloud.CreateCredentialAsync(_cloudDbId, CloudCredentialPayload(c)), "CloudInsertCredential");
            OwnObject("cred", dto.Id, c);
            c.Id = dto.Id; c.Type = dto.Type; c.RowVersion = dto.UpdatedAt; c.CreatedBy = dto.CreatedBy; c.CreatedByName = dto.CreatedByName; c.CreatedByExists = dto.CreatedByExists;
            ApplyOnlineWrite(dto.UpdatedAt, cat => cat with { Credentials = [.. (cat.Credentials ?? []), CredentialToDto(c)] });
        }, out var catalogReady)) return;
        RefuseWriteWithoutEditRight();
        if (!catalogReady) RefuseCreateWithoutCatalog();
        c.Id = _store.NextTempId();
        OwnObject("cred", c.Id, c);
        _store.Enqueue("cred.create", c.Id, JsonSerializer.Serialize(SealedForOutbox(c)), null,
                       !catalogReady);
        MutateCachedCatalog(cat => cat with { Credentials = [.. (cat.Credentials ?? []), CredentialToDto(c)] });
        _sync.NotifyChanged();
    }

    private void CloudUpdateCredential(Credential c)
    {
        c.Id = RealIdOf("cred", c.Id);
        // A DELETE queued for this id lands later in the same queue and removes the row the PUT just saved.
        if (!QueueHoldsRow("cred", c.Id) && TryCloudOnline(() =>
        {
            var cloudPayload = CloudCredentialPayload(c);
            AddOwnerChange(cloudPayload, c.Id, true, c.CreatedBy, c.CreatedByName);
            var r = RunSync(() => _cloud.UpdateCredentialAsync(_cloudDbId, c.Id, WithBase(cloudPayload, CredBase(c))), "CloudUpdateCredential");
            c.RowVersion = r.UpdatedAt ?? c.RowVersion;
            ApplyOnlineWrite(r.UpdatedAt, cat => cat with { Credentials = ReplaceRow(cat.Credentials, CredentialToDto(c, r.UpdatedAt) with { CanEdit = CarriedCredentialRight(cat, c.Id) }) });
        })) return;
        RefuseWriteWithoutEditRight();
        MergeStickyOutboxFlags(c);
        var payload = JsonSerializer.Serialize(SealedForOutbox(WithoutUnchangedSecrets(c)));
        var dropped = false;
        var written = c.Id < 0 && _store.WriteTempRow("cred", c.Id, payload, out dropped);
        if (dropped) throw new InvalidOperationException(LocalizationService.T(DeletedHereRefusal));
        if (!written)
        { if (c.Id < 0)
            { c.Id = RealIdOf("cred", c.Id); // (as in CloudUpdateClient)
              payload = JsonSerializer.Serialize(SealedForOutbox(WithoutUnchangedSecrets(c))); }
            var prior = CredBase(c);
            if (prior != CredStamp(c.Id) || !_store.TryReplacePayload("cred.update", c.Id, payload))
                _store.Enqueue("cred.update", c.Id, payload, prior); }
        OwnObject("cred", c.Id, c);
        MutateCachedCatalog(cat => cat with { Credentials = ReplaceRow(cat.Credentials, CredentialToDto(c) with { CanEdit = CarriedCredentialRight(cat, c.Id) }) });
        _sync.NotifyChanged();
    }

    private void CloudDeleteCredential(int id)
    { id = RealIdOf("cred", id);
        if (!QueueHoldsRow("cred", id) && TryCloudOnline(() =>
        {
            RunSync(() => _cloud.DeleteCredentialAsync(_cloudDbId, id, CredStamp(id)), "CloudDeleteCredential");
            MutateCachedCatalog(cat => cat with { Credentials = (cat.Credentials ?? []).Where(d => d.Id != id).ToList() });
        })) return;
        // Deleting offline must actually remove the row — its own queued creates/updates shadow the delete in the
        // same queue (replaying would recreate it).
        RefuseWriteWithoutEditRight();
        // Same scheme as CloudDeleteClient: an unmapped temp create is removed outright along with
        // its references.
        if (id < 0 && _store.DeleteTempRow("cred", id) != TempRowDeleted.Mapped) ClearTempReferences("cred", id);
        else
        { id = RealIdOf("cred", id); _store.RemoveOpsFor("cred.update", id);
          _store.Enqueue("cred.delete", id, null, CredStamp(id)); }
        MutateCachedCatalog(cat => cat with { Credentials = (cat.Credentials ?? []).Where(d => d.Id != id).ToList() });
        _sync.NotifyChanged();
    }

    private void CloudInsertSnippet(Snippet s)
    {
        // The uid is set before either path, so an online create and a queued one carry the same
        // item_uid.
        if (string.IsNullOrEmpty(s.ItemUid)) s.ItemUid = Guid.NewGuid().ToString("N");
        // Fallback: queue until reconnect pull.
        if (TryCloudOnline(() =>
        {
            var dto = RunSync(() => _cloud.CreateSnippetAsync(_cloudDbId, SnippetPayload(s)), "CloudInsertSnippet");
            OwnObject("snippet", dto.Id, s);
            s.Id = dto.Id; s.RowVersion = dto.UpdatedAt; s.CreatedBy = dto.CreatedBy; s.CreatedByName = dto.CreatedByName; s.CreatedByExists = dto.CreatedByExists;
            ApplyOnlineWrite(dto.UpdatedAt, cat => cat with { Snippets = [.. (cat.Snippets ?? []), SnippetToDto(s)] });
        }, out var catalogReady)) return;
        if (!catalogReady) RefuseCreateWithoutCatalog();
        s.Id = _store.NextTempId();
        OwnObject("snippet", s.Id, s);
        _store.Enqueue("snippet.create", s.Id, JsonSerializer.Serialize(s), null, !catalogReady);
        MutateCachedCatalog(cat => cat with { Snippets = [.. (cat.Snippets ?? []), SnippetToDto(s)] });
        _sync.NotifyChanged();
    }

    private void CloudUpdateSnippet(Snippet s)
    {
        s.Id = RealIdOf("snippet", s.Id);
        // The uid is recovered from the cached catalogue when the caller lost it; the result is
        // null if the row isn't cached.
        if (string.IsNullOrEmpty(s.ItemUid)) s.ItemUid = CatalogSnapshot()?.Snippets?.FirstOrDefault(x => x.Id == s.Id)?.ItemUid;
        if (!QueueHoldsRow("snippet", s.Id) && TryCloudOnline(() =>
        {
            var r = RunSync(() => _cloud.UpdateSnippetAsync(_cloudDbId, s.Id, WithBase(SnippetPayload(s), SnippetBase(s))), "CloudUpdateSnippet");
            s.RowVersion = r.UpdatedAt ?? s.RowVersion;
            ApplyOnlineWrite(r.UpdatedAt, cat => cat with { Snippets = ReplaceRow(cat.Snippets, SnippetToDto(s, r.UpdatedAt)) });
        })) return;
        // Fallback update: queue it.
        var payload = JsonSerializer.Serialize(s);
        var dropped = false;
        var written = s.Id < 0 && _store.WriteTempRow("snippet", s.Id, payload, out dropped);
        if (dropped) throw new InvalidOperationException(LocalizationService.T(DeletedHereRefusal));
        if (!written)
        { if (s.Id < 0)
            { s.Id = RealIdOf("snippet", s.Id); // (as in CloudUpdateClient)
              payload = JsonSerializer.Serialize(s); }
            var prior = SnippetBase(s);
            if (prior != SnippetStamp(s.Id) || !_store.TryReplacePayload("snippet.update", s.Id, payload))
                _store.Enqueue("snippet.update", s.Id, payload, prior); }
        OwnObject("snippet", s.Id, s);
        MutateCachedCatalog(cat => cat with { Snippets = ReplaceRow(cat.Snippets, SnippetToDto(s, SnippetStamp(s.Id))) });
        _sync.NotifyChanged();
    }

    private void CloudDeleteSnippet(int id)
    {
        id = RealIdOf("snippet", id);
        if (!QueueHoldsRow("snippet", id) && TryCloudOnline(() =>
        {
            RunSync(() => _cloud.DeleteSnippetAsync(_cloudDbId, id, SnippetStamp(id)), "CloudDeleteSnippet");
            MutateCachedCatalog(cat => cat with { Snippets = (cat.Snippets ?? []).Where(d => d.Id != id).ToList() });
        })) return;
        // Fallback: an unsent create is cancelled outright; otherwise the delete is queued.
        if (id >= 0 || _store.DeleteTempRow("snippet", id) == TempRowDeleted.Mapped) // mapped: RealIdOf resolves it
        { id = RealIdOf("snippet", id); _store.RemoveOpsFor("snippet.update", id);
          _store.Enqueue("snippet.delete", id, null, SnippetStamp(id)); }
        MutateCachedCatalog(cat => cat with { Snippets = (cat.Snippets ?? []).Where(d => d.Id != id).ToList() });
        _sync.NotifyChanged();
    }

    // A queued create sits under a negative id that means nothing server-side, so a folder op against it would
    // share no recorded base with the pull that keeps applying it and the discard sweep would wipe the create.
    private void CloudFolderOp(string opKind, string treeKind, string path,
                               Action online, Func<BraromexCloudCatalog, BraromexCloudCatalog> mutate, int? credentialId = null, string? color = null)
    {
        // While any folder op is queued, new ones queue behind it, so folder ops reach the server
        // in the order they were made.
        if (!ReferencesUnsentRow(credentialId) && !_store.HasOpsFor("folder.", 0) &&
            TryCloudOnline(() => { online(); MutateCachedCatalog(mutate); })) return;
        // Folder ops queue under id 0; they belong to a path, not a row.
        _store.Enqueue(opKind, 0, JsonSerializer.Serialize(new FolderOpPayload(treeKind, path, null, credentialId, color)));
        // The cache applies the change immediately, so the UI shows it before the drain sends it.
        MutateCachedCatalog(mutate);
        _sync.NotifyChanged();
    }

    private static BraromexCloudCatalog WithBlobBase(BraromexCloudCatalog cat, bool isFolderState, string? baseFp) =>
        isFolderState ? cat with { FolderStateBase = baseFp } : cat with { ItemOrderBase = baseFp };

    private static BraromexCloudCatalog WithLayout(BraromexCloudCatalog cat, bool isFolderState, string? value) =>
        isFolderState ? cat with { FolderState = value } : cat with { ItemOrder = value };

    /// <summary>
    /// A second blob another device saved since our pull, re-read now: merges the two, sends the merge
    /// against THAT blob's base, and — if the server changed it again meanwhile — loops with the fresh
    /// pair. The rejected write reached nobody, so no side effect can stack twice.
    /// </summary>
    private bool TryRebaseLayout(bool isFolderState, string? seen, string mine,
                                 Func<string, string?, string?> send)
    {
        var original = mine;
        // At most three rounds. Each 409 turns the server blob into the new base ("seen") and the
        // merge into "mine", then re-reads.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            BraromexCloudCatalog cat;
            try { cat = RunSync(() => FetchCloudCatalogAsync(), "TryRebaseLayout"); }
            catch (Exception ex) when (SyncEngine.IsNetworkError(ex)) { _sync?.NoteOffline(); return false; }

            var theirs = isFolderState ? cat.FolderState : cat.ItemOrder;
            var theirBase = isFolderState ? cat.FolderStateBase : cat.ItemOrderBase;
            var merged = LayoutBlob.MergeWithBase(seen, mine, theirs, isFolderState);
            var sentBlob = theirs;
            var sentBase = theirBase;

            // When the merge adds nothing over the server's blob, no write is sent and the
            // server's blob and base are adopted as they are.
            if (!LayoutBlob.SameContent(merged, theirs, isFolderState))
            {
                // A null result from send keeps the server's base as the adopted one.
                try { sentBase = send(merged, theirBase) ?? theirBase; sentBlob = merged; }
                catch (BraromexCloudApiException ex) when (ex.StatusCode == 409)
                { seen = theirs; mine = merged; continue; }
                catch (Exception ex) when (SyncEngine.IsNetworkError(ex)) { _sync?.NoteOffline(); return false; }
            }

            var adopt = AdoptLayout(cat, isFolderState, sentBlob, sentBase);
            AppLog.Write("sync", $"{(isFolderState ? "folder state" : "item order")}: merged with the server's after 409 (round {attempt})");
            if (adopt != null) adopt();
            else if (!LayoutBlob.SameContent(sentBlob, original, isFolderState)) _sync?.NotifyCatalogChanged();
            return true;
        }
        // Reached after three consecutive 409s; the caller gets false even though every network
        // call succeeded.
        return false;
    }
}
