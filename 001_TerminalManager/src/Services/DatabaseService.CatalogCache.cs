using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using TerminalManager.Models;

namespace TerminalManager.Services;

public partial class DatabaseService
{
    /// <summary>
    ///     Persists a just-fetched (or queue-laid) catalog and records which cache
    ///     generation its rows carry.
    /// </summary>
    private void PersistCloudCatalog(BraromexCloudCatalog cat)
    {
        // Failures are logged and swallowed, so a failed save leaves _catalogGen at its old value
        // and the next mutation reloads from disk.
        try
        {
            _store?.SaveCatalog(() => JsonSerializer.Serialize(cat), cat.ServerTime, null, _cloudOwnerEmail);
            // Read right after the save so the memory copy is tagged with the generation this
            // write produced.
            if (_store != null) _catalogGen = _store.Generation;
        }
        catch (Exception ex) { AppLog.Write("sync", "PersistCloudCatalog failed: " + ex.Message); }
    }

    /// <summary>
    ///     Layout write (folder color / saved collapse state), online path: applied
    ///     only when a catalog is already materialized.
    /// </summary>
    private void MutateCachedCatalogIfLoaded(Func<BraromexCloudCatalog, BraromexCloudCatalog> mutate)
    {
        lock (_catalogLock)
            if (_catalogCache == null) return; // nothing materialized: a later read rebuilds from disk
            else MutateCachedCatalog(mutate);
    }

    /// <summary>
    ///     Layout write, the two-level choice stated once for everyone:
    ///     OFFLINE (<see cref="SyncEngine.IsOffline"/>) → shown as typed (writing the
    ///     catalog if nothing was ever materialized, so the pending change shows);
    ///     ONLINE (or no sync engine) → a materialized view only
    ///     (<see cref="MutateCachedCatalogIfLoaded"/>).
    /// </summary>
    private void MutateQueuedLayout(Func<BraromexCloudCatalog, BraromexCloudCatalog> mutate)
    {
        if (_sync?.IsOffline == true) MutateCachedCatalog(mutate); else MutateCachedCatalogIfLoaded(mutate);
    }

    private void MutateCachedCatalog(Func<BraromexCloudCatalog, BraromexCloudCatalog> mutate)
    {
        lock (_catalogLock)
        {
            // Never resurrect the durable cache's NEWER rows with an older in-memory
            // object: if the cache generation moved underneath, this mutation would
            // lay over stale content and persisting it would silently DROP the newer
            // rows. Rebuild from disk first; the change is then laid over the fresh
            // baseline.
            var current = _catalogCache != null && _store != null && _catalogGen != _store.Generation
                ? LoadCachedCatalog()
                : null;
            current ??= _catalogCache ?? LoadCachedCatalog();
            if (current == null) return; // nothing materialized for the account: a later read rebuilds from disk
            var next = mutate(current);
            // Returning the same instance skips both the cache swap and the disk write.
            if (ReferenceEquals(next, current)) return; // no-op (already in that state)
            _catalogCache = next;
            PersistCloudCatalog(next);
        }
    }

    /// <summary>
    ///     Applies an online write's server answer: a stamp -> <paramref name="patch"/>
    ///     the cached catalog; none -> invalidate so the next read refetches.
    /// </summary>
    private void ApplyOnlineWrite(string serverStamp,
        Func<BraromexCloudCatalog, BraromexCloudCatalog> patch)
    {
        // An empty or null stamp means the server answer cannot be patched in safely, so the whole
        // cache is dropped instead.
        if (string.IsNullOrEmpty(serverStamp))
            InvalidateCloud();
        else
            MutateCachedCatalog(patch);
    }

    /// <summary>
    ///     Raised when the catalog changes: routed through the <see cref="SyncEngine"/>
    ///     when there is one, else kept as a local handler list.
    /// </summary>
    public event Action CatalogChanged
    {
        // Handlers go to whichever target exists at subscribe time; a later change of _sync does
        // not move them.
        add { if (_sync != null) _sync.CatalogChanged += value; else _localCatalogChanged += value; }
        remove { if (_sync != null) _sync.CatalogChanged -= value; else _localCatalogChanged -= value; }
    }

    /// <summary>
    ///     Raised when only the connection-usage slice of the catalog changed
    ///     (needs a <see cref="SyncEngine"/>).
    /// </summary>
    public event Action CatalogUsageChanged
    {
        // With no sync engine, subscribing does nothing and the handler is never called.
        add { if (_sync != null) _sync.UsageChanged += value; }
        remove { if (_sync != null) _sync.UsageChanged -= value; }
    }

    /// <summary>
    /// Caches the uid per payload string, and an empty string stands for "no uid". For example, a
    /// payload that fails to parse is cached as "" and returns null, so the failed parse is never
    /// tried again.
    /// </summary>
    private static string QueuedUid(OutboxOp create)
    {
        if (string.IsNullOrEmpty(create.PayloadJson)) return null;
        if (_queuedUidOf.TryGetValue(create.PayloadJson, out var cached))
            return cached.Length == 0 ? null : cached;
        string uid;
        try
        {
            // Kinds starting with "cred." read as Credential; every other kind reads as Client,
            // snippets included.
            uid = (create.Kind.StartsWith("cred.", StringComparison.Ordinal)
                      ? JsonSerializer.Deserialize<Credential>(create.PayloadJson)?.Uid
                      : JsonSerializer.Deserialize<Client>(create.PayloadJson)?.Uid)
                  ?? "";
        }
        catch (JsonException) { uid = ""; }
        _queuedUidOf.AddOrUpdate(create.PayloadJson, uid); // once per interned payload string
        return uid.Length == 0 ? null : uid;
    }

    /// <summary>
    ///     The account's queued create/update/delete ops laid OVER the freshly
    ///     fetched catalog, so a saved-but-unsynced entry never flicks away on a
    ///     refresh. A queued create deleted again before it synced hides any fetched
    ///     row carrying its uid.
    /// </summary>
    private BraromexCloudCatalog WithQueuedRows(BraromexCloudCatalog fetched,
        Func<BraromexCloudCatalog> shownSource)
    {
        if (_store == null || _store.PendingCount == 0) return fetched;

        // The outbox snapshot is read in stored order, so a delete hides any create or update for
        // the same id that comes after it, and an update after a create moves the id out of Landed
        // again.
        var ops = _store.SnapshotOutbox();
        var conns = new QueuedRows();
        var creds = new QueuedRows();
        var snips = new QueuedRows();
        var hiddenUids = new HashSet<string>(StringComparer.Ordinal); // uids of laid-then-hidden (temp) creates
        Dictionary<int, OutboxOp> tempCreates = null; // uid resolution is a payload PARSE: demanded only when a temp id is a candidate hide

        foreach (var op in ops)
        {
            var dot = op.Kind.IndexOf('.');
            if (dot <= 0) continue;
            var type = op.Kind[..dot];
            var q = type switch { "conn" => conns, "cred" => creds, "snippet" => snips, _ => null };
            if (q == null) continue;
            var id = op.EntityId;
            // A temp id that already has a real mapping is folded onto the real id, so ops queued
            // before and after the remap land on the same fetched row.
            if (id < 0 && _store.RealIdFor(type, id) is int real) id = real;
            switch (op.Kind[(dot + 1)..])
            {
                case "delete":
                    q.Carry.Remove(id);
                    q.Creates.Remove(id);
                    q.Hide.Add(id);
                    if (id < 0)              // a queued create being deleted before sync:
                        q.HiddenTemp.Add(id); // its uid is resolved below, once the tables are complete
                    break;
                case "create":
                    // Keyed by the raw EntityId, not the remapped one, because HiddenTemp holds
                    // the raw temp ids that are looked up later.
                    if (id < 0) (tempCreates ??= new Dictionary<int, OutboxOp>())[op.EntityId] = op; // un-remapped id, the map key
                    if (q.Hide.Contains(id)) break; // delete laid for the same id
                    q.Carry.Add(id);
                    q.Creates.Add(id);
                    // Zero and negative ids stay queued creates; only a positive id means the
                    // server already has the row.
                    if (id <= 0) break; // still queued
                    q.Landed.Add(id); // real row: the server copy wins
                    break;
                case "update":
                    if (q.Hide.Contains(id)) break;
                    q.Carry.Add(id);
                    q.Landed.Remove(id); // changed after the create: the queued row wins
                    break;
            }
        }
        if (conns.Empty && creds.Empty && snips.Empty) return fetched;

        // uid of every hide-marked temp create.
        foreach (var id in conns.HiddenTemp.Concat(creds.HiddenTemp))
            if (tempCreates != null && tempCreates.TryGetValue(id, out var op))
                if (QueuedUid(op) is { } uid) hiddenUids.Add(uid);

        // shownSource is called only once the queue really has rows to lay, so the shown catalog
        // is not read or loaded on the common path with no pending work.
        var shown = shownSource();
        return fetched with
        {
            Connections = Overlay(fetched.Connections, shown?.Connections, conns, d => d.Id, d => d.ItemUid,
                (mine, server) => mine with
                {
                    LastConnectedAt = server.LastConnectedAt, // queued ops never move these
                    LastConnectedBy = server.LastConnectedBy,
                    CanEdit = server.CanEdit,
                }, hiddenUids),
            Credentials = Overlay(fetched.Credentials, shown?.Credentials, creds, d => d.Id, d => d.ItemUid,
                (mine, server) => mine with { CanEdit = server.CanEdit }, hiddenUids),
            Snippets = Overlay(fetched.Snippets, shown?.Snippets, snips, d => d.Id, _ => null,
                (mine, _) => mine, hiddenUids),
        };
    }

    /// <summary>
    ///     One type's queued view: fetched rows with the queued edits laid over
    ///     them, plus the queued creates that must still appear. A fetched row whose
    ///     uid belongs to a laid temp create or a hidden one is dropped.
    /// </summary>
    private static List<T> Overlay<T>(List<T> server, List<T> shown, QueuedRows q,
        Func<T, int> idOf, Func<T, string> uidOf, Func<T, T, T> withServerUsage,
        HashSet<string> hiddenUids)
    {
        // Nothing queued for this type, so the server list is returned as it is (it may be null).
        if (q.Empty) return server;
        var laid = new Dictionary<int, T>();
        var laidUids = new HashSet<string>(StringComparer.Ordinal);
        // Only rows in Carry are taken from the shown view. A temp row's uid is recorded so a
        // fetched server echo of the same item can be dropped below.
        void Spare(T row)
        {
            var id = idOf(row);
            if (!q.Carry.Contains(id)) return;
            laid[id] = row;
            if (id < 0 && uidOf(row) is { Length: > 0 } uid) laidUids.Add(uid);
        }
        foreach (var row in shown ?? []) Spare(row);
        var result = new List<T>((server?.Count ?? 0) + laid.Count);
        foreach (var row in server ?? [])
        {
            var id = idOf(row);
            if (q.Hide.Contains(id)) continue;
            // A laid row that has already landed gives way to the server copy. Otherwise the
            // queued copy wins but takes the server's usage and permission fields.
            if (laid.Remove(id, out var mine))
                result.Add(q.Landed.Contains(id) ? row : withServerUsage(mine, row));
            else if (uidOf(row) is not { Length: > 0 } uid
                     || (!laidUids.Contains(uid) && !hiddenUids.Contains(uid)))
                result.Add(row);
        }
        // What is still left in laid had no fetched row. Temp rows and queued creates are added; a
        // real-id row that was only updated but is gone from the server is dropped.
        foreach (var (id, row) in laid)
            if (id < 0 || q.Creates.Contains(id)) result.Add(row);
        return result;
    }

    /// <summary>
    ///     Lays the known temp-to-real id mappings and then the queued ops over a
    ///     catalog JSON fetched before they synced. Returns the rewritten JSON, or
    ///     null when nothing changed or the JSON cannot be read.
    /// </summary>
    private string LayQueueOverStaleCatalog(string json, List<OutboxOp> ops)
    {
        if (_cloud == null || _store == null) return null;
        BraromexCloudCatalog catalog;
        try { catalog = JsonSerializer.Deserialize<BraromexCloudCatalog>(json); }
        catch (JsonException) { return null; }
        if (catalog == null) return null;

        // Temp ids already mapped to real ids are remapped first.
        var conns = new List<BraromexCloudConnectionDto>(catalog.Connections ?? []);
        var creds = new List<BraromexCloudCredentialDto>(catalog.Credentials ?? []);
        var snips = new List<BraromexCloudSnippetDto>(catalog.Snippets ?? []);
        var changed = false;
        foreach (var (type, temp, real) in _store.AllIdMappings())
        {
            switch (type)
            {
                case "conn":
                    if (RemapTempRow(conns, temp, real, d => d.Id, (d, id) => d with { Id = id }))
                        changed = true;
                    // Jump-host links to a remapped connection are rewritten too; otherwise they
                    // would point at a temp id that no longer exists.
                    for (var i = 0; i < conns.Count; i++) if (conns[i].SshJumpHostId == temp)
                        { conns[i] = conns[i] with { SshJumpHostId = real }; changed = true; }
                    break;
                case "cred":
                    if (RemapTempRow(creds, temp, real, d => d.Id, (d, id) => d with { Id = id }))
                        changed = true;
                    // Connections that point at a remapped credential follow it to the real id.
                    for (var i = 0; i < conns.Count; i++) if (conns[i].CredentialId == temp)
                        { conns[i] = conns[i] with { CredentialId = real }; changed = true; }
                    break;
                case "snippet":
                    if (RemapTempRow(snips, temp, real, d => d.Id, (d, id) => d with { Id = id }))
                        changed = true;
                    break;
            }
        }
        // Seq order replays the ops as they were queued. For example, a create at seq 3 and then
        // an update at seq 7 give the update's fields.
        foreach (var op in ops.OrderBy(o => o.Seq)) // ops AFTER the map: a queued update on a
        {                                           // queued create sees the remapped origin
            var id = op.EntityId;
            var dot = op.Kind.IndexOf('.');
            // The same temp-to-real folding as in WithQueuedRows, so a queued op finds the row
            // that the mapping pass remapped.
            if (dot > 0 && id < 0) if (_store.RealIdFor(op.Kind[..dot], id) is int real) id = real;
            try
            {
                switch (op.Kind)
                {
                    case "conn.create" or "conn.update":
                    {
                        if (string.IsNullOrEmpty(op.PayloadJson)) break;
                        var mine = JsonSerializer.Deserialize<Client>(op.PayloadJson);
                        if (mine == null) break;
                        mine.Id = id;
                        mine.CredentialId = RealIdOf("cred", mine.CredentialId);
                        mine.SshJumpHostId = RealIdOf("conn", mine.SshJumpHostId);
                        // Only a still-temp create removes rows by uid. Once the id is real, the
                        // row is matched by id below instead.
                        if (id < 0 && !string.IsNullOrEmpty(mine.Uid))
                            conns.RemoveAll(d => d.ItemUid == mine.Uid); // a server echo this op is about to replace
                        var prev = conns.FindIndex(d => d.Id == id);
                        var prevDto = prev >= 0 ? conns[prev] : null;
                        var credName = mine.CredentialId is int cid
                            ? creds.FirstOrDefault(c => c.Id == cid)?.Name
                            : null;
                        // the created stamp is carried over from the catalog's original row
                        var laid = QueuedClientRow(mine, prevDto?.UpdatedAt ?? op.BaseUpdatedAt, prevDto, credName)
                                      with { CreatedStamp = prevDto?.CreatedStamp };
                        if (prev >= 0) conns[prev] = laid; else conns.Add(laid);
                        changed = true;
                        break;
                    }
                    case "cred.create" or "cred.update":
                    {
                        if (string.IsNullOrEmpty(op.PayloadJson)) break;
                        var mine = JsonSerializer.Deserialize<Credential>(op.PayloadJson);
                        if (mine == null) break;
                        mine.Id = id;
                        if (id < 0 && !string.IsNullOrEmpty(mine.Uid))
                            creds.RemoveAll(d => d.ItemUid == mine.Uid); // see the conn case's note
                        var prev = creds.FindIndex(d => d.Id == id);
                        var prevDto = prev >= 0 ? creds[prev] : null;
                        var laid = CredentialToDto(mine, prevDto?.UpdatedAt ?? op.BaseUpdatedAt)
                                      with { CreatedStamp = prevDto?.CreatedStamp, CanEdit = prevDto?.CanEdit };
                        if (prev >= 0) creds[prev] = laid; else creds.Add(laid);
                        changed = true;
                        break;
                    }
                    case "snippet.create" or "snippet.update":
                    {
                        if (string.IsNullOrEmpty(op.PayloadJson)) break;
                        var mine = JsonSerializer.Deserialize<Snippet>(op.PayloadJson);
                        if (mine == null) break;
                        mine.Id = id;            // laid with the remapped id
                        if (id < 0 && !string.IsNullOrEmpty(mine.ItemUid))
                            snips.RemoveAll(d => d.ItemUid == mine.ItemUid); // see the conn case's note
                        var prev = snips.FindIndex(d => d.Id == id);
                        var prevDto = prev >= 0 ? snips[prev] : null;
                        var laid = SnippetToDto(mine, prevDto?.UpdatedAt ?? op.BaseUpdatedAt)
                                      with { CreatedStamp = prevDto?.CreatedStamp };
                        if (prev >= 0) snips[prev] = laid; else snips.Add(laid);
                        changed = true;
                        break;
                    }
                    case "conn.delete":
                        if (conns.RemoveAll(d => d.Id == id) > 0) changed = true;
                        break;
                    case "cred.delete":
                        if (creds.RemoveAll(d => d.Id == id) > 0) changed = true;
                        // Connections that pointed at a deleted credential lose both the id and
                        // the shown name, so no dangling link is left.
                        for (var i = 0; i < conns.Count; i++) if (conns[i].CredentialId == id)
                            { conns[i] = conns[i] with { CredentialId = null, CredentialName = null }; changed = true; }
                        break;
                    case "snippet.delete":
                        if (snips.RemoveAll(d => d.Id == id) > 0) changed = true;
                        break;
                    case "folder.setcred":
                    case "folder.add":
                    case "folder.delete":
                    {
                        if (string.IsNullOrEmpty(op.PayloadJson)) break;
                        var p = JsonSerializer.Deserialize<FolderOpPayload>(op.PayloadJson);
                        if (p == null) break;
                        var isCred = p.Kind == "cred";
                        if (op.Kind == "folder.setcred")
                        {
                            var credId = RealIdOf("cred", p.CredentialId);
                            // A folder keeps at most one credential: the old entry for the path is
                            // removed, and a null credId just clears it.
                            var fcs = (catalog.FolderCredentials ?? []).Where(fc => fc.Path != p.Path).ToList();
                            if (credId is int c) fcs.Add(new BraromexCloudFolderCredential(p.Path, c));
                            catalog = catalog with { FolderCredentials = fcs };
                        }
                        else
                        {
                            var list = (isCred ? catalog.CredFolders : catalog.ConnFolders) ?? [];
                            // folder.add skips paths that are already there, so replaying the same
                            // add twice does not duplicate the folder.
                            list = op.Kind == "folder.add"
                                ? (list.Contains(p.Path) ? list : [..list, p.Path])
                                : list.Where(f => f != p.Path).ToList();
                            catalog = isCred ? catalog with { CredFolders = list }
                                             : catalog with { ConnFolders = list };
                        }
                        changed = true;
                        break;
                    }
                    case "folder.setcolor":
                    {
                        if (string.IsNullOrEmpty(op.PayloadJson)) break;
                        var p = JsonSerializer.Deserialize<FolderOpPayload>(op.PayloadJson);
                        if (p == null) break;
                        catalog = WithFolderColor(catalog, p.Kind == "cred" ? FolderTreeKind.Credentials : FolderTreeKind.Connections,
                            p.Path, p.Color);
                        changed = true;
                        break;
                    }
                    case "itemorder.set":
                    case "folderstate.set":
                        catalog = WithLayout(catalog, op.Kind == "folderstate.set", op.PayloadJson);
                        changed = true;
                        break;
                }
            }
            catch (JsonException ex)
            {
                // a queued op the merge cannot read is skipped; logged so the
                // failure is diagnosable.
                AppLog.Write("sync", $"LayQueueOverStaleCatalog: op {op.Seq} ({op.Kind}) could not be read: {ex.Message}");
            }
        }
        // Null tells the caller there is nothing to rewrite, even when the mappings or ops were
        // present but matched no row.
        if (!changed) return null;
        return JsonSerializer.Serialize(catalog with { Connections = conns, Credentials = creds, Snippets = snips });
    }

    private static bool RemapTempRow<T>(List<T> rows, int temp, int real, Func<T, int> idOf, Func<T, int, T> withId)
    {
        var i = rows.FindIndex(r => idOf(r) == temp);
        if (i < 0) return false;
        // If a row with the real id already exists, the temp row is a duplicate of it and is
        // removed instead of creating a second row with that id.
        if (rows.Exists(r => idOf(r) == real)) rows.RemoveAt(i); // already materialized: the draft is the echo
        else rows[i] = withId(rows[i], real);
        return true;
    }

    private async Task PullCloudAsync()
    {
        // Both counters are taken before the await. Any change seen after it returns means a local
        // write or a cache drop happened during the request.
        var genAtStart = _store?.Generation ?? 0;
        var invalidationsAtStart = Volatile.Read(ref _cloudInvalidations);
        var fetched = await FetchCloudCatalogAsync();
        string before, after, usageBefore, usageAfter;
        lock (_catalogLock)
        {
            // A catalog change OR a cache drop that ran during the request makes
            // this response stale: overlaying the pre-change server row with a
            // queued op's POST-change payload — or persisting it — would resurrect
            // (or land) the overwritten/dropped state.
            if (_store != null && _store.Generation != genAtStart)
            {
                AppLog.Write("sync", "pull discarded: catalog changed locally while the request was in flight");
                // The response is thrown away, but the memory copy is reloaded from disk so it
                // follows the newer generation.
                _catalogCache = LoadCachedCatalog() ?? _catalogCache;
                return;
            }
            if (Volatile.Read(ref _cloudInvalidations) != invalidationsAtStart)
            {
                AppLog.Write("sync", "pull discarded: the cache was dropped while the request was in flight");
                return;
            }
            // The shown (queued) catalog both the additions and the usage overlay
            // read (same staleness check as the mirror path).
            var shown = _catalogCache != null && (_store == null || _catalogGen == _store.Generation)
                ? _catalogCache
                : LoadCachedCatalog() ?? _catalogCache;
            before = shown == null ? null : CatalogFingerprint(shown);
            usageBefore = shown == null ? null : UsageFingerprint(shown);
            fetched = WithQueuedRows(fetched, () => shown);
            _catalogCache = fetched;
            PersistCloudCatalog(fetched);
            after = CatalogFingerprint(fetched);
            usageAfter = UsageFingerprint(fetched);
        }
        // A full change raises only CatalogChanged; the usage event fires only when nothing else
        // changed. No event is raised when there was no earlier catalog to compare with.
        if (before != null && before != after)
            _sync?.NotifyCatalogChanged();
        else if (usageBefore != null && usageBefore != usageAfter)
            _sync?.NotifyUsageChanged();
    }

    /// <summary>
    ///     <see cref="ITerminalDataSource.ConnectionUsage"/> for the server source:
    ///     the cached catalog's last-connected stamps. Malformed stamps give null.
    /// </summary>
    public IReadOnlyDictionary<int, ConnectionUse> ConnectionUsage()
    {
        if (_cloud == null)
            return new Dictionary<int, ConnectionUse>();
        var catalog = CloudCatalog();
        var result = new Dictionary<int, ConnectionUse>();
        foreach (var d in catalog.Connections ?? [])
            result[d.Id] = ParseDate(d.LastConnectedAt) is { } at
                ? new ConnectionUse(LastUsedText.AsUtc(at), d.LastConnectedBy, Server: true)
                : null;
        return result;
    }

    /// <summary>
    ///     Fingerprint of the catalog's connection-usage slice (id + cloud
    ///     last-connected, ordered by id), for detecting a usage-only change.
    /// </summary>
    private static string UsageFingerprint(BraromexCloudCatalog c) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes((c.Connections ?? [])
            .OrderBy(d => d.Id)
            .Select(d => new object[] { d.Id, d.LastConnectedAt, d.LastConnectedBy }))));
}
