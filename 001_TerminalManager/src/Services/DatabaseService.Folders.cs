/*
 * Folder bookkeeping for the database service, written once for each of three backends and always
 * checked in the same order: when _pam is set, most reads return empty results or static state;
 * when _cloud is set, work goes through the cached catalogue (CloudCatalog) and the
 * CloudFolderOp/CloudSetBlob helpers; otherwise the local SQL tables are changed and each change
 * is also queued with PgQueueOp or PgQueueBlob. Most mutators open a PgWrite scope before choosing
 * a branch. The same pattern covers folder paths, opaque folder-state and item-order JSON blobs,
 * folder credentials and colours, per-connection marks, detected operating systems, and the list
 * of users who may own a folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TerminalManager.Models;

namespace TerminalManager.Services
{
    public partial class DatabaseService
    {
        #region Folders

        /// <summary>
        /// With _pam set there are no credential folders. In cloud mode a null CredFolders list
        /// becomes empty. In SQL mode any query exception also yields an empty list, so a caller
        /// cannot tell a failed read from a tree with no folders.
        /// </summary>
        public List<string> GetCredentialFolderPaths()
        {
            if (_pam != null)
                return [];
            if (_cloud != null)
                return (CloudCatalog().CredFolders ?? []).ToList();
            try
            {
                return _sql.Query("SELECT path FROM cred_folders WHERE path IS NOT NULL AND path <> ''")
                          .Select(r => r.GetString("path"))
                          .ToList();
            }
            catch { return []; }
        }

        /// <summary>
        /// Returns the stored JSON string unparsed, from whichever backend is active.
        /// </summary>
        public string GetFolderState()
        {
            if (_pam != null) return PamFolderState();
            if (_cloud != null) return CloudCatalog().FolderState;
            return GetMetaValue("folder_state");
        }

        public void SetFolderState(string json)
        {
            using var _w = PgWrite();
            if (_pam != null) { SetPamFolderState(json); return; }
            if (_cloud != null)
            {
                // CloudSetBlob supplies the value and a base_ argument to the delegate, which
                // forwards both to the server call and runs it synchronously through RunSync.
                CloudSetBlob("folderstate.set", json,
                    (value, base_) => RunSync(() => _cloud.SetFolderStateAsync(_cloudDbId, value, base_),
                        nameof(SetFolderState)));
                return;
            }
            var _p = PgWriteOnMirror ? GetMetaValue("folder_state") : null;
            SetMetaValueUnguarded("folder_state", json);
            PgQueueBlob("folderstate.set", json, _p);
        }

        public string GetItemOrder()
        {
            // With _pam set, item order lives only in the static s_pamItemOrder, so every
            // DatabaseService instance in the process shares it.
            if (_pam != null) return s_pamItemOrder;
            if (_cloud != null) return CloudCatalog().ItemOrder;
            return GetMetaValue("item_order");
        }

        public void SetItemOrder(string json)
        {
            using var _w = PgWrite();
            if (_pam != null) { s_pamItemOrder = json; return; }
            if (_cloud != null)
            {
                CloudSetBlob("itemorder.set", json,
                    (value, base_) => RunSync(() => _cloud.SetItemOrderAsync(_cloudDbId, value, base_),
                        nameof(SetItemOrder)));
                return;
            }
            var _p = PgWriteOnMirror ? GetMetaValue("item_order") : null;
            SetMetaValueUnguarded("item_order", json);
            PgQueueBlob("itemorder.set", json, _p);
        }

        /// <summary>
        /// Splits on backslash, trims each segment with AppUser.PathTrim, and rejects any segment
        /// that is exactly "*". For example, "Prod\*" gives the segments "Prod" and "*" and throws,
        /// while "Prod\a*" passes. Null is treated as an empty path and passes.
        /// </summary>
        internal static void AssertFolderNameUsable(string path)
        {
            foreach (var d in (path ?? "").Split('\\'))
                if (d.Trim(AppUser.PathTrim) == "*")
                    throw new InvalidOperationException(
                        Localization.LocalizationService.T("A folder cannot be named \"*\"."));
        }

        /// <summary>
        /// The public entry point validates the name; the internal Unchecked variant skips that
        /// check for callers that already hold a known path.
        /// </summary>
        public void AddFolderPath(string path) { AssertFolderNameUsable(path); AddFolderPathUnchecked(path); }

        internal void AddFolderPathUnchecked(string path)
        {
            using var _w = PgWrite();
            if (_cloud != null)
            {
                // Cloud paths are first rewritten by PortalFolderPath. If nothing is left, the
                // call returns silently without contacting the server.
                path = PortalFolderPath(path);
                if (path.Length == 0) return;
                CloudFolderOp("folder.add", "conn", path,
                    () => RunSync(() => _cloud.AddFolderAsync(_cloudDbId, "conn", path), nameof(AddFolderPath)),
                    cat =>
                    {
                        // The set compares case-insensitively, so adding "prod" when "Prod" is
                        // already present leaves one entry. The rebuilt list follows HashSet
                        // order, not the previous list order.
                        var paths = new HashSet<string>(cat.ConnFolders ?? [], StringComparer.OrdinalIgnoreCase);
                        paths.Add(path); // ensure it is seen before any entry lands in it
                        return cat with { ConnFolders = [.. paths] };
                    });
                return;
            }

            // Both statements are idempotent. Adding a path that already exists changes nothing
            // and raises no error, but the folder.add op is still queued.
            var insertVerb = _sql.Dialect == SqlDialect.PostgreSql
                ? "INSERT INTO folders (path) VALUES ($p) ON CONFLICT (path) DO NOTHING"
                : "INSERT OR IGNORE INTO folders (path) VALUES ($p)";
            _sql.Execute(insertVerb, new SqlArg("$p", path));
            PgQueueOp("folder.add", new FolderOpPayload("conn", path, null, null));
        }

        public void DeleteFolderPath(string path)
        {
            using var _w = PgWrite();
            if (_cloud != null)
            {
                // The catalogue transform keeps every entry that is not exactly equal to path,
                // using case-sensitive ordinal comparison. Here the path is not passed through
                // PortalFolderPath as it is when adding.
                CloudFolderOp("folder.delete", "conn", path,
                    () => RunSync(() => _cloud.DeleteFolderAsync(_cloudDbId, "conn", path), nameof(DeleteFolderPath)),
                    cat => cat with { ConnFolders = (cat.ConnFolders ?? []).Where(p => p != path).ToList() });
                return;
            }
            // Removes only the row with this exact path. This method does not touch sub-folder
            // rows or items stored under the folder.
            _sql.Execute("DELETE FROM folders WHERE path = $p", new SqlArg("$p", path));
            PgQueueOp("folder.delete", new FolderOpPayload("conn", path, null, null));
        }

        public void AddCredentialFolderPath(string path) { AssertFolderNameUsable(path); AddCredentialFolderPathUnchecked(path); }

        /// <summary>
        /// Mirrors AddFolderPathUnchecked for the credential tree: kind "cred", the CredFolders
        /// catalogue list, and the cred_folders table.
        /// </summary>
        internal void AddCredentialFolderPathUnchecked(string path)
        {
            using var _w = PgWrite();
            if (_cloud != null)
            {
                path = PortalFolderPath(path);
                if (path.Length == 0) return;
                CloudFolderOp("folder.add", "cred", path,
                    () => RunSync(() => _cloud.AddFolderAsync(_cloudDbId, "cred", path), nameof(AddCredentialFolderPath)),
                    cat =>
                    {
                        var paths = new HashSet<string>(cat.CredFolders ?? [], StringComparer.OrdinalIgnoreCase);
                        paths.Add(path);
                        return cat with { CredFolders = [.. paths] };
                    });
                return;
            }

            var insertVerb = _sql.Dialect == SqlDialect.PostgreSql
                ? "INSERT INTO cred_folders (path) VALUES ($p) ON CONFLICT (path) DO NOTHING"
                : "INSERT OR IGNORE INTO cred_folders (path) VALUES ($p)";
            _sql.Execute(insertVerb, new SqlArg("$p", path));
            PgQueueOp("folder.add", new FolderOpPayload("cred", path, null, null));
        }

        public void DeleteCredentialFolderPath(string path)
        {
            using var _w = PgWrite();
            if (_cloud != null)
            {
                CloudFolderOp("folder.delete", "cred", path,
                    () => RunSync(() => _cloud.DeleteFolderAsync(_cloudDbId, "cred", path), nameof(DeleteCredentialFolderPath)),
                    cat => cat with { CredFolders = (cat.CredFolders ?? []).Where(p => p != path).ToList() });
                return;
            }
            _sql.Execute("DELETE FROM cred_folders WHERE path = $p", new SqlArg("$p", path));
            PgQueueOp("folder.delete", new FolderOpPayload("cred", path, null, null));
        }

        /// <summary>
        /// Returns false outside cloud mode so the caller can handle the rename itself. A sync
        /// engine already known to be offline makes it throw before any request is sent. Any kind
        /// other than "cred" is sent as "conn".
        /// </summary>
        public bool TryRenameFolderOnServer(string kind, string oldPath, string newPath)
        {
            if (_cloud == null) return false;
            var sync = _sync;
            if (sync is { IsOffline: true })
                throw new InvalidOperationException(Localization.LocalizationService.T(
                    "Folder rename is unavailable offline. Reconnect and try again."));
            try
            {
                RunSync(() => _cloud.RenameFolderAsync(_cloudDbId, kind == "cred" ? "cred" : "conn", oldPath, newPath), nameof(TryRenameFolderOnServer));
            }
            catch (Exception ex) when (SyncEngine.IsNetworkError(ex))
            {
                // A network failure marks the sync engine offline and is reported with the same
                // message as the offline check above. Other exceptions pass through unchanged.
                _sync?.NoteOffline();
                throw new InvalidOperationException(Localization.LocalizationService.T(
                    "Folder rename is unavailable offline. Reconnect and try again."));
            }
            // Reached only after the server call succeeds; there is no local catalogue transform
            // here, only InvalidateCloud.
            InvalidateCloud();
            return true;
        }

        /// <summary>
        /// Same shape as TryRenameFolderOnServer, but it calls the cascading delete. A 404 from the
        /// server becomes a message about the server version rather than an offline error.
        /// </summary>
        public bool TryDeleteFolderOnServer(string kind, string path)
        {
            if (_cloud == null) return false;
            var sync = _sync;
            if (sync is { IsOffline: true })
                throw new InvalidOperationException(Localization.LocalizationService.T(
                    "Deleting a folder is unavailable offline. Reconnect and try again."));
            try
            {
                RunSync(() => _cloud.DeleteFolderCascadeAsync(_cloudDbId, kind == "cred" ? "cred" : "conn", path), nameof(TryDeleteFolderOnServer));
            }
            catch (BraromexCloudApiException ex) when (ex.StatusCode == 404)
            {
                throw new InvalidOperationException(Localization.LocalizationService.T(
                    "This BURSUcloud server is too old to delete a folder safely. Ask its operator to update it, or delete the items inside the folder first."));
            }
            catch (Exception ex) when (SyncEngine.IsNetworkError(ex))
            {
                _sync?.NoteOffline();
                throw new InvalidOperationException(Localization.LocalizationService.T(
                    "Deleting a folder is unavailable offline. Reconnect and try again."));
            }
            InvalidateCloud();
            return true;
        }

        public void SetFolderCredential(string path, int? credentialId)
        {
            using var _w = PgWrite();
            if (_cloud != null)
            {
                // The id is mapped through RealIdOf("cred", ...) before use. The mapped value is
                // used in the server call and the catalogue transform, and is passed to
                // CloudFolderOp as well.
                credentialId = RealIdOf("cred", credentialId);
                CloudFolderOp("folder.setcred", "conn", path,
                    () => RunSync(() => _cloud.SetFolderCredentialAsync(_cloudDbId, path, credentialId),
                        nameof(SetFolderCredential)),
                    cat =>
                    {
                        // Any existing mapping for this exact path is dropped first, so a folder
                        // holds at most one credential in the catalogue. A null id just removes
                        // the mapping.
                        var map = (cat.FolderCredentials ?? [])
                            .Where(f => f.Path != path).ToList();
                        if (credentialId.HasValue)
                            map.Add(new BraromexCloudFolderCredential(path, credentialId.Value));
                        return cat with { FolderCredentials = map };
                    },
                    credentialId);
                return;
            }

            // An upsert, so the folder row is created if it is missing. For example, id 5 on a new
            // path "A" inserts (A, 5). A later call with null keeps the row and sets credential_id
            // to NULL.
            if (credentialId.HasValue)
            {
                _sql.Execute(
                    @"    INSERT INTO folders (path, credential_id) VALUES ($p, $c)
    ON CONFLICT(path) DO UPDATE SET credential_id = $c",
                    new SqlArg("$p", path), new SqlArg("$c", credentialId.Value));
            }
            else
            {
                _sql.Execute(
                    @"    INSERT INTO folders (path, credential_id) VALUES ($p, NULL)
    ON CONFLICT(path) DO UPDATE SET credential_id = NULL",
                    new SqlArg("$p", path));
            }
            PgQueueOp("folder.setcred", new FolderOpPayload("conn", path, null, credentialId));
        }

        // The colour tags in one of the two trees, keyed by normalised path.
        public Dictionary<string, string> GetFolderColors(FolderTreeKind tree)
        {
            // Keys compare case-insensitively. With _pam set the result is always empty.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_pam != null) return result;
            if (_cloud != null)
            {
                var cat = CloudCatalog();
                var rows = tree == FolderTreeKind.Credentials ? cat.CredFolderColors : cat.FolderColors;
                // Rows whose colour NormalizeColor rejects, or whose path normalises to empty, are
                // skipped. If two rows normalise to the same key, the later one overwrites the
                // earlier.
                foreach (var row in rows ?? [])
                {
                    var pth = NormalizeFolderPath(row.Path);
                    if (pth is { Length: > 0 } && ConnectionMarks.NormalizeColor(row.Color) is { } c)
                        result[pth] = c;
                }
                return result;
            }

            // FolderTable returns one of two fixed table names, so only those literals are
            // interpolated into the SQL. ORDER BY path makes the overwrite order in the loop
            // deterministic.
            foreach (var r in _sql.Query(
                $"SELECT path, color FROM {FolderTable(tree)} WHERE color IS NOT NULL ORDER BY path"))
            {
                var colour = ConnectionMarks.NormalizeColor(r.GetString("color"));
                if (colour == null) continue;
                var key = NormalizeFolderPath(r.GetString("path"));
                if (key is { Length: > 0 })
                    result[key] = colour;
            }
            return result;
        }

        // Colour one folder, or clear it (null). Either tree.
        public bool SetFolderColor(FolderTreeKind tree, string path, string color)
        {
            // Null means clear the colour. Validation runs before the backend check, so an invalid
            // colour throws even when _pam is set.
            if (color != null && !ConnectionMarks.IsColor(color))
                throw new ArgumentException($"Not one of the folder colours: {color}", nameof(color));
            if (_pam != null) return false;
            using var _w = PgWrite();
            string norm;
            if (_cloud != null)
            {
                // In cloud mode an empty portal path is an error here, unlike
                // AddFolderPathUnchecked, which returns silently. The colour is also passed to
                // CloudFolderOp.
                var portalPath = PortalFolderPath(path ?? "");
                if (portalPath.Length == 0)
                    throw new ArgumentException("Folder name is required.", nameof(path));
                var kind = ConnectionMarks.StoreKind(tree);
                CloudFolderOp("folder.setcolor", kind, portalPath,
                    () => RunSync(() => _cloud.SetFolderColorAsync(_cloudDbId,
                        ConnectionMarks.WireName(tree), portalPath, color), nameof(SetFolderColor)),
                    cat => WithFolderColor(cat, tree, portalPath, color), null, color);
                return true;
            }

            norm = NormalizeFolderPath(path);
            if (norm.Length == 0)
                throw new ArgumentException("Folder name is required.", nameof(path));

            // Every stored row whose path normalises to this folder takes the colour.
            var table = FolderTable(tree);
            // Stored paths can differ in form from norm, so every path is read and normalised in
            // memory. Each row that matches gets the update, which costs a full scan of the folder
            // table on every call.
            var paths = _sql.Query($"SELECT path FROM {table} WHERE path IS NOT NULL AND path <> ''")
                .Select(r => r.GetString("path"))
                .Where(p => string.Equals(NormalizeFolderPath(p), norm, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Clearing a colour on a folder with no row inserts nothing, but it still queues the
            // op and returns true. Setting a colour on a folder with no row inserts one only if
            // the folder is reached by items or sub-folders; otherwise it returns false and queues
            // nothing.
            if (paths.Count > 0)
            {
                foreach (var p in paths)
                    _sql.Execute($"UPDATE {table} SET color = $c WHERE path = $p",
                        new SqlArg("$c", color), new SqlArg("$p", p));
            }
            else if (color != null)
            {
                // No row: only a folder that items or sub-folders reach gets one.
                if (!SqlFolderLivesThroughItems(tree, norm)) return false;
                _sql.Execute($"INSERT INTO {table} (path, color) VALUES ($p, $c)",
                    new SqlArg("$p", norm), new SqlArg("$c", color));
            }
            // The queued op carries the normalised path, not the raw stored paths that were
            // updated.
            PgQueueOp("folder.setcolor", new FolderOpPayload(ConnectionMarks.StoreKind(tree), norm, null, null, color));
            return true;
        }

        private static string FolderTable(FolderTreeKind tree) =>
            tree == FolderTreeKind.Credentials ? "cred_folders" : "folders";

        // Item walk for the folders table: does any client or credential row live at, or below,
        // the folder?
        private bool SqlFolderLivesThroughItems(FolderTreeKind tree, string norm)
        {
            // Scans every non-empty group_name in clients or credentials and then every folder
            // path, returning true at the first one PathReachesFolder accepts. It is called only
            // when no row normalises to norm, so matches in the second loop come from sub-folder
            // rows.
            var itemTable = tree == FolderTreeKind.Credentials ? "credentials" : "clients";
            foreach (var r in _sql.Query(
                $"SELECT group_name FROM {itemTable} WHERE group_name IS NOT NULL AND group_name <> ''"))
            {
                if (PathReachesFolder(r.GetString("group_name"), norm)) return true;
            }
            // Its own folders branch below it just as the items do.
            foreach (var r in _sql.Query(
                $"SELECT path FROM {FolderTable(tree)} WHERE path IS NOT NULL AND path <> ''"))
            {
                if (PathReachesFolder(r.GetString("path"), norm)) return true;
            }
            return false;
        }

        // Returns a copy, not a mutation of `cat`.
        private static BraromexCloudCatalog WithFolderColor(
            BraromexCloudCatalog cat, FolderTreeKind tree, string path, string color)
        {
            // A missing list is treated as empty. Existing entries for the path are removed
            // case-insensitively and the new one is appended, so null leaves the folder
            // uncoloured. The record with-expression builds a new catalogue.
            var rows = tree == FolderTreeKind.Credentials ? cat.CredFolderColors : cat.FolderColors;
            rows ??= [];
            var kept = rows.Where(f =>
                !string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase)).ToList();
            if (color != null) kept.Add(new BraromexCloudFolderColor(path, color));

            return tree != FolderTreeKind.Credentials
                ? cat with { FolderColors = kept }
                : cat with { CredFolderColors = kept };
        }

        // Returns false when the marks did not change.
        public bool SetConnectionMarks(Client c, ConnectionMarkValues marks)
        {
            // Invalid mark values throw before the backend check. Equal marks return false without
            // calling Update. Otherwise the four fields are copied, all mark fields are flagged as
            // edited, and Update(c, false) persists the client.
            ArgumentNullException.ThrowIfNull(c);
            var invalid = marks.FirstInvalidField();
            if (invalid != null)
                throw new ArgumentException($"Not one of the allowed values: {invalid}", nameof(marks));
            if (_pam != null) return false;
            if (c.Marks == marks) return false;
            c.Os = marks.Os;
            c.OsManual = marks.OsManual;
            c.Icon = marks.Icon;
            c.IconColor = marks.IconColor;
            c.MarkFieldsEdited = MarkFields.All;
            Update(c, false);
            return true;
        }

        #endregion

        #region Connection and credential folder ownership

        // null means no answer (not in cloud mode, or no catalogue yet).
        public bool? ConnectionEditRight(int id) =>
            _cloud != null ? CatalogSnapshot()?.ConnectionEditRight(id) : null;

        /// <summary>
        /// Like ConnectionEditRight, this yields null outside cloud mode or when CatalogSnapshot
        /// returns null, so callers must treat null as no answer rather than as a denial.
        /// </summary>
        public bool? CredentialEditRight(int id) =>
            _cloud != null ? CatalogSnapshot()?.CredentialEditRight(id) : null;

        // Stores an operating system detected on the server, unless the user set one.
        public bool RecordDetectedOs(Client c, string os)
        {
            // It refuses, returning false, when _pam is set, when the client is unsaved (Id <= 0),
            // or when a write would be queued. Only an explicit false edit right blocks the write;
            // null does not.
            ArgumentNullException.ThrowIfNull(c);
            if (!ConnectionMarks.IsOs(os))
                throw new ArgumentException("Not one of the allowed values: os", nameof(os));
            if (_pam != null || c.Id <= 0 || !OnlineForUnqueuedWrite) return false;
            if (ConnectionEditRight(c.Id) == false) return false;
            if (_cloud != null) return CloudRecordDetectedOs(c, os);

            // The round-trip timestamp serves both as the new updated_at and as the client's new
            // RowVersion, when the versioned update matched.
            var now = DateTime.UtcNow.ToString("O");
            var (recorded, versioned) = this.PgServerOrNothing(DetectedOsNotRecorded,
                () => RecordDetectedOsUnguarded(c.Id, os, now, c.RowVersion));
            if (!recorded) return false;
            // The in-memory client is updated only after the row changed. RowVersion is adopted
            // only when the version-checked update succeeded.
            c.Os = os;
            c.OsManual = false;
            if (versioned) c.RowVersion = now;
            PgMirrorFollowsOnlineWrite();
            return true;
        }

        // First tries the row at the version the caller loaded; if that moved on, the OS is
        // still recorded but the caller's version is left as it was.
        private (bool recorded, bool versioned) RecordDetectedOsUnguarded(int id, string os, string now, string objectVersion)
        {
            // The local function builds a fresh argument array for each statement.
            SqlArg[] Args() => [new SqlArg("$os", os), new SqlArg("$rowVersion", now), new SqlArg("$id", id)];

            int changed;
            // Every variant requires os IS NULL and os_manual 0, so an OS the user set, or one
            // already recorded, is never overwritten. A null version is matched with IS NULL
            // because "= NULL" never matches in SQL.
            if (objectVersion != null)
                changed = _sql.Execute(
                    "UPDATE clients SET os=$os, os_manual=0, updated_at=$rowVersion WHERE id=$id AND os IS NULL AND COALESCE(os_manual, 0)=0 AND updated_at=$objectVersion",
                    [.. Args(), new SqlArg("$objectVersion", objectVersion)]);
            else
                changed = _sql.Execute(
                    "UPDATE clients SET os=$os, os_manual=0, updated_at=$rowVersion WHERE id=$id AND os IS NULL AND COALESCE(os_manual, 0)=0 AND updated_at IS NULL",
                    Args());
            // If the row moved past the caller's version, the unversioned update still records the
            // OS but reports versioned false. The caller's copy may lack the other changes, so it
            // must not adopt now as its version.
            if (changed != 0) return (true, true);
            return (_sql.Execute(
                "UPDATE clients SET os=$os, os_manual=0, updated_at=$rowVersion WHERE id=$id AND os IS NULL AND COALESCE(os_manual, 0)=0",
                Args()) != 0, false);
        }

        // Whether a write now would reach the server directly rather than being queued.
        public bool OnlineForUnqueuedWrite
        {
            get
            {
                // With no sync engine every write is direct. A missing store counts as zero
                // pending writes. For example, Online with 0 pending gives true, Online with 2
                // pending gives false, any other state gives false, and a null state gives true.
                var sync = _sync;
                return sync == null || NothingWouldBeQueued(sync.Status.State, _store?.PendingCount ?? 0);
            }
        }

        // Only an online engine with nothing queued ahead of the write.
        internal static bool NothingWouldBeQueued(SyncState? state, int pending) =>
            state == null || (state == SyncState.Online && pending == 0);

        /// <summary>
        /// Maps the tree to a server scope string. In cloud mode the server supplies both the
        /// candidate list and the current owner id.
        /// </summary>
        public (List<(int id, string name)> users, int? currentId) OwnerCandidates(
            bool forCredential, string folder, CancellationToken ct = default)
        {
            var scope = forCredential ? "cred_group" : "conn_folder";
            if (_cloud != null)
            {
                var result = new List<(int, string)>();
                int? current = default;
                try
                {
                    var (owners, deploymentCurrent) = RunSync(() =>
                        _cloud.OwnerCandidatesAsync(_cloudDbId, scope, folder ?? "", ct), nameof(OwnerCandidates));
                    result = owners.Select(o => (o.Id, o.Name)).ToList();
                    current = deploymentCurrent;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // The exception is rethrown only when this call's own token was cancelled.
                    // Other cancellations fall into the general handler below.
                    throw;           // the dialog is gone; there is no list to stand up
                }
                catch (Exception ex)
                {
                    // A refused listing is logged and the dialog gets an empty list.
                    AppLog.Write("users", OwnerListFailureLine(ex));
                }
                // After a logged failure both values keep their defaults: an empty list and a null
                // current owner.
                return (result, current);
            }
            var wanted = forCredential ? "credentials" : "connections";
            // Outside cloud mode the candidates are users with a positive id who are admins or can
            // edit the folder in this tree. The current owner is the signed-in user when that id
            // is positive, otherwise null.
            var users = GetAllUsers()
                .Where(u => u.Id > 0 && (u.IsAdmin || CanEditPath(u, wanted, folder ?? "")))
                .Select(u => (u.Id, u.Username))
                .ToList();
            var own = AuthService.CurrentUser?.Id;
            return (users, own is > 0 ? own : null);
        }

        /// <summary>
        /// Any scope other than "credentials" is checked with the connection rule.
        /// </summary>
        private static bool CanEditPath(AppUser u, string scope, string folder)
            => scope == "credentials" ? u.CanEditCredential(folder) : u.CanEditConnection(folder);


        #endregion
    }
}
