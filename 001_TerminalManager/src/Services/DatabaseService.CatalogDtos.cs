using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TerminalManager.Models;

namespace TerminalManager.Services
{
    public partial class DatabaseService
    {
        /// <summary>A hash of the catalog's content with server-owned stamps and per-reader fields left out, and its rows and folders in a stable order.</summary>
        private static string CatalogFingerprint(BraromexCloudCatalog c)
        {
            // Server-owned stamps, per-reader fields and usage fields are blanked, and every list
            // is put in ordinal or id order. Two catalogs that differ only in these fields, or in
            // the order rows arrive, therefore hash the same and raise no catalog change notice.
            var stripped = c with
            {
                ServerTime = null, Deleted = null,
                FolderStateBase = null, ItemOrderBase = null, PerItemEdit = null,
                Connections = c.Connections?.Select(d =>
                {
                    // CanEdit is reduced to false or null, so only a lost edit right changes the
                    // hash; a granted or unknown right hashes the same. A null OsManual is treated
                    // as false so null and false do not count as a change.
                    var n = d with { Revealed = default, LastConnectedAt = null, LastConnectedBy = null, OsManual = d.OsManual ?? false, CanEdit = c.EditRightOf(d.Id, d.CanEdit) is false ? false : null };
                    return n;
                }).OrderBy(d => d.Id).ToList(),
                Credentials = c.Credentials?.Select(d =>
                {
                    // Credentials follow the same rule as connections: the reveal state is dropped
                    // and CanEdit is kept only when it is false.
                    var n = d with { Revealed = default, CanEdit = c.EditRightOf(d.Id, d.CanEdit) is false ? false : null };
                    return n;
                }).OrderBy(d => d.Id).ToList(),
                Snippets       = c.Snippets?.OrderBy(d => d.Id).ToList(),
                ConnFolders    = c.ConnFolders?.Order(StringComparer.Ordinal).ToList(),
                CredFolders    = c.CredFolders?.Order(StringComparer.Ordinal).ToList(),
                FolderCredentials = c.FolderCredentials?.OrderBy(f => f.Path, StringComparer.Ordinal).ToList(),
                FolderColors      = c.FolderColors?.OrderBy(f => f.Path, StringComparer.Ordinal).ToList(),
                CredFolderColors  = c.CredFolderColors?.OrderBy(f => f.Path, StringComparer.Ordinal).ToList(),
            };
            // JSON of the stripped record, hashed with SHA-256 and written as 64 uppercase hex
            // characters.
            return Convert.ToHexString(SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(stripped)));
        }

        /// <returns>An action that notifies a catalog change, else a usage change, or null when there is no previous catalog or nothing changed.</returns>
        private Action? ChangeReport(BraromexCloudCatalog? previous, BraromexCloudCatalog next)
        {
            // With no previous catalog there is nothing to compare against, so the first load
            // raises no notice.
            if (previous == null) return null;
            // A content change takes precedence over a usage change, so at most one notice is
            // raised.
            if (CatalogFingerprint(previous) != CatalogFingerprint(next))
                return () => _sync?.NotifyCatalogChanged();
            if (UsageFingerprint(previous) != UsageFingerprint(next))
                return () => _sync?.NotifyUsageChanged();
            return null;
        }

        private static string SecretStateOf(string? stored)
            => string.IsNullOrEmpty(stored) ? "empty" : CryptoService.IsProtected(stored) ? "encrypted" : "plain";

        /// <summary>
        /// The value to store in the offline cache for one secret field. An unavailable secret with no plaintext keeps its protected blob;
        /// otherwise the plaintext is protected to <paramref name="secret"/> when possible and kept as is when not.
        /// </summary>
        private static string? CloudCacheSecret(string? plain, string? protectedBlob, bool unavailable, in SecretRef secret)
        {
            // A locked secret with no plaintext keeps its existing protected blob instead of being
            // cleared from the cache.
            if (unavailable && string.IsNullOrEmpty(plain)) return protectedBlob;
            if (string.IsNullOrEmpty(plain)) return null;
            // If protection fails, the plaintext is cached as is rather than dropped.
            return CryptoService.TryProtect(plain, secret, out var p) ? p : plain;
        }

        /// <summary>
        /// Usage fields come from the basis catalog's row when one is given, else from the cached
        /// row. The mark fields always use the cached row as the prior.
        /// </summary>
        private BraromexCloudConnectionDto ClientToDto(Client c, string updatedAt, BraromexCloudCatalog? basis = null)
            => ClientToDtoCore(c, updatedAt, usagePrior: basis?.Connections?.FirstOrDefault(d => d.Id == c.Id) ?? CachedConnDto(c.Id), prior: CachedConnDto(c.Id), credName: c.CredentialId is { } cid ? CachedCredDto(cid)?.Name : null);

        private static BraromexCloudConnectionDto QueuedClientRow(Client c, string stamp, BraromexCloudConnectionDto? existing, string? credName)
            => ClientToDtoCore(c, stamp, existing, existing, credName);

        private static BraromexCloudConnectionDto ClientToDtoCore(Client c, string updatedAt, BraromexCloudConnectionDto? usagePrior, BraromexCloudConnectionDto? prior, string? credName)
        {
            // Every mark field counts as this client's own when there is no prior row, as for a
            // new row. Otherwise only the fields flagged as edited count, and the rest are carried
            // over from the prior row.
            bool Own(MarkFields m) => prior == null || c.MarkFieldsEdited.HasFlag(m);
            // A credential that is unchanged since the prior row keeps that row's secret slot and
            // uid, so its secret stays under the same key. Any other case, including having no
            // credential, uses the client's own "clients" slot and uid.
            var (credSlot, credUid) = c.CredentialId.HasValue && prior != null && c.CredentialId == prior.CredentialId ? (prior.SecretSlot, prior.SecretUid) : ("clients", c.Uid);
            var cPwd = CloudCacheSecret(c.Password, c.ProtectedPassword, c.PasswordUnavailable, new(credSlot, credUid));
            // A withheld password is reported as "encrypted" even when the cached value is not
            // protected.
            var pwdState = Withheld(c.PasswordUnavailable, c.Password, c.ProtectedPassword) ? "encrypted" : SecretStateOf(cPwd);
            var keyPass = CloudCacheSecret(c.SshKeyPassphrase, c.ProtectedKeyPassphrase, c.KeyPassphraseUnavailable, new("clients#keypass", c.Uid));
            var sshKey = CloudCacheSecret(c.SshKey, c.ProtectedSshKey, c.SshKeyUnavailable, new("clients#sshkey", c.Uid));
            var m = c.Marks;
            // Applies only when there is a prior row and neither Os nor OsManual was edited. A
            // carried-over OS is then dropped if the host or type change calls for it.
            var clearCarriedOs = prior != null
                && ConnectionMarks.HostChangeClearsOs((c.MarkFieldsEdited & (MarkFields.Os | MarkFields.OsManual)) != 0, prior.Os, prior.OsManual ?? false, prior.Type, c.Type, prior.Host, c.Host);
            return new BraromexCloudConnectionDto(
                Id: c.Id, Name: c.Name, Type: c.Type, Host: c.Host, Port: c.Port,
                Username: c.Username, Group: c.Group ?? "", Notes: c.Notes ?? "",
                CredentialId: c.CredentialId, CredentialName: credName,
                PasswordState: pwdState, Password: cPwd,
                ItemUid: c.Uid, SecretSlot: credSlot, SecretUid: credUid, SshKey: sshKey,
                IsFavorite: c.IsFavorite, Tags: c.Tags, LastConnectedAt: usagePrior != null ? usagePrior.LastConnectedAt : c.LastConnectedAt?.ToString("O"),
                SshAuthMethod: c.SshAuthMethod, SshPrivateKeyPath: c.SshPrivateKeyPath, SshKeyPassphrase: keyPass,
                SshKeepAliveSeconds: c.SshKeepAliveSeconds, SshConnectTimeoutSeconds: c.SshConnectTimeoutSeconds,
                SshJumpHostId: c.SshJumpHostId, SshIsJumpHost: c.SshIsJumpHost,
                TerminalRightClickMode: c.TerminalRightClickMode,
                RdpOptions: System.Text.Json.JsonSerializer.Serialize(c.Rdp ?? new RdpOptions()),
                ProtocolOptions: System.Text.Json.JsonSerializer.Serialize(c.Protocol ?? new ProtocolOptions()),
                UpdatedAt: updatedAt, CreatedBy: c.CreatedBy, CreatedByName: c.CreatedByName,
                CreatedByExists: c.CreatedByExists,
                Revealed: !Withheld(c.PasswordUnavailable, c.Password, c.ProtectedPassword)
                    && !Withheld(c.SshKeyUnavailable, c.SshKey, c.ProtectedSshKey)
                    && !Withheld(c.KeyPassphraseUnavailable, c.SshKeyPassphrase, c.ProtectedKeyPassphrase),
                LastConnectedBy: usagePrior != null ? usagePrior.LastConnectedBy : c.LastConnectedBy,
                LinkAgentId: string.IsNullOrWhiteSpace(c.LinkAgentId) ? null : c.LinkAgentId,
                Os: Own(MarkFields.Os) ? m.Os : (clearCarriedOs ? null : prior!.Os),
                OsManual: Own(MarkFields.OsManual) ? m.OsManual : prior!.OsManual,
                Icon: Own(MarkFields.Icon) ? m.Icon : prior!.Icon,
                IconColor: Own(MarkFields.IconColor) ? m.IconColor : prior!.IconColor,
                CanEdit: usagePrior?.CanEdit);
        }

        /// <summary>True when a secret is marked unavailable, has no plaintext, and its protected value is not master-key protected.</summary>
        private static bool Withheld(bool unavailable, string plain, string protectedBlob)
            => unavailable && string.IsNullOrEmpty(plain) && !CryptoService.IsMasterKeyProtected(protectedBlob);

        /// <summary>
        /// Returns null when there is no cloud client, even if a catalog is cached.
        /// </summary>
        private BraromexCloudConnectionDto? CachedConnDto(int id)
            => _cloud == null ? null : CatalogSnapshot()?.Connections?.FirstOrDefault(x => x.Id == id);

        private BraromexCloudCredentialDto? CachedCredDto(int id)
            => _cloud == null ? null : CatalogSnapshot()?.Credentials?.FirstOrDefault(x => x.Id == id);

        private static string? PlainOrNull(string? stored)
            => !string.IsNullOrEmpty(stored) && !CryptoService.IsProtected(stored) ? stored : null;

        private static string? UnchangedToNull(string? value, string? storedPlain)
            => string.IsNullOrEmpty(value) || value != storedPlain ? value : null;

        private BraromexCloudCatalog CatalogSnapshot() => _catalogCache ?? LoadCachedCatalog();

        private string? ClearWithWhenPerItemReveal()
        {
            lock (_perItemRevealMemoLock)
            {
                // Re-read the catalog only when the store's generation moved.
                var g = _store?.Generation ?? long.MinValue;
                // With no store the generation is long.MinValue, so the value is read once and
                // then kept.
                if (g != _perItemRevealGen)
                {
                    _perItemRevealVal = CatalogSnapshot()?.PerItemReveal ?? false;
                    _perItemRevealGen = g;
                }
                // An empty string when the catalog reveals per item, and null otherwise.
                return _perItemRevealVal ? "" : null;
            }
        }

        /// <summary>The <c>CanEdit</c> value carried for credential <paramref name="id"/> in <paramref name="cat"/>, or null when there is none.</summary>
        private static bool? CarriedCredentialRight(BraromexCloudCatalog cat, int id)
            => cat.Credentials is { } l ? l.FirstOrDefault(d => d.Id == id)?.CanEdit : null;

        private static BraromexCloudCredentialDto CredentialToDto(Credential c, string updatedAt = null)
        {
            // Mirror connections: a still-locked credential caches nothing new and
            // keeps the previous protected secret, or marks it withheld when that secret
            // is already lost.
            var cPwd = CloudCacheSecret(c.Password, c.ProtectedPassword, c.PasswordUnavailable, new("credentials", c.Uid));
            var pwdState = Withheld(c.PasswordUnavailable, c.Password, c.ProtectedPassword) ? "encrypted"
                : SecretStateOf(cPwd);
            return new BraromexCloudCredentialDto(
                Id: c.Id, Name: c.Name, Username: c.Username, Group: c.Group ?? "",
                PasswordState: pwdState, Password: cPwd, ItemUid: c.Uid,
                TotpSecret: CloudCacheSecret(c.TotpSecret, c.ProtectedTotpSecret, c.TotpUnavailable, new("credentials#totp", c.Uid)), UpdatedAt: updatedAt ?? c.RowVersion,
                CreatedBy: c.CreatedBy, CreatedByName: c.CreatedByName, CreatedByExists: c.CreatedByExists,
                Revealed: !Withheld(c.PasswordUnavailable, c.Password, c.ProtectedPassword)
                    && !Withheld(c.TotpUnavailable, c.TotpSecret, c.ProtectedTotpSecret)
                    && !Withheld(c.PrivateKeyUnavailable, c.PrivateKey, c.ProtectedPrivateKey)
                    && !Withheld(c.KeyPassphraseUnavailable, c.KeyPassphrase, c.ProtectedKeyPassphrase),
                Kind: CredentialKinds.ToStorage(c.Kind),
                PrivateKey: CloudCacheSecret(c.PrivateKey, c.ProtectedPrivateKey, c.PrivateKeyUnavailable, new("credentials#privkey", c.Uid)),
                KeyPassphrase: CloudCacheSecret(c.KeyPassphrase, c.ProtectedKeyPassphrase, c.KeyPassphraseUnavailable, new("credentials#keypass", c.Uid)),
                PublicKey: c.PublicKey, Comment: c.Comment);
        }

        private static BraromexCloudSnippetDto SnippetToDto(Snippet s, string updatedAt = null)
            => new(s.Id, s.Name, s.Command, string.IsNullOrWhiteSpace(s.Description) ? null : s.Description,
                string.IsNullOrWhiteSpace(s.Group) ? null : s.Group, updatedAt,
                string.IsNullOrEmpty(s.ItemUid) ? null : s.ItemUid);

        /// <summary>The stamp the cached catalog currently holds for the row or section a queued op targets, or null when none is known.</summary>
        public string? CurrentStampForOp(OutboxOp op) => op.Kind.Split('.')[0] switch
        {
            "conn" => ConnStamp(op.EntityId),
            "cred" => CredStamp(op.EntityId),
            "snippet" => SnippetStamp(op.EntityId),
            "folderstate" => CatalogSnapshot()?.FolderStateBase,
            "itemorder" => CatalogSnapshot()?.ItemOrderBase,
            _ => null,
        };

        /// <summary>
        /// The cached catalog's updated_at for the connection, or null when the row is not cached.
        /// </summary>
        private string? ConnStamp(int id) => CachedConnDto(id)?.UpdatedAt;

        /// <summary>The row's own version first; otherwise its created stamp; otherwise <see cref="UnknownBase"/> when the cached row carries an <c>updated_at</c>, and null when nothing is known.</summary>
        private static string? FormBase(string form, string? created, string? cached) =>
            string.IsNullOrEmpty(form) ? (string.IsNullOrEmpty(created) ? (string.IsNullOrEmpty(cached) ? null : UnknownBase) : created) : form;

        /// <summary>
        /// Worked example: a RowVersion of "v7" gives "v7". An empty RowVersion with CreatedStamp
        /// "c1" gives "c1". An empty RowVersion with only UpdatedAt gives UnknownBase. With none of
        /// these the result is null.
        /// </summary>
        private string? ConnBase(Client c)
        {
            var d = CachedConnDto(c.Id);
            return FormBase(c.RowVersion, d?.CreatedStamp, d?.UpdatedAt);
        }

        private string? CredBase(Credential c)
        {
            var d = CachedCredDto(c.Id);
            return FormBase(c.RowVersion, d?.CreatedStamp, d?.UpdatedAt);
        }

        private string? SnippetBase(Snippet s)
        {
            var d = CatalogSnapshot()?.Snippets?.FirstOrDefault(x => x.Id == s.Id);
            return FormBase(s.RowVersion, d?.CreatedStamp, d?.UpdatedAt);
        }

        /// <summary>Records that this instance handed out an object for <paramref name="id"/>, so a write that lands later can correct its stamp (<see cref="OwnWriteLanded"/>).</summary>
        private void OwnObject(string entity, int id, object model)
        {
            // A weak reference, so the record does not keep the handed-out object alive. A later
            // call for the same id replaces the earlier object.
            lock (_ownObjects) _ownObjects[(entity, id)] = new WeakReference<object>(model);
        }

        private static string? RowVersionOf(object model) => model switch
        {
            Client c => c.RowVersion, Credential c => c.RowVersion, Snippet c => c.RowVersion, _ => null
        };

        private static void SetRowVersion(object model, string version)
        {
            switch (model)
            {
                case Client c: c.RowVersion = version; break;
                case Credential c: c.RowVersion = version; break;
                case Snippet c: c.RowVersion = version; break;
            }
        }

        /// <summary>A confirmed write landed <paramref name="written"/> on the row <paramref name="id"/>; a still-held object whose version still equals the write's base (both blank counts as equal) is brought to the new stamp.</summary>
        private void OwnWriteLanded(string entity, int id, string? based, string? written)
        {
            if (string.IsNullOrEmpty(written)) return;
            lock (_ownObjects)
            {
                // Nothing to correct when no object for this row was handed out.
                if (!_ownObjects.TryGetValue((entity, id), out var wr)) return;
                // An entry whose object has been collected is removed so the map does not grow.
                if (!wr.TryGetTarget(out var model)) { _ownObjects.Remove((entity, id)); return; }
                var cur = RowVersionOf(model);
                // The stamp is changed only when the object still holds the version the write was
                // based on. An object that has moved on since then is left alone.
                if (string.IsNullOrEmpty(cur) ? string.IsNullOrEmpty(based) : string.Equals(cur, based, StringComparison.Ordinal))
                    SetRowVersion(model, written);
            }
        }

        /// <summary>A local create's temp id confirmed as its real id: re-keys any held object under the real id and gives it <paramref name="stamp"/> when there is no cloud client or the object has no version yet.</summary>
        private void OwnObjectMapped(string entity, int tempId, int realId, string? stamp)
        {
            lock (_ownObjects)
            {
                // Does nothing unless an object is still held under the temp id.
                if (!_ownObjects.Remove((entity, tempId), out var wr) || !wr.TryGetTarget(out var model)) return;
                _ownObjects[(entity, realId)] = wr;
                // With a cloud client, an object that already has a version keeps it and only a
                // blank version is filled. Without a cloud client, the stamp is always applied.
                if (!string.IsNullOrEmpty(stamp) && (_cloud == null || string.IsNullOrEmpty(RowVersionOf(model))))
                    SetRowVersion(model, stamp);
            }
        }

        private string? CredStamp(int id) => CachedCredDto(id)?.UpdatedAt;

        private string? SnippetStamp(int id) => CatalogSnapshot()?.Snippets?.FirstOrDefault(x => x.Id == id)?.UpdatedAt;

        public IDisposable BeginBulkWrite()
        {
            // Only the outermost scope records its thread; nested scopes keep the first thread.
            // The 429 retry in TryCloudOnline sleeps only on that thread.
            if (System.Threading.Interlocked.Increment(ref _bulkWriteDepth) == 1)
                _bulkWriteThreadId = Environment.CurrentManagedThreadId;
            if (_cloud != null) _cloud.BulkWrite = true;
            if (_sync != null) _sync.BulkWriteInProgress = true;
            // The returned scope also holds any deferral of persisting from the store.
            return new BulkWriteScope(this, _store?.DeferPersist());
        }

        private bool InBulkWrite => System.Threading.Volatile.Read(ref _bulkWriteDepth) > 0;

        /// <summary>
        /// Worked example: Retry-After 0 gives 1 s, and 120 gives 60 s. With no header, attempt 2
        /// gives 4 s and attempt 5 or later gives 32 s, each capped at BulkWriteRetries and kept
        /// within 1 to 60 s.
        /// </summary>
        internal static TimeSpan BulkWriteWait(int? retryAfterSeconds, int attempt)
        {
            // Retry-After names the moment the bucket turns; the doubling below only covers a
            // response that names none. Pure so the policy is testable.
            return TimeSpan.FromSeconds(Math.Clamp(retryAfterSeconds ?? Math.Min(1 << Math.Min(attempt, 5), BulkWriteRetries), 1, 60));
        }

        private bool TryCloudOnline(Action send)
            => TryCloudOnline(send, out _);

        /// <summary>Sends <paramref name="send"/> unless offline. A 409 throws; a 429 during a bulk write on the thread that opened it is retried after a wait, up to <see cref="BulkWriteRetries"/> times; a network error notes the engine offline.</summary>
        /// <param name="maybeSent">Out: <c>true</c> when a network error left it uncertain whether the request reached the server.</param>
        private bool TryCloudOnline(Action send, out bool maybeSent)
        {
            maybeSent = false;
            // While offline nothing is sent, and false is returned with maybeSent still false.
            if (_sync.IsOffline) return false;
            // The loop ends only through a return or a throw. A retried 429 falls through to the
            // next attempt.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    send();
                    return true;
                }
                catch (BraromexCloudApiException ex) when (ex.StatusCode == 409)
                {
                    // The cached cloud state is dropped before the conflict reaches the caller, so
                    // a reload sees the other device's version.
                    InvalidateCloud();
                    throw new InvalidOperationException("This item was changed on another device while you had it open. Your change was not saved -- reload it and apply your edit again.", ex);
                }
                catch (BraromexCloudApiException ex) when (ex.StatusCode == 429 && InBulkWrite && attempt < BulkWriteRetries && Environment.CurrentManagedThreadId == _bulkWriteThreadId)
                {
                    var wait = BulkWriteWait(ex.RetryAfterSeconds, attempt);
                    AppLog.Write("sync", $"bulk write: the portal answered 429, waiting {wait.TotalSeconds:0} s before retry {attempt + 1}");
                    System.Threading.Thread.Sleep(wait);
                    // Connectivity may be lost during the wait, so the state is checked again
                    // before the next attempt.
                    if (_sync.IsOffline) return false;
                }
                catch (BraromexCloudApiException ex) when (ex.StatusCode == 429 && InBulkWrite)
                {
                    // A 429 on any other thread, or after the retries run out, is not waited for,
                    // and the engine stays online.
                    AppLog.Write("sync", "bulk write: 429 on a write outside the import's thread — not sent now (still online)");
                    return false;
                }
                catch (Exception ex) when (SyncEngine.IsNetworkError(ex))
                {
                    // The request may have reached the server before the network failed, so the
                    // caller is told the outcome is unknown.
                    maybeSent = true;
                    _sync.NoteOffline();
                    return false;
                }
            }
        }

        /// <summary>True when <paramref name="id"/> is a temp id, a reference is a temp id, or the queue still holds ops for the row.</summary>
        private bool QueueHoldsRow(string entity, int id, params int?[] references)
            => id < 0 || ReferencesUnsentRow(references) || _store!.HasOpsFor(entity + ".", id);

        /// <summary>
        /// Negative ids are temp ids of local creates that have not been sent; null references are
        /// ignored.
        /// </summary>
        private static bool ReferencesUnsentRow(params int?[] ids)
            => ids.Any(i => i is < 0);

        /// <summary>The real id a temp id was mapped to by the store, else the id itself.</summary>
        private int RealIdOf(string entity, int id)
        {
            // A temp id with no mapping yet is returned unchanged, so it is still negative.
            if (id < 0) return _store!.RealIdFor(entity, id) is { } r ? r : id;
            return id;
        }

        private int? RealIdOf(string entity, int? id) => id is { } i ? RealIdOf(entity, i) : null;
    }
}
