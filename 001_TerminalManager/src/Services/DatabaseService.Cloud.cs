using System.Text.Json;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services.Ai;

namespace TerminalManager.Services;

/* The hosted cloud database: the catalog it answers from, the outbox replay, and how secrets are
   carried in the catalog cache and the outbox (always sealed, never as plain text on disk). */
public partial class DatabaseService
{
    /// <summary>
    /// The catalog the cloud-mode methods answer from: the in-memory copy while it follows the
    /// store, else a fresh fetch (with the queued changes laid over it), else the cached copy while
    /// the server cannot be reached.
    /// </summary>
    private BraromexCloudCatalog CloudCatalog()
    {
        lock (_catalogLock)
        {
            if (_catalogCache != null && (_store == null || _catalogGen == _store.Generation))
                return _catalogCache;
            if (_sync?.IsOffline != true)
            {
                try
                {
                    var shown = _catalogCache ?? LoadCachedCatalog();
                    var fetched = WithQueuedRows(RunSync(FetchCloudCatalogAsync, nameof(CloudCatalog)), () => shown);
                    _catalogCache = fetched;
                    PersistCloudCatalog(fetched);
                    return fetched;
                }
                catch (Exception ex) when (SyncEngine.IsNetworkError(ex))
                {
                    _sync?.NoteOffline();
                }
            }
            _catalogCache = LoadCachedCatalog() ?? _catalogCache;
            return _catalogCache ?? throw new InvalidOperationException(LocalizationService.T(
                "This database has not been read on this device yet and the server cannot be reached. Connect once, then try again."));
        }
    }

    /// <summary>Fetches the catalog of this database from the server.</summary>
    private async Task<BraromexCloudCatalog> FetchCloudCatalogAsync()
        => await _cloud!.CatalogAsync(_cloudDbId).ConfigureAwait(false);

    /// <summary>Drops the in-memory catalog; the next read fetches it again.</summary>
    private void InvalidateCloud()
    {
        lock (_catalogLock) _catalogCache = null;
        Interlocked.Increment(ref _cloudInvalidations);
    }

    /// <summary>Drops the cached catalog of a cloud database (after a change made elsewhere, e.g. the vault); on the PAM gateway reads the catalogue again.</summary>
    public void InvalidateCloudCatalog()
    {
        if (_cloud != null) InvalidateCloud();
        else if (_pam != null) PamRefreshCatalog();
    }

    /// <summary>Fetches the catalog in the background right after sign-in, so the first window opens from memory.</summary>
    public async Task PrewarmCatalogAsync()
    {
        if (_cloud == null) return;
        try { await Task.Run(CloudCatalog).ConfigureAwait(false); }
        catch (Exception ex) { AppLog.Write("sync", "catalog prewarm failed: " + ex.Message); }
    }

    /// <summary>The folder-state and item-order blobs as the catalog (or the local store) holds them now.</summary>
    public (string? FolderState, string? ItemOrder) CachedOrderingBlobs()
    {
        if (_cloud == null) return (GetMetaValue("folder_state"), GetMetaValue("item_order"));
        var cat = CatalogSnapshot();
        return (cat?.FolderState, cat?.ItemOrder);
    }

    /// <summary>The vault as the server holds it now (not the cached copy), or null outside cloud mode.</summary>
    public BraromexCloudVault? FetchVaultFromServer()
    {
        if (_cloud == null) return null;
        InvalidateCloud();
        return CloudCatalog().Vault;
    }

    /// <summary>Stores a new recovery wrap of the cloud vault key on the server.</summary>
    public void SetCloudRecoveryWrap(string saltHex, string wrap)
    {
        if (_cloud == null) throw new NotSupportedException("SetCloudRecoveryWrap is only valid in cloud mode.");
        RunSync(() => _cloud.VaultRecoveryWrapAsync(_cloudDbId, saltHex, wrap), nameof(SetCloudRecoveryWrap));
        InvalidateCloud();
    }

    /// <summary>The sealed AI keys of the cloud database, for a vault re-key.</summary>
    public List<StoredSecret> GetCloudAiSecrets()
    {
        if (_cloud == null) return new List<StoredSecret>();
        return (CloudCatalog().AiKeys ?? new List<BraromexCloudAiKey>())
            .Where(k => !string.IsNullOrEmpty(k.KeyCiphertext))
            .Select(k => new StoredSecret("ai_keys", k.Id, k.Uid, k.KeyCiphertext))
            .ToList();
    }

    /// <summary>The label of one of the signed-in account's own cloud AI keys, or null for a colleague's.</summary>
    public string? CloudAiKeyName(int keyId)
    {
        if (_cloud == null || AuthService.CurrentUser is not { } me) return null;
        return GetAiKeys(me.Id).FirstOrDefault(k => k.Id == keyId) is { } own
            ? (string.IsNullOrWhiteSpace(own.Label) ? AiProviders.DisplayName(own.Provider) : own.Label)
            : null;
    }

    /// <summary>Re-seals every secret still waiting in the outbox from the old vault key to the new one.</summary>
    public void ResealOutboxSecrets(byte[] oldKey, byte[] newKey)
    {
        if (_store == null) return;
        foreach (var op in _store.SnapshotOutbox())
        {
            if (string.IsNullOrEmpty(op.PayloadJson)) continue;
            var entity = op.Kind.Split('.')[0];
            string? resealed = entity switch
            {
                "conn" => Reseal(JsonSerializer.Deserialize<Client>(op.PayloadJson), oldKey, newKey),
                "cred" => Reseal(JsonSerializer.Deserialize<Credential>(op.PayloadJson), oldKey, newKey),
                _ => null,
            };
            if (resealed != null && resealed != op.PayloadJson) _store.TryReplacePayload(op.Kind, op.EntityId, resealed);
        }
    }

    private static string? Reseal<T>(T? model, byte[] oldKey, byte[] newKey) where T : class
    {
        if (model == null) return null;
        foreach (var s in SecretsOf(model))
            if (CryptoService.IsMasterKeyProtected(s.Protected)
                && CryptoService.TryUnprotectWith(oldKey, s.Protected, s.Ref, out var plain) && plain != null)
                s.Set(plain: null, protectedBlob: CryptoService.ProtectWith(newKey, plain, s.Ref), unavailable: s.Unavailable);
        return JsonSerializer.Serialize(model);
    }

    /// <summary>
    /// Sends a layout blob (folder state or item order) against the base this device last saw. A
    /// refusal because another device changed it meanwhile is merged and resent; while offline
    /// the blob is queued.
    /// </summary>
    private void CloudSetBlob(string kind, string json, Func<string, string?, string?> send)
    {
        var isFolderState = kind == "folderstate.set";
        var cat = CatalogSnapshot();
        var seen = cat == null ? null : isFolderState ? cat.FolderState : cat.ItemOrder;
        var seenBase = cat == null ? null : isFolderState ? cat.FolderStateBase : cat.ItemOrderBase;
        if (_sync?.IsOffline != true)
        {
            try
            {
                var newBase = send(json, seenBase);
                MutateCachedCatalog(c => WithBlobBase(WithLayout(c, isFolderState, json), isFolderState, newBase ?? seenBase));
                return;
            }
            catch (BraromexCloudApiException ex) when (ex.StatusCode == 409)
            {
                if (TryRebaseLayout(isFolderState, seen, json, send)) return;
            }
            catch (Exception ex) when (SyncEngine.IsNetworkError(ex))
            {
                _sync?.NoteOffline();
            }
        }
        if (!_store!.TryReplacePayload(kind, 0, json))
            _store.Enqueue(kind, 0, json, PgLayoutBasePrefix + seen, null);
        MutateQueuedLayout(c => WithLayout(c, isFolderState, json));
        _sync?.NotifyChanged();
    }

    /// <summary>
    /// After a merged layout was sent, takes the server's catalog with the sent blob and its base
    /// as the cached one; returns the change notification to raise, or null when nothing moved.
    /// </summary>
    private Action? AdoptLayout(BraromexCloudCatalog cat, bool isFolderState, string? sentBlob, string? sentBase)
    {
        lock (_catalogLock)
        {
            var previous = _catalogCache;
            var next = WithBlobBase(WithLayout(cat, isFolderState, sentBlob), isFolderState, sentBase);
            _catalogCache = next;
            PersistCloudCatalog(next);
            return previous == null ? null : ChangeReport(previous, next);
        }
    }

    /// <summary>Whether the viewer may see saved passwords on this database.</summary>
    private bool CloudCanReveal()
    {
        var access = CloudCatalog().Access;
        return access == null || access.IsAdmin || access.CanRevealPasswords;
    }

    /// <summary>Whether the connection row sends a password of its own (it uses no credential).</summary>
    private static bool SendsOwnPassword(Client c) => (c.CredentialId ?? 0) == 0;

    /// <summary>
    /// One secret as the catalog delivers it: a plain value, or a sealed one opened here when the
    /// key allows; a secret withheld or unreadable stays unavailable with its sealed form kept.
    /// </summary>
    private static string? CloudSecret(string? stored, string? state, SecretRef secret, bool canReveal, bool? revealed,
        out string? protectedBlob, out bool unavailable)
    {
        protectedBlob = null;
        unavailable = false;
        if (!canReveal || revealed == false)
        {
            unavailable = !string.IsNullOrEmpty(stored) || state == "encrypted";
            protectedBlob = CryptoService.IsProtected(stored) ? stored : null;
            return null;
        }
        if (string.IsNullOrEmpty(stored)) { unavailable = state == "encrypted"; return null; }
        if (!CryptoService.IsProtected(stored)) return stored;
        protectedBlob = stored;
        if (CryptoService.IsMasterKeyProtected(stored) ? CryptoService.TryUnprotect(stored, secret, out var plain)
                                                       : CryptoService.TryUnprotectLocal(stored, out plain))
            return plain;
        unavailable = true;
        return null;
    }

    private Client CloudToClient(BraromexCloudConnectionDto d, bool canReveal)
    {
        var uid = d.ItemUid ?? "";
        var c = new Client
        {
            Id = d.Id,
            Name = d.Name ?? "",
            Type = d.Type ?? "ssh",
            Host = d.Host ?? "",
            Port = d.Port ?? 22,
            Username = d.Username ?? "",
            Group = string.IsNullOrEmpty(d.Group) ? null : d.Group,
            Notes = string.IsNullOrEmpty(d.Notes) ? null : d.Notes,
            CredentialId = d.CredentialId is > 0 ? d.CredentialId : null,
            IsFavorite = d.IsFavorite,
            Tags = d.Tags,
            LastConnectedAt = ParseStamp(d.LastConnectedAt),
            LastConnectedBy = d.LastConnectedBy,
            SshAuthMethod = d.SshAuthMethod,
            SshPrivateKeyPath = d.SshPrivateKeyPath,
            SshKeepAliveSeconds = d.SshKeepAliveSeconds,
            SshConnectTimeoutSeconds = d.SshConnectTimeoutSeconds,
            SshJumpHostId = d.SshJumpHostId,
            SshIsJumpHost = d.SshIsJumpHost,
            TerminalRightClickMode = d.TerminalRightClickMode,
            LinkAgentId = d.LinkAgentId,
            Rdp = DeserializeOrNew<RdpOptions>(d.RdpOptions),
            Protocol = DeserializeOrNew<ProtocolOptions>(d.ProtocolOptions),
            Uid = uid,
            CreatedBy = d.CreatedBy,
            CreatedByName = d.CreatedByName,
            CreatedByExists = d.CreatedByExists,
            RowVersion = d.UpdatedAt,
            Os = d.Os,
            OsManual = d.OsManual ?? false,
            Icon = d.Icon,
            IconColor = d.IconColor,
        };
        c.Password = CloudSecret(d.Password, d.PasswordState,
            new SecretRef(string.IsNullOrEmpty(d.SecretSlot) ? "clients" : d.SecretSlot, string.IsNullOrEmpty(d.SecretUid) ? uid : d.SecretUid),
            canReveal, d.Revealed, out var pw, out var pwOut);
        c.ProtectedPassword = pw; c.PasswordUnavailable = pwOut;
        c.SshKeyPassphrase = CloudSecret(d.SshKeyPassphrase, null, new SecretRef("clients#keypass", uid), canReveal, d.Revealed, out var kp, out var kpOut);
        c.ProtectedKeyPassphrase = kp; c.KeyPassphraseUnavailable = kpOut;
        c.SshKey = CloudSecret(d.SshKey, null, new SecretRef("clients#sshkey", uid), canReveal, d.Revealed, out var key, out var keyOut);
        c.ProtectedSshKey = key; c.SshKeyUnavailable = keyOut;
        c.MarksEdited = false;
        return c;
    }

    private Credential CloudToCredential(BraromexCloudCredentialDto d, bool canReveal)
    {
        var uid = d.ItemUid ?? "";
        var c = new Credential
        {
            Id = d.Id,
            Name = d.Name ?? "",
            Username = d.Username ?? "",
            Group = string.IsNullOrEmpty(d.Group) ? null : d.Group,
            Uid = uid,
            Kind = CredentialKinds.Parse(d.Kind),
            PublicKey = d.PublicKey,
            Comment = d.Comment,
            CreatedBy = d.CreatedBy,
            CreatedByName = d.CreatedByName,
            CreatedByExists = d.CreatedByExists,
            RowVersion = d.UpdatedAt,
        };
        c.Password = CloudSecret(d.Password, d.PasswordState, new SecretRef("credentials", uid), canReveal, d.Revealed, out var pw, out var pwOut);
        c.ProtectedPassword = pw; c.PasswordUnavailable = pwOut;
        c.PasswordWithheldByPortal = pwOut && string.IsNullOrEmpty(pw);
        c.TotpSecret = CloudSecret(d.TotpSecret, null, new SecretRef("credentials#totp", uid), canReveal, d.Revealed, out var totp, out var totpOut);
        c.ProtectedTotpSecret = totp; c.TotpUnavailable = totpOut;
        c.PrivateKey = CloudSecret(d.PrivateKey, null, new SecretRef("credentials#privkey", uid), canReveal, d.Revealed, out var key, out var keyOut);
        c.ProtectedPrivateKey = key; c.PrivateKeyUnavailable = keyOut;
        c.KeyPassphrase = CloudSecret(d.KeyPassphrase, null, new SecretRef("credentials#keypass", uid), canReveal, d.Revealed, out var kp, out var kpOut);
        c.ProtectedKeyPassphrase = kp; c.KeyPassphraseUnavailable = kpOut;
        return c;
    }

    /// <summary>
    /// Adds one secret to a payload for the server: nothing when it is unavailable here (the
    /// server keeps what it has), <paramref name="clear"/> (or "") when it was emptied, otherwise
    /// the value sealed under the master key when one is loaded, else as typed.
    /// </summary>
    private static void AddCloudSecret(Dictionary<string, object?> payload, string name, string? plain,
        string? protectedBlob, bool unavailable, SecretRef secret, string? clear = null)
    {
        if (string.IsNullOrEmpty(plain))
        {
            if (unavailable)
            {
                if (CryptoService.IsMasterKeyProtected(protectedBlob)) payload[name] = protectedBlob;
                return;
            }
            payload[name] = clear ?? "";
            return;
        }
        payload[name] = CryptoService.MasterKeyLoaded ? CryptoService.Protect(plain, secret) : plain;
    }

    // ---- Outbox models --------------------------------------------------------------------------

    /// <summary>One secret field of a Client or Credential model, with its slot and a setter for all three of its properties.</summary>
    private sealed record SecretField(string Column, string? Plain, string? Protected, bool Unavailable, SecretRef Ref,
        Action<string?, string?, bool> Setter)
    {
        public void Set(string? plain, string? protectedBlob, bool unavailable) => Setter(plain, protectedBlob, unavailable);
    }

    private static IEnumerable<SecretField> SecretsOf(object model) => model switch
    {
        Client c =>
        [
            new("password", c.Password, c.ProtectedPassword, c.PasswordUnavailable, new("clients", c.Uid),
                (p, b, u) => { c.Password = p; c.ProtectedPassword = b; c.PasswordUnavailable = u; }),
            new("ssh_key_passphrase", c.SshKeyPassphrase, c.ProtectedKeyPassphrase, c.KeyPassphraseUnavailable, new("clients#keypass", c.Uid),
                (p, b, u) => { c.SshKeyPassphrase = p; c.ProtectedKeyPassphrase = b; c.KeyPassphraseUnavailable = u; }),
            new("ssh_key", c.SshKey, c.ProtectedSshKey, c.SshKeyUnavailable, new("clients#sshkey", c.Uid),
                (p, b, u) => { c.SshKey = p; c.ProtectedSshKey = b; c.SshKeyUnavailable = u; }),
        ],
        Credential c =>
        [
            new("password", c.Password, c.ProtectedPassword, c.PasswordUnavailable, new("credentials", c.Uid),
                (p, b, u) => { c.Password = p; c.ProtectedPassword = b; c.PasswordUnavailable = u; }),
            new("totp_secret", c.TotpSecret, c.ProtectedTotpSecret, c.TotpUnavailable, new("credentials#totp", c.Uid),
                (p, b, u) => { c.TotpSecret = p; c.ProtectedTotpSecret = b; c.TotpUnavailable = u; }),
            new("private_key", c.PrivateKey, c.ProtectedPrivateKey, c.PrivateKeyUnavailable, new("credentials#privkey", c.Uid),
                (p, b, u) => { c.PrivateKey = p; c.ProtectedPrivateKey = b; c.PrivateKeyUnavailable = u; }),
            new("key_passphrase", c.KeyPassphrase, c.ProtectedKeyPassphrase, c.KeyPassphraseUnavailable, new("credentials#keypass", c.Uid),
                (p, b, u) => { c.KeyPassphrase = p; c.ProtectedKeyPassphrase = b; c.KeyPassphraseUnavailable = u; }),
        ],
        _ => [],
    };

    /// <summary>
    /// A copy of the model for the outbox file: every plain secret sealed (under the master key
    /// when loaded, else for the current Windows user), so no secret reaches the disk in plain text.
    /// </summary>
    private static T SealedForOutbox<T>(T model) where T : class
    {
        var copy = JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(model))!;
        foreach (var s in SecretsOf(copy))
        {
            if (string.IsNullOrEmpty(s.Plain)) continue;
            var sealedValue = CryptoService.MasterKeyLoaded
                ? CryptoService.Protect(s.Plain, s.Ref)
                : CryptoService.ProtectForCurrentWindowsUser(s.Plain);
            s.Set(null, sealedValue, false);
        }
        return copy;
    }

    /// <summary><see cref="SealedForOutbox{T}"/> for a model of any queued entity; other models are returned as they are.</summary>
    private static object SealedOutboxModel(object model) => model switch
    {
        Client c => SealedForOutbox(c),
        Credential c => SealedForOutbox(c),
        _ => model,
    };

    /// <summary>
    /// Opens the sealed secrets of a queued model before it is replayed. On a database with a
    /// master password, a master-password secret that cannot be opened holds the change until
    /// the vault is unlocked (or parks it when this vault's key does not open it). Any other
    /// secret that cannot be opened here (no master password any more, or sealed on another
    /// computer) is left out: the replay keeps the stored secret of the row instead of writing over it.
    /// </summary>
    private (T Model, VaultLessReplay? LeftOut) PrepareVaultLessReplay<T>(T? model, bool? isCreate = null, int? rowId = null)
        where T : class
    {
        if (model == null) throw new InvalidOperationException("The queued change holds no data.");
        VaultLessReplay? leftOut = null;
        foreach (var s in SecretsOf(model))
        {
            if (!string.IsNullOrEmpty(s.Plain) || string.IsNullOrEmpty(s.Protected) || s.Unavailable) continue;
            var opened = CryptoService.IsMasterKeyProtected(s.Protected)
                ? CryptoService.TryUnprotect(s.Protected, s.Ref, out var plain)
                : CryptoService.TryUnprotectLocal(s.Protected, out plain);
            if (opened && plain != null)
            {
                s.Set(plain, null, false);
                continue;
            }
            if (CryptoService.IsMasterKeyProtected(s.Protected) && !HasNoMasterPassword())
                throw CryptoService.MasterKeyLoaded && (VaultService.KeyOwnerDb is not { } owner || owner == DatabasePath)
                    ? new VaultSecretUnreadableException()
                    : new VaultLockedException();
            s.Set(null, s.Protected, true);
            leftOut ??= new VaultLessReplay { RowId = rowId, IsCreate = isCreate ?? rowId == null };
            leftOut.Columns.Add(s.Column);
            leftOut.AnyOut = true;
        }
        return (model, leftOut);
    }

    /// <summary>
    /// For an update whose secrets were left out: the row keeps its stored secrets in those
    /// columns. Returns the row's version at that read, the base the update is made against.
    /// </summary>
    private string? KeepLeftOutSecretsOfRow(object model, VaultLessReplay leftOut)
    {
        var (table, id) = model switch
        {
            Client c => ("clients", c.Id),
            Credential c => ("credentials", c.Id),
            _ => throw new ArgumentException("Unknown model", nameof(model)),
        };
        var fields = SecretsOf(model).Where(s => leftOut.Columns.Contains(s.Column)).ToList();
        if (fields.Count == 0) return null;
        foreach (var row in _sql.Query($"SELECT updated_at, {string.Join(", ", fields.Select(f => f.Column))} FROM {table} WHERE id=$id",
                     new SqlArg("$id", id)))
        {
            foreach (var f in fields)
            {
                var stored = row.IsNull(f.Column) ? null : row.GetString(f.Column);
                f.Set(null, stored, !string.IsNullOrEmpty(stored));
            }
            return row.IsNull("updated_at") ? null : row.GetString("updated_at");
        }
        return null;
    }

    /// <summary>The payload of an update with the version it was made against, so the server refuses it when the row moved since.</summary>
    private static object WithBase(object payload, string? baseUpdatedAt)
    {
        if (baseUpdatedAt == null) return payload;
        var node = JsonSerializer.SerializeToNode(payload) as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
        node["base_updated_at"] = baseUpdatedAt;
        return node;
    }

    /// <summary>Tells the sync engine that a replayed change went out without secrets it could not open here.</summary>
    private void NoteLeftOut(OutboxOp op, VaultLessReplay? leftOut)
    {
        if (leftOut?.AnyOut != true) return;
        AppLog.Write("sync", $"{op.Kind} {op.EntityId}: sent without {leftOut.Columns.Count} secret(s) that cannot be opened on this computer");
        _sync?.NoteSecretsDroppedWithoutVault(op.Kind.Split('.')[0], op.EntityId, leftOut.Columns.Count);
    }

    /// <summary>
    /// A replay seals with the key loaded when it starts: the key binding of this flow stops it
    /// when the key is replaced meanwhile (the change stays queued), and on a database without a
    /// master password a key opened for another database never seals into this one.
    /// </summary>
    private void BindReplayToThisDatabase()
    {
        CryptoService.BeginOpKeyBinding();
        CryptoService.AssertOpKeyFor(!HasNoMasterPassword());
    }

    /// <summary>Records that a queued create now has its server row, and points the open model at it.</summary>
    private void MapTempId(string entity, int tempId, int realId, string? stamp)
    {
        _store!.MapTempId(entity, tempId, realId, stamp);
        OwnObjectMapped(entity, tempId, realId, stamp);
    }

    /// <summary>Removes links to a queued create that was dropped before it reached the server.</summary>
    private void ClearTempReferences(string entity, int tempId)
    {
        if (entity == "cred")
        {
            MutateCachedCatalog(cat => cat with
            {
                Connections = (cat.Connections ?? []).Select(d => d.CredentialId == tempId ? d with { CredentialId = null, CredentialName = null } : d).ToList(),
                FolderCredentials = (cat.FolderCredentials ?? []).Where(f => f.CredentialId != tempId).ToList(),
            });
        }
        else if (entity == "conn")
        {
            MutateCachedCatalog(cat => cat with
            {
                Connections = (cat.Connections ?? []).Select(d => d.SshJumpHostId == tempId ? d with { SshJumpHostId = null } : d).ToList(),
            });
        }
    }

    /// <summary>A queued create the user discarded: the open model forgets its temp id.</summary>
    private void ReleaseDiscardedCreate(OutboxOp op)
    {
        var entity = op.Kind.Split('.')[0];
        lock (_ownObjects) _ownObjects.Remove((entity, op.EntityId));
        ClearTempReferences(entity, op.EntityId);
        MutateCachedCatalog(cat => entity switch
        {
            "conn" => cat with { Connections = (cat.Connections ?? []).Where(d => d.Id != op.EntityId).ToList() },
            "cred" => cat with { Credentials = (cat.Credentials ?? []).Where(d => d.Id != op.EntityId).ToList() },
            "snippet" => cat with { Snippets = (cat.Snippets ?? []).Where(d => d.Id != op.EntityId).ToList() },
            _ => cat,
        });
    }

    /// <summary>
    /// A layout op parked as a conflict at the last start goes back into the queue: layouts merge
    /// with the server's on replay, so they never need the user's choice.
    /// </summary>
    private void RequeueParkedLayoutConflicts()
    {
        if (_store == null) return;
        foreach (var conflict in _store.SnapshotConflicts())
        {
            if (conflict.Op.Kind is not ("folderstate.set" or "itemorder.set")) continue;
            _store.ResolveConflict(conflict.Seq, keepMine: true, currentStamp: null);
        }
    }

    /// <summary>One queued change, replayed against the cloud server.</summary>
    private async Task ReplayCloudOpAsync(OutboxOp op)
    {
        await Task.Run(() =>
        {
            BindReplayToThisDatabase();
            _replayingQueuedOp.Value = true;
            try { ReplayCloudOp(op); }
            finally { _replayingQueuedOp.Value = false; }
        }).ConfigureAwait(false);
    }

    private void ReplayCloudOp(OutboxOp op)
    {
        VaultLessReplay? vaultLess = null;
        var entity = op.Kind.Split('.')[0];
        switch (op.Kind)
        {
            case "conn.create":
            {
                var (c, b) = PrepareVaultLessReplay(JsonSerializer.Deserialize<Client>(op.PayloadJson));
                vaultLess = b;
                // A link to a row created offline goes out under the id its create was given, as online.
                c.CredentialId = RealIdOf("cred", c.CredentialId); c.SshJumpHostId = RealIdOf("conn", c.SshJumpHostId);
                if (!_store!.MarkAttempted(op.Seq, op.PayloadJson)) return;
                var r = RunSync(() => _cloud!.CreateConnectionAsync(_cloudDbId, CloudClientPayload(c, isCreate: true)), op.Kind);
                if (op.EntityId < 0) MapTempId("conn", op.EntityId, r.Id, r.UpdatedAt);
                break;
            }
            case "conn.update":
            {
                var (c, b) = PrepareVaultLessReplay(JsonSerializer.Deserialize<Client>(op.PayloadJson), false, op.EntityId);
                vaultLess = b;
                c.Id = op.EntityId;
                c.CredentialId = RealIdOf("cred", c.CredentialId); c.SshJumpHostId = RealIdOf("conn", c.SshJumpHostId);
                var payload = CloudClientPayload(c);
                // An owner picked offline goes out as SendCloudClientUpdate sends it online.
                AddOwnerChange(payload, c.Id, false, c.CreatedBy, c.CreatedByName);
                KeepAgentUnlessQueued(payload, op.PayloadJson);
                var r = RunSync(() => _cloud!.UpdateConnectionAsync(_cloudDbId, c.Id, WithBase(payload, op.BaseUpdatedAt)), op.Kind);
                OwnWriteLanded("conn", c.Id, op.BaseUpdatedAt, r.UpdatedAt);
                break;
            }
            case "conn.delete":
                RunSync(() => _cloud!.DeleteConnectionAsync(_cloudDbId, op.EntityId, op.BaseUpdatedAt), op.Kind);
                break;
            case "cred.create":
            {
                var (c, b) = PrepareVaultLessReplay(JsonSerializer.Deserialize<Credential>(op.PayloadJson));
                vaultLess = b;
                if (!_store!.MarkAttempted(op.Seq, op.PayloadJson)) return;
                var dto = RunSync(() => _cloud!.CreateCredentialAsync(_cloudDbId, CloudCredentialPayload(c)), op.Kind);
                if (op.EntityId < 0) MapTempId("cred", op.EntityId, dto.Id, dto.UpdatedAt);
                break;
            }
            case "cred.update":
            {
                var (c, b) = PrepareVaultLessReplay(JsonSerializer.Deserialize<Credential>(op.PayloadJson), false, op.EntityId);
                vaultLess = b;
                c.Id = op.EntityId;
                var r = RunSync(() => _cloud!.UpdateCredentialAsync(_cloudDbId, c.Id, WithBase(CloudCredentialPayload(c), op.BaseUpdatedAt)), op.Kind);
                OwnWriteLanded("cred", c.Id, op.BaseUpdatedAt, r.UpdatedAt);
                break;
            }
            case "cred.delete":
                RunSync(() => _cloud!.DeleteCredentialAsync(_cloudDbId, op.EntityId, op.BaseUpdatedAt), op.Kind);
                break;
            case "snippet.create":
            {
                var s = JsonSerializer.Deserialize<Snippet>(op.PayloadJson)!;
                if (!_store!.MarkAttempted(op.Seq, op.PayloadJson)) return;
                var r = RunSync(() => _cloud!.CreateSnippetAsync(_cloudDbId, SnippetCreatePayload(s)), op.Kind);
                if (op.EntityId < 0) MapTempId("snippet", op.EntityId, r.Id, r.UpdatedAt);
                break;
            }
            case "snippet.update":
            {
                var s = JsonSerializer.Deserialize<Snippet>(op.PayloadJson)!;
                var r = RunSync(() => _cloud!.UpdateSnippetAsync(_cloudDbId, op.EntityId, WithBase(SnippetPayload(s), op.BaseUpdatedAt)), op.Kind);
                OwnWriteLanded("snippet", op.EntityId, op.BaseUpdatedAt, r.UpdatedAt);
                break;
            }
            case "snippet.delete":
                RunSync(() => _cloud!.DeleteSnippetAsync(_cloudDbId, op.EntityId, op.BaseUpdatedAt), op.Kind);
                break;
            case "folder.add":
            {
                var p = JsonSerializer.Deserialize<FolderOpPayload>(op.PayloadJson)!;
                RunSync(() => _cloud!.AddFolderAsync(_cloudDbId, p.Kind, PortalFolderPath(p.Path)), op.Kind);
                break;
            }
            case "folder.delete":
            {
                var p = JsonSerializer.Deserialize<FolderOpPayload>(op.PayloadJson)!;
                RunSync(() => _cloud!.DeleteFolderAsync(_cloudDbId, p.Kind, PortalFolderPath(p.Path)), op.Kind);
                break;
            }
            case "folder.setcred":
            {
                var p = JsonSerializer.Deserialize<FolderOpPayload>(op.PayloadJson)!;
                RunSync(() => _cloud!.SetFolderCredentialAsync(_cloudDbId, PortalFolderPath(p.Path), RealIdOf("cred", p.CredentialId)), op.Kind);
                break;
            }
            case "folder.setcolor":
            {
                var p = JsonSerializer.Deserialize<FolderOpPayload>(op.PayloadJson)!;
                // The payload keeps the store's tree name ("conn"/"cred"); the server takes the wire name, as SetFolderColor sends it online.
                var tree = p.Kind == "cred" ? FolderTreeKind.Credentials : FolderTreeKind.Connections;
                RunSync(() => _cloud!.SetFolderColorAsync(_cloudDbId, ConnectionMarks.WireName(tree), PortalFolderPath(p.Path), p.Color), op.Kind);
                break;
            }
            case "folderstate.set":
            case "itemorder.set":
            {
                var isFolderState = op.Kind == "folderstate.set";
                var baseTag = op.BaseUpdatedAt;
                var seen = baseTag != null && baseTag.StartsWith(PgLayoutBasePrefix, StringComparison.Ordinal) && baseTag.Length > PgLayoutBasePrefix.Length
                    ? baseTag[PgLayoutBasePrefix.Length..] : null;
                Func<string, string?, string?> send = isFolderState
                    ? (value, base_) => RunSync(() => _cloud!.SetFolderStateAsync(_cloudDbId, value, base_), op.Kind)
                    : (value, base_) => RunSync(() => _cloud!.SetItemOrderAsync(_cloudDbId, value, base_), op.Kind);
                if (!TryRebaseLayout(isFolderState, seen, op.PayloadJson ?? "", send))
                    _sync?.NoteLayoutRefused(op.Kind, 409);
                break;
            }
            default:
                AppLog.Write("sync", $"unknown cloud outbox op {op.Kind} — parked");
                throw new InvalidOperationException(LocalizationService.T(
                    "This change was saved by a newer version of the app, and this version cannot send it."));
        }
        if (entity is "conn" or "cred" or "snippet") InvalidateCloud();
        NoteLeftOut(op, vaultLess);
    }
}
