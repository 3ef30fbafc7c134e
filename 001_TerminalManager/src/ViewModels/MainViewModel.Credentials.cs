using System;
using System.Collections.Generic;
using System.Linq;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.ViewModels
{
    public partial class MainViewModel
    {
        // ============================================================
        // CREDENTIALS — saved logins.
        // ============================================================

        public void LoadCredentials() {
            if (_db == null) return;
            var all = _db.GetAllCredentials();
            RefreshFolderColors();
            _credentialsById = all.ToDictionary(c => c.Id);
            Credentials.Clear();
            foreach (var c in all.Where(CanViewCredential)) Credentials.Add(c);
            RebuildCredentialGroups();
            OnPropertyChanged(nameof(OpenableCredentialCount));
            OnPropertyChanged(nameof(CredentialGroups));
            NotifySelectedSecretRights();
        }

        // ============================================================
        // CREDENTIALS — group (folder) tree. The Credentials page in the client
        // browser groups the rows into collapsible folders. Each heading row is its
        // own CredentialGroup with ShowHeader=true and no Credentials of its own;
        // the credential rows sit in a follow-on CredentialGroup with ShowHeader=false.
        // The Name property carries the folder path the heading represents — null
        // for the "Ungrouped" bucket. Built incrementally: the tree is flattened
        // in display order once, and a toggle splices straight after the matching row —
        // everything above it is untouched, so collapse/expand in a deep folder repaints
        // only that folder's rows instead of wiping the whole list. Rebuild the pass
        // wholesale whenever ordering changes instead.
        // ============================================================

        private void RebuildCredentialGroups() {
            // Handlers are detached from the old rows first. Otherwise the rows being replaced
            // would keep the view model alive and answer toggles that no longer apply.
            foreach (var stale in GroupedCredentials)
                stale.PropertyChanged -= OnCredentialGroupPropertyChanged;
            // After a forced redraw, the expansion state shown on screen is discarded, so saved
            // state decides. Otherwise the rows currently shown carry over their IsExpanded
            // values.
            var inMemory = _drawSavedCredentialExpansion
                ? new Dictionary<string, bool>()
                : GroupedCredentials.Where(g => g.ShowHeader && g.Name != null).ToDictionary(g => g.Name, g => g.IsExpanded);
            _drawSavedCredentialExpansion = false;
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var stored in GetKnownCredentialGroupPaths())
                AddFolderPathWithAncestors(paths, NormalizeFolderPath(stored));
            foreach (var path in Credentials.Select(c => c.Group).Where(g => g != null).Distinct(StringComparer.OrdinalIgnoreCase))
                AddFolderPathWithAncestors(paths, path);
            // Private folders are removed from the tree even when credentials or stored paths name
            // them.
            paths.RemoveWhere(NonUserFolder);
            var bucketed = Credentials.Any(c => c.Group == null);
            var allPaths = paths.ToList();
            // The empty string stands for the Ungrouped bucket. It is added only when some visible
            // credential has no group, so it can be ordered like a real folder.
            if (bucketed) allPaths.Add("");
            var order = _settings.CredentialGroupOrder;
            var known = new HashSet<string>(allPaths, StringComparer.OrdinalIgnoreCase);
            // The saved order comes first, with unknown entries filtered out. Folders missing from
            // it are appended alphabetically. Example: order [B, A], paths {A, B, C} gives [B, A,
            // C].
            var sortedPaths = order.Where(known.Contains).ToList();
            sortedPaths.AddRange(allPaths.Except(sortedPaths, StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p));
            var orderedAll = sortedPaths;
            var dirty = false;
            if (!sortedPaths.SequenceEqual(order)) {
                // The arrangement is saved again only when it differs. It is merged rather than
                // replaced so entries for folders this user cannot see survive.
                _settings.CredentialGroupOrder = MergeSharedFolderOrder(order, sortedPaths, allPaths, SeesEveryFolder);
                dirty = true;
            }
            dirty |= PruneStaleCollapsed(_settings.CollapsedCredentialGroups, allPaths);
            if (dirty) QueueFolderStateSave();
            var tree = new CredentialTreeContext(Credentials.ToList(), paths, orderedAll,
                TreeFolderViewOnlyAsker(FolderTreeKind.Credentials));
            _credTree = tree;
            GroupedCredentials.Clear();
            // Emit every top-level folder; each heading nests its own subfolders.
            // Empty leaf folders still get headers.
            var visiblePaths = paths.Where(p => p.IndexOf('\\') < 0).ToList();
            if (bucketed) visiblePaths.Add("");
            foreach (var path in visiblePaths.OrderBy(tree.OrderIndex)
                .ThenBy(p => p, StringComparer.OrdinalIgnoreCase)) {
                EmitCredentialFolder(GroupedCredentials, path, 0, tree, IsCredentialGroupExpanded);
            }

            // Same rule as the connection tree: a folder toggled this session keeps what the user
            // chose; one drawn for the first time takes the saved folded state.
            bool IsCredentialGroupExpanded(string p) =>
                inMemory.TryGetValue(p, out bool shown) ? shown : !_settings.CollapsedCredentialGroups.Contains(p);
        }

        /// Folder heading, then its child folders one level down and its own
        /// credentials when expanded. Collapsing hides the whole subtree.
        private void EmitCredentialFolder(IList<CredentialGroup> target, string path, int level,
            CredentialTreeContext tree, Func<string, bool> expanded) {
            var group = new CredentialGroup {
                Name = path.Length == 0 ? null : path,
                Level = level,
                IsViewOnly = tree.ViewOnly(path),
                FolderColor = ConnectionMarks.EffectiveFolderColor(
                    ConnectionMarkResolver.DrawnFolderColors(_credFolderColors, ShowConnectionMarks), path),
                IsSelected = _selectedCredentialGroupPath != null &&
                    string.Equals(path, _selectedCredentialGroupPath, StringComparison.OrdinalIgnoreCase),
            };
            // The count covers the whole subtree, so a collapsed heading still shows how many
            // items are hidden below it.
            group.ItemCount = tree.CountInSubtree(path);
            group.IsExpanded = expanded(path);
            target.Add(group);
            // The handler is attached after IsExpanded is set, so the initial value does not
            // trigger a persist and a toggle.
            group.PropertyChanged += OnCredentialGroupPropertyChanged;
            if (group.IsExpanded) EmitCredentialSubtree(target, path, level, tree, expanded);
        }

        private void EmitCredentialSubtree(IList<CredentialGroup> target, string path, int level,
            CredentialTreeContext tree, Func<string, bool> expanded) {
            // The Ungrouped bucket has no child folders, only its own rows.
            if (path.Length > 0) {
                foreach (var child in tree.ChildrenOf(path))
                    EmitCredentialFolder(target, child, level + 1, tree, expanded);
            }
            var own = tree.MembersOf(path)
                .OrderBy(c => ItemOrderIndex(_credItemOrder, path, c.Id))
                .ThenBy(c => c.Name).ToList();
            // No rows group is added for a folder with no direct members, so a folder holding only
            // subfolders shows headings alone.
            if (own.Count == 0) return;
            var rows = new CredentialGroup {
                Name = path.Length == 0 ? null : path, Level = level, ShowHeader = false,
                IsViewOnly = tree.ViewOnly(path),
            };
            foreach (var credential in own) rows.Credentials.Add(credential);
            target.Add(rows);
        }

        /// <summary>
        /// A folder expander toggled: slice its subtree rows out or splice freshly
        /// built ones straight after the heading. Everything above the heading is
        /// untouched.
        /// </summary>
        private void ToggleCredentialFolderRows(CredentialGroup heading) {
            var index = GroupedCredentials.IndexOf(heading);
            // If the heading is no longer in the list or no tree exists yet, a splice has nothing
            // to anchor to, so everything is rebuilt.
            if (index < 0 || _credTree == null) { RebuildCredentialGroups(); return; }
            var end = index + 1;
            while (end < GroupedCredentials.Count) {
                var row = GroupedCredentials[end];
                // The subtree ends at the first row above this level, or at the next heading on
                // the same level. Deeper rows and the folder's own rows (ShowHeader=false, same
                // level) belong to it.
                if (row.Level < heading.Level ||
                    (row.ShowHeader && row.Level == heading.Level)) break;
                end++;
            }
            // Rows are removed back to front so the indexes still to be removed stay valid. Their
            // handlers are detached as they go.
            for (var i = end - 1; i > index; i--) {
                GroupedCredentials[i].PropertyChanged -= OnCredentialGroupPropertyChanged;
                GroupedCredentials.RemoveAt(i);
            }
            if (!heading.IsExpanded) return;
            var block = new List<CredentialGroup>();
            EmitCredentialSubtree(block, heading.Name ?? "", heading.Level, _credTree,
                p => !_settings.CollapsedCredentialGroups.Contains(p));
            for (var i = 0; i < block.Count; i++)
                GroupedCredentials.Insert(index + 1 + i, block[i]);
        }

        private void OnCredentialGroupPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            // Suppressed during programmatic toggles (Expand All / Collapse All) so
            // each toggle doesn't fire a separate settings save — those paths batch
            // the whole pass into one flush at the end.
            if (e.PropertyName != nameof(CredentialGroup.IsExpanded) || _suppressGroupPersist) return;
            var changed = sender as CredentialGroup;
            if (changed == null) return;
            var name = changed.Name ?? "";
            if (changed.IsExpanded) _settings.CollapsedCredentialGroups.Remove(name);
            else _settings.CollapsedCredentialGroups.Add(name);
            QueueFolderStateSave();
            ToggleCredentialFolderRows(changed);
        }

        /// <summary>
        /// Collapse every group and persist the collapsed state in one save.
        /// </summary>

        public void CollapseAllCredentialGroups() {
            _suppressGroupPersist = true;
            foreach (var g in GroupedCredentials) {
                g.IsExpanded = false;
                // The Ungrouped bucket is stored as "", matching the key used when a single group
                // is toggled.
                _settings.CollapsedCredentialGroups.Add(g.Name ?? "");
            }
            // The flag is cleared before the single save and the rebuild, so later user toggles
            // persist normally.
            _suppressGroupPersist = false;
            QueueFolderStateSave();
            RebuildCredentialGroups();
        }

        /// <summary>
        /// Inverse of <see cref="CollapseAllCredentialGroups"/>. Expands every
        /// currently-displayed group AND clears any persisted collapsed state for
        /// known groups that aren't showing right now.
        /// </summary>

        public void ExpandAllCredentialGroups() {
            _suppressGroupPersist = true;
            foreach (var g in GroupedCredentials) g.IsExpanded = true;
            // Cleanup pass even for groups not currently displayed — a previously
            // saved collapse state for a hidden group would silently re-collapse it
            // the next time it is shown.
            foreach (var path in GetKnownCredentialGroupPaths())
                _settings.CollapsedCredentialGroups.Remove(path);
            // "" is removed separately because the known-path list does not include the Ungrouped
            // bucket.
            _settings.CollapsedCredentialGroups.Remove("");
            _suppressGroupPersist = false;
            QueueFolderStateSave();
            RebuildCredentialGroups();
        }

        /// <summary>Move a credential folder one slot up in the user's arrangement.</summary>

        public void MoveCredentialGroupUp(CredentialGroup g) { MoveCredentialGroup(g, -1); }

        /// <summary>Move a credential folder one slot down in the user's arrangement.</summary>

        public void MoveCredentialGroupDown(CredentialGroup g) { MoveCredentialGroup(g, +1); }

        private void MoveCredentialGroup(CredentialGroup g, int delta) {
            if (!CanReorderIn(FolderTreeKind.Credentials, g.Name)) return;
            var path = g.Name ?? "";
            var order = _settings.CredentialGroupOrder;
            // The arrangement is completed first, so a folder that was never placed still has an
            // index and can swap.
            EnsureOrder(order, GetKnownCredentialGroupPaths());
            var from = order.IndexOf(path);
            var to = from + delta;
            // Moves at either end, or of a path not in the order, do nothing.
            if (from < 0 || to < 0 || to >= order.Count) return;
            (order[from], order[to]) = (order[to], order[from]);
            QueueFolderStateSave();
            RebuildCredentialGroups();
        }

        /// <summary>
        /// The up/down moves read the arrangement and reorder it, so the paths that
        /// are missing from it are appended first, sorted.
        /// </summary>
        private static void EnsureOrder(List<string> order, IEnumerable<string> allKeys) {
            foreach (var key in allKeys.Where(k => !order.Contains(k)).OrderBy(k => k))
                order.Add(key);
        }

        public IEnumerable<string> CredentialGroups {
            get { return InSavedOrder(GetKnownCredentialGroupPaths(), _settings.CredentialGroupOrder); }
        }

        public IEnumerable<string> EditableCredentialGroups {
            get { return GetKnownCredentialGroupPaths().Where(CanEditCredential).OrderBy(g => g, StringComparer.OrdinalIgnoreCase); }
        }

        // =============================================================================
        // CREDENTIALS — CRUD against the `credentials` table.
        // =============================================================================

        /// <summary>
        /// Whether the current user may reveal a stored password. With no user and
        /// for admins always; everyone else goes through the folder rule.
        /// </summary>

        public bool CanRevealCredentialSecret(Models.Credential cred) {
            return _currentUser == null || _currentUser.IsAdmin ||
                _currentUser.CanRevealCredentialPassword(NormalizeFolderPath(cred.Group));
        }

        public void SaveCredential(Models.Credential cred, bool secretsEdited = true) {
            BeforeCredentialSave(cred);
            if (cred.Id == 0)
                _db.InsertCredential(cred);
            else
                _db.UpdateCredential(cred, secretsEdited);
            AfterCredentialSave(cred);
        }

        /// <summary>
        /// Awaitable save. The database write runs on a background thread so the
        /// dispatcher is not blocked.
        /// </summary>
        public async System.Threading.Tasks.Task SaveCredentialAsync(Models.Credential cred,
                                                                     bool secretsEdited = true) {
            BeforeCredentialSave(cred);
            // The field is captured so the background work uses the same database instance even if
            // _db changes before it runs.
            var db = _db;
            if (cred.Id == 0)
                await System.Threading.Tasks.Task.Run(() => db.InsertCredential(cred));
            else
                await System.Threading.Tasks.Task.Run(() => db.UpdateCredential(cred, secretsEdited));
            // Runs back on the caller's context after the await, because the reload touches bound
            // collections.
            AfterCredentialSave(cred);
        }

        private void BeforeCredentialSave(Models.Credential cred) {
            if (!CanEditCredential(cred))
                throw new System.UnauthorizedAccessException("You don't have permission to modify this credential folder.");
            DatabaseService.AssertFolderNameUsable(cred.Group);
            Services.FolderNameRules.AssertRowFolderFits(cred.Id > 0
                ? Credentials.FirstOrDefault(c => c.Id == cred.Id)?.Group : null, cred.Group);
            GuardCredentialSecretEscalation(cred);
        }

        private void AfterCredentialSave(Models.Credential cred) {
            LoadCredentials();
            // LoadCredentials replaces the instances, so the selection is pointed at the reloaded
            // object with the same Id.
            if (cred.Id != 0 && _selectedCredential?.Id == cred.Id)
                SelectedCredential = Credentials.FirstOrDefault(c => c.Id == cred.Id);
        }

        /// <summary>
        /// Change a credential's folder. The user must be able to edit both folders,
        /// and the move must not widen their access to stored passwords. Empty
        /// <paramref name="folderPath"/> removes the folder (back to Ungrouped).
        /// </summary>

        public void MoveCredentialToFolder(Models.Credential cred, string folderPath) {
            var target = NormalizeFolderPath(folderPath);
            if (!CanEditCredential(cred))
                throw new System.UnauthorizedAccessException("You don't have permission to move this credential.");
            if (!CanEditCredential(target))
                throw new System.UnauthorizedAccessException("You don't have permission to use the destination folder.");
            DatabaseService.AssertFolderNameUsable(target);
            Services.FolderNameRules.AssertRowFolderFits(cred.Group, target);
            var from = cred.Group;
            // The group is reassigned before the guard runs, because the guard reads the
            // destination from cred.Group and the source from the captured value. Empty becomes
            // null, which is how an Ungrouped credential is stored.
            cred.Group = target.Length == 0 ? null : target;
            GuardCredentialSecretEscalationFrom(cred, from);
            try {
                // secretsEdited is false here: a move rewrites only the row, and no typed secrets
                // are taken as edits.
                _db.UpdateCredential(cred, false);
            } catch {
                // The in-memory credential already carries the new group and may have lost its
                // secrets, so state is reloaded from the store before the exception is rethrown.
                ReloadAfterFailedCascade();
                throw;
            }
            LoadCredentials();
        }

        /// <summary>
        /// When the credential already exists in memory, its current folder is the
        /// authority: if the user can reveal passwords in the folder being assigned
        /// but not in the current one, the typed secrets are dropped. New credentials
        /// (Id == 0) aren't covered.
        /// </summary>
        private void GuardCredentialSecretEscalation(Models.Credential cred) {
            var existing = Credentials.FirstOrDefault(c => c.Id == cred.Id);
            // A credential missing from the visible list, for example a new one, is not guarded.
            if (existing == null) return;
            GuardCredentialSecretEscalationFrom(cred, existing.Group);
        }

        /// <summary>The guard proper, parameterized on the folder the move (or save) comes from.</summary>
        internal void GuardCredentialSecretEscalationFrom(Models.Credential cred, string fromGroup) {
            // Non-admin users only: with no user or as admin, passwords can always be revealed, so
            // a move can never widen access.
            if (_currentUser == null || _currentUser.IsAdmin) return;
            if (cred.Id == 0) return;
            // Secrets are dropped only when the destination folder allows reveal and the source
            // folder does not. If both or neither allow it, the typed secrets are kept.
            if (!_currentUser.CanRevealCredentialPassword(NormalizeFolderPath(cred.Group))) return;
            if (_currentUser.CanRevealCredentialPassword(NormalizeFolderPath(fromGroup))) return;
            // Each secret is cleared in every form it takes: plain, protected, and its unavailable
            // flag. A protected copy left behind would still carry the secret into the folder
            // where it could be revealed.
            cred.Password = null; cred.ProtectedPassword = null; cred.PasswordUnavailable = false;
            cred.TotpSecret = null; cred.ProtectedTotpSecret = null; cred.TotpUnavailable = false;
            cred.PrivateKey = null; cred.ProtectedPrivateKey = null; cred.PrivateKeyUnavailable = false;
            cred.KeyPassphrase = null; cred.ProtectedKeyPassphrase = null; cred.KeyPassphraseUnavailable = false;
            // Flags the drop on the credential itself, so the caller can see that the secrets were
            // discarded and not saved.
            cred.SecretsDroppedByGuard = true;
        }

        public void DeleteCredential(Models.Credential cred) {
            if (!CanEditCredential(cred))
                throw new System.UnauthorizedAccessException("You don't have permission to modify this credential folder.");
            _db.DeleteCredential(cred.Id);
            LoadCredentials();
            LoadClients();
            // Selection is cleared after the reload, so no row bound to the deleted Id stays
            // selected.
            if (_selectedCredential?.Id == cred.Id) SelectedCredential = null;
        }

        public bool CredentialFolderExists(string folderPath) {
            var path = NormalizeFolderPath(folderPath);
            // The empty path, meaning Ungrouped, never counts as an existing folder.
            return path.Length > 0 &&
                GetKnownCredentialGroupPaths().Any(p => Services.FolderNameRules.SameFolder(p, path));
        }

        public int CountCredentialsInFolder(string folderPath) {
            var path = NormalizeFolderPath(folderPath);
            return Credentials.Count(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), path));
        }

        public int CountCredentialChildFolders(string folderPath) {
            var path = NormalizeFolderPath(folderPath);
            // The folder itself is excluded, so only strict descendants are counted.
            return GetKnownCredentialGroupPaths().Count(p =>
                !string.Equals(p, path, StringComparison.OrdinalIgnoreCase) && IsSameOrDescendant(p, path));
        }

        public void CreateCredentialFolder(string folderPath) {
            var path = NormalizeFolderPath(folderPath);
            if (path.Length == 0)
                throw new ArgumentException("Folder name is required.", nameof(folderPath));
            if (!CanEditCredential(path))
                throw new System.UnauthorizedAccessException("You don't have permission to create this credential folder.");
            if (CredentialFolderExists(path))
                throw new InvalidOperationException("Folder already exists.");
            // Name rules are checked after the permission and existence checks, so the user gets
            // the more specific error first.
            Services.FolderNameRules.AssertNewPath(path);
            _db.AddCredentialFolderPath(path);
            OnPropertyChanged(nameof(CredentialGroups));
            RebuildCredentialGroups();
        }

        /// <summary>
        /// Rename (or move) a credential folder with everything below it. Tried on
        /// the server first; otherwise the credentials, stored folder paths, colors,
        /// settings, item order and permissions are remapped in one transaction.
        /// </summary>
        public void RenameCredentialFolder(string oldFolderPath, string newFolderPath) {
            var oldPath = NormalizeFolderPath(oldFolderPath);
            var newPath = NormalizeFolderPath(newFolderPath);
            if (oldPath.Length == 0)
                throw new ArgumentException("Folder name is required.", nameof(oldFolderPath));
            if (newPath.Length == 0)
                throw new ArgumentException("Folder name is required.", nameof(newFolderPath));
            DatabaseService.AssertFolderNameUsable(newPath);
            if (!CanEditCredential(oldPath) || !CanEditCredential(newPath))
                throw new System.UnauthorizedAccessException("You don't have permission to rename this credential folder.");
            // Only an identical path (ordinal) is a no-op. A change that SameFolder treats as the
            // same folder, such as a case change, still goes through. It skips the self-nesting
            // and already-exists checks below, since the target is this folder.
            if (string.Equals(oldPath, newPath, StringComparison.Ordinal)) return;
            var sameFolder = Services.FolderNameRules.SameFolder(oldPath, newPath);
            if (!sameFolder && IsSameOrDescendant(newPath, oldPath))
                throw new InvalidOperationException("You can't move a folder into itself or one of its subfolders.");
            if (!sameFolder && CredentialFolderExists(newPath))
                throw new InvalidOperationException("Folder already exists.");
            Services.FolderNameRules.AssertRenameFits(oldPath, newPath,
                GetKnownCredentialGroupPaths().Where(p => IsSameOrDescendant(p, oldPath)));
            // The whole-folder check runs before any per-credential check. Even an empty folder
            // cannot be renamed into a path whose passwords the user may reveal when the old path
            // does not allow it.
            if (_currentUser != null && !_currentUser.IsAdmin &&
                _currentUser.CanRevealCredentialPassword(newPath) &&
                !_currentUser.CanRevealCredentialPassword(oldPath))
                throw new System.UnauthorizedAccessException("Moving this folder there would give you access to passwords you are not allowed to reveal.");
            // Every affected credential is checked up front, before any write. A refusal part-way
            // through the transaction would leave earlier rows already rewritten.
            foreach (var cred in Credentials.Where(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), oldPath))) {
                if (WouldEscalateCredentialSecrets(cred, cred.Group,
                        ReplaceFolderPrefix(NormalizeFolderPath(cred.Group), oldPath, newPath)))
                    throw new System.UnauthorizedAccessException("Moving this folder there would give you access to passwords you are not allowed to reveal.");
            }
            // When the server handles the rename, only the local caches are reloaded. The
            // transaction below runs only if the server does not handle it.
            if (_db.TryRenameFolderOnServer("cred", oldPath, newPath)) {
                LoadFolderStateFromDb();
                LoadItemOrderFromDb();
                LoadCredentials();
                return;
            }
            try {
                _db.RunAtomically(() => {
                    // ToList takes a snapshot, because UpdateCredential and the reassigned Group
                    // would otherwise change the sequence while it is being enumerated.
                    foreach (var cred in Credentials.Where(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), oldPath)).ToList()) {
                        var from = cred.Group;
                        cred.Group = ReplaceFolderPrefix(NormalizeFolderPath(cred.Group), oldPath, newPath);
                        GuardCredentialSecretEscalationFrom(cred, from);
                        _db.UpdateCredential(cred, false);
                    }
                    // Colors are captured before the stored paths are rewritten, so the old path
                    // can still be found. They are then written under the new paths.
                    var colors = MovedFolderColors(FolderTreeKind.Credentials, p =>
                        IsSameOrDescendant(p, oldPath) ? ReplaceFolderPrefix(p, oldPath, newPath) : null);
                    foreach (var stored in _db.GetCredentialFolderPaths().Where(p => IsSameOrDescendant(p, oldPath)).ToList()) {
                        // Each stored path is deleted and re-added under its new name. The
                        // Unchecked add skips the existence check, which would otherwise collide
                        // with sibling paths during the rename.
                        _db.DeleteCredentialFolderPath(stored);
                        _db.AddCredentialFolderPathUnchecked(ReplaceFolderPrefix(stored, oldPath, newPath));
                    }
                    foreach (var (folder, color) in colors)
                        _db.SetFolderColor(FolderTreeKind.Credentials, folder, color);
                    RemapCredentialFolderSettings(path =>
                        IsSameOrDescendant(path, oldPath) ? ReplaceFolderPrefix(path, oldPath, newPath) : path);
                    RemapItemOrder(_credItemOrder, oldPath, newPath);
                    _db.RepathPermissions("credentials", oldPath, newPath);
                });
            } catch {
                // A failed transaction may have left in-memory credentials mutated, so everything
                // is reloaded to match the store before rethrowing.
                ReloadAfterFailedCascade();
                throw;
            }
            SaveFolderState();
            LoadCredentials();
        }

        /// <summary>
        /// Delete an empty credential folder. Tried on the server first; otherwise
        /// the folder segment is removed from everything below it in one transaction.
        /// </summary>
        public void DeleteCredentialFolder(string folderPath) {
            var path = NormalizeFolderPath(folderPath);
            if (path.Length == 0)
                throw new ArgumentException("Folder name is required.", nameof(folderPath));
            if (!CanEditCredential(path))
                throw new System.UnauthorizedAccessException("You don't have permission to delete this credential folder.");
            // Only empty folders can be deleted, because both counts include the whole subtree.
            // The segment-removal loops below therefore normally find nothing, apart from stored
            // paths of the folder itself.
            if (CountCredentialsInFolder(path) > 0 || CountCredentialChildFolders(path) > 0)
                throw new InvalidOperationException(FolderNotEmptyMessage);
            foreach (var cred in Credentials.Where(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), path))) {
                if (WouldEscalateCredentialSecrets(cred, cred.Group,
                        RemoveFolderSegment(NormalizeFolderPath(cred.Group), path)))
                    throw new System.UnauthorizedAccessException("Deleting this folder would give you access to passwords you are not allowed to reveal.");
            }
            if (_db.TryDeleteFolderOnServer("cred", path)) {
                LoadFolderStateFromDb();
                LoadItemOrderFromDb();
                LoadCredentials();
                return;
            }
            try {
                _db.RunAtomically(() => {
                    foreach (var cred in Credentials.Where(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), path)).ToList()) {
                        var from = cred.Group;
                        var remaining = RemoveFolderSegment(NormalizeFolderPath(cred.Group), path);
                        // With the segment removed, a top-level credential becomes ungrouped: an
                        // empty remainder is stored as null.
                        cred.Group = string.IsNullOrEmpty(remaining) ? null : remaining;
                        GuardCredentialSecretEscalationFrom(cred, from);
                        _db.UpdateCredential(cred, false);
                    }
                    var colors = MovedFolderColors(FolderTreeKind.Credentials, p =>
                        !IsSameOrDescendant(p, path) || string.Equals(p, path, StringComparison.OrdinalIgnoreCase)
                            ? null
                            : RemoveFolderSegment(p, path));
                    foreach (var stored in _db.GetCredentialFolderPaths().Where(p => IsSameOrDescendant(p, path)).ToList()) {
                        _db.DeleteCredentialFolderPath(stored);
                        var remaining = RemoveFolderSegment(stored, path);
                        // The folder's own stored path reduces to empty and is simply not
                        // re-added.
                        if (remaining.Length > 0)
                            _db.AddCredentialFolderPathUnchecked(remaining);
                    }
                    foreach (var (folder, color) in colors)
                        _db.SetFolderColor(FolderTreeKind.Credentials, folder, color);
                    RemapCredentialFolderSettings(existing =>
                        IsSameOrDescendant(existing, path) ? RemoveFolderSegment(existing, path) : existing);
                });
            } catch {
                ReloadAfterFailedCascade();
                throw;
            }
            SaveFolderState();
            LoadCredentials();
        }
    }
}
