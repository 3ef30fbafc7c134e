using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    public event Action? ClientsLoaded;

    public void LoadClients()
    {
        if (_db == null) return;

        // Reload grants — admin may have changed them since last load.
        RefreshCurrentUserGrants();

        List<Client> fresh = _db.GetAll();
        RefreshFolderColors();
        Clients.Clear();
        foreach (Client c in fresh) Clients.Add(c);
        OnPropertyChanged(nameof(Groups));
        RebuildGroups();
        NotifySelectedSecretRights();
        ClientsLoaded?.Invoke();
    }

    private void RebuildGroups()
    {
        // Cancel any pending coalesced rebuild — this call IS the rebuild.
        _searchTimer?.Stop();

        // Unhook old event handlers to prevent leaks
        foreach (ClientGroup old in GroupedClients)
            old.PropertyChanged -= OnGroupPropertyChanged;

        // Expansion captured from the current rows is discarded after a search-forced rebuild or
        // when saved expansion is requested, since that state would reopen every folder; only
        // header rows carry a user-chosen expanded flag.
        Dictionary<string, bool> inMemory = (_lastRebuildForcedExpand || _drawSavedExpansion)
            ? new Dictionary<string, bool>()
            : GroupedClients.Where(g => g.ShowHeader)
                .ToDictionary(g => g.Name ?? "", g => g.IsExpanded);
        // One-shot request: cleared so the next rebuild reads in-memory expansion again.
        _drawSavedExpansion = false;

        string q = _searchQuery.Trim();
        IEnumerable<Client> filtered = VisibleClients;

        if (!string.IsNullOrEmpty(q))
            filtered = filtered.Where(c => MatchesSearch(c, q));

        filtered = ClientFilter switch
        {
            FilterFavorites => filtered.Where(c => c.IsFavorite),
            FilterRecent => filtered.Where(IsRecent).OrderByDescending(c => c.LastUsed),
            _ => filtered
        };

        List<Client> list = filtered.ToList();

        // The tree's folders: every real folder (empty ones too), every folder with a
        // per-folder credential, and every folder holding a listed connection.
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> dbGroupPaths = GetDbConnectionFolderPaths();
        foreach (string f in dbGroupPaths)
            AddFolderPathWithAncestors(folders, NormalizeFolderPath(f));

        foreach (string p in _folderCredentials.Keys)
            AddFolderPathWithAncestors(folders, NormalizeFolderPath(p));

        foreach (string p in list.Select(c => c.Group)
                     .Where(p => !string.IsNullOrEmpty(p))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            AddFolderPathWithAncestors(folders, p);

        // The folders that count for the stored order and collapsed state: the same
        // sources, but with every connection the user can see, not only the filtered ones.
        var holding = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string f in dbGroupPaths)
            AddFolderPathWithAncestors(holding, NormalizeFolderPath(f));

        foreach (string p in _folderCredentials.Keys)
            AddFolderPathWithAncestors(holding, NormalizeFolderPath(p));

        foreach (string p in VisibleClients.Select(c => c.Group)
                     .Where(p => !string.IsNullOrEmpty(p))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
            AddFolderPathWithAncestors(holding, p);

        // Both sets drop non-user folders only after every source has been added, because the
        // ancestor expansion above can add them back.
        holding.RemoveWhere(NonUserFolder);
        folders.RemoveWhere(NonUserFolder);

        // memberFolders is built from every visible connection, not the filtered list, so a search
        // or filter never rewrites the stored order or prunes collapsed entries for folders that
        // are merely hidden.
        List<string> memberFolders = holding.ToList();
        if (VisibleClients.Any(c => string.IsNullOrEmpty(c.Group)))
            memberFolders.Add("");

        // Searching narrows the tree to folders holding a matching connection.
        if (!string.IsNullOrEmpty(q))
            folders = FoldersHoldingMatches(folders, list.Select(c => c.Group));
        // Computed after the search narrowing on the filtered list: the ungrouped bucket appears
        // as a root only when it holds a listed connection.
        bool hasRootConns = list.Any(c => string.IsNullOrEmpty(c.Group));

        // Folders in the stored order come first; folders beyond the stored list
        // sort by name after the ordered ones. "" is the ungrouped bucket.
        List<string> savedOrder = _settings.ClientGroupOrder;
        var wanted = new HashSet<string>(memberFolders, StringComparer.OrdinalIgnoreCase);

        // Stored order is kept only for folders that still exist; new folders go after it by name,
        // e.g. saved [B, A], members {A, B, C} gives [B, A, C].
        List<string> order = savedOrder.Where(wanted.Contains).ToList();
        order.AddRange(memberFolders
            .Except(order, StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p));

        // treeOrder is only the display order; the gateway reordering below is never written back
        // to settings, which receive order alone.
        List<string> treeOrder = order;
        if (_db?.IsPamGateway ?? false)
            treeOrder = PamRequestTree.RootLast(Services.PamGateway.PamFavourites.RootFirst(treeOrder));

        bool changed = false;
        // Settings are rewritten only when the derived order differs, so an unchanged tree queues
        // no save.
        if (!order.SequenceEqual(savedOrder))
        {
            _settings.ClientGroupOrder = MergeSharedFolderOrder(savedOrder, order, memberFolders, SeesEveryFolder);
            changed = true;
        }

        // Non-short-circuit |= so stale collapsed entries are pruned even when the order already
        // changed.
        changed |= PruneStaleCollapsed(_settings.CollapsedGroups, memberFolders);
        if (changed) QueueFolderStateSave();

        OnPropertyChanged(nameof(TotalClientCount));
        OnPropertyChanged(nameof(FavoriteClientCount));
        OnPropertyChanged(nameof(RecentClientCount));
        OnPropertyChanged(nameof(OpenableCredentialCount));

        // A search should reveal every connection that matches.
        _lastRebuildForcedExpand = !string.IsNullOrEmpty(q);

        var tree = new TreeContext(list, folders, treeOrder,
            TreeFolderViewOnlyAsker(FolderTreeKind.Connections));
        _tree = tree;
        // GroupedClients is cleared after the handlers were unhooked above, so the old group
        // objects stop feeding changes back into settings.
        GroupedClients.Clear();

        var roots = folders.Where(NotUngroupedBucket).ToList();
        if (hasRootConns) roots.Add("");
        // Folders missing from the order get the same OrderIndex and fall back to a
        // case-insensitive name sort.
        foreach (string root in roots.OrderBy(tree.OrderIndex).ThenBy(p => p, StringComparer.OrdinalIgnoreCase))
            EmitFolder(GroupedClients, root, 0, tree, p =>
            {
                // A search overrides the CollapsedGroups INI setting
                if (!string.IsNullOrEmpty(q)) return true;

                // User toggled this folder during this app session: honour their choice
                if (inMemory.TryGetValue(p, out bool visited)) return visited;

                // First time this folder is rendered this session: apply the persisted default
                return !_settings.CollapsedGroups.Contains(p);
            });
    }

    private void EmitFolder(IList<ClientGroup> target, string path, int level, TreeContext tree,
        Func<string, bool> expanded)
    {
        var node = new ClientGroup
        {
            Name = path.Length == 0 ? null : path, Level = level,
            HasFolderCredential = _folderCredentials.ContainsKey(path),
            IsViewOnly = tree.ViewOnly(path),
            FolderColor = ConnectionMarks.EffectiveFolderColor(
                ConnectionMarkResolver.DrawnFolderColors(_folderColors, ShowConnectionMarks), path),
            IsSelected = _selectedGroupPath != null
                && string.Equals(path, _selectedGroupPath, StringComparison.OrdinalIgnoreCase)
        };
        // ItemCount and OpenDot cover the whole subtree, so a collapsed folder still shows what it
        // holds.
        node.ItemCount = tree.CountInSubtree(path);
        node.IsExpanded = expanded(path);
        node.OpenDot = SubtreeDot(path, tree.Source);
        node.HasOpenSession = node.OpenDot != SessionDot.None;
        target.Add(node);
        // The handler is hooked after IsExpanded is set, so the initial value does not fire a
        // persist and a partial rebuild.
        node.PropertyChanged += OnGroupPropertyChanged;

        // Children are emitted only for expanded folders; collapsed subtrees produce no rows until
        // ToggleFolderRows inserts them.
        if (node.IsExpanded)
            EmitSubtree(target, path, level, tree, expanded);
    }

    private List<Client> OrderedMembers(TreeContext tree, string path) =>
        tree.MembersOf(path)
            .OrderBy(c => ItemOrderIndex(_connItemOrder, path, c.Id))
            .ThenBy(c => c.Name)
            .ToList();

    /// <summary>The connections filed directly in <paramref name="path"/> (ungrouped "" too) in
    /// display order.</summary>
    public List<Client> ConnectionsDirectlyIn(string path)
    {
        TreeContext? tree = _tree;
        return tree is null ? new List<Client>() : OrderedMembers(tree, path);
    }

    private void EmitSubtree(IList<ClientGroup> target, string path, int level,
        TreeContext tree, Func<string, bool> expanded)
    {
        // The ungrouped bucket "" has no child folders; only its direct members are emitted.
        if (path.Length > 0)
            foreach (string child in tree.ChildrenOf(path))
                EmitFolder(target, child, level + 1, tree, expanded);

        var members = OrderedMembers(tree, path);
        if (members.Count == 0) return;

        // Members go in a headerless block at the folder's level, which ToggleFolderRows treats as
        // part of the folder's span.
        var block = new ClientGroup
        {
            Name = path.Length == 0 ? null : path, Level = level, ShowHeader = false,
            IsViewOnly = tree.ViewOnly(path),
        };
        foreach (Client c in members)
        {
            c.OpenDot = _openDots.GetValueOrDefault(c.Id);
            c.IsOpenInTab = c.OpenDot != SessionDot.None;
            c.LabelColor = TagColors.ColorOf(c.Tags, _tagColors);
            block.Clients.Add(c);
        }
        target.Add(block);
    }

    /// <summary>Pushes the connections that hold an open tab, and the session
    /// dot of each one.
    ///
    /// An unchanged set rebuilds nothing, so this can be pushed on a timer
    /// without the tree losing its place.
    ///
    /// Returns whether anything changed.</summary>
    public bool SetOpenClients(IReadOnlyDictionary<int, SessionDot> dots)
    {
        // Normalise to the exact shape the map (and its change detection
        // below) is built in.
        Dictionary<int, SessionDot> normalised = dots
            .Where(kv => kv.Key > 0 && kv.Value != SessionDot.None)
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // Same count and every entry equal means the maps are identical, because keys are unique;
        // the tree is then left alone.
        if (normalised.Count == _openDots.Count
            && normalised.All(kv => _openDots.TryGetValue(kv.Key, out SessionDot old) && old == kv.Value))
            return false;

        _openDots = normalised;
        foreach (Client c in Clients)
        {
            c.OpenDot = _openDots.GetValueOrDefault(c.Id);
            c.IsOpenInTab = c.OpenDot != SessionDot.None;
        }

        // Only header rows are refreshed in place; member rows share the Client objects updated
        // above.
        if (_tree is not null)
        {
            foreach (ClientGroup heading in GroupedClients)
                if (heading.ShowHeader)
                {
                    heading.OpenDot = SubtreeDot(heading.Name ?? "", _tree.Source);
                    heading.HasOpenSession = heading.OpenDot != SessionDot.None;
                }
        }
        return true;
    }

    public bool IsOpenInTab(Client c) => _openDots.ContainsKey(c.Id);

    /// <summary>The session dot of <paramref name="c"/>'s open tab, or
    /// <see cref="SessionDot.None"/> when it has none.</summary>
    public SessionDot OpenDotOf(Client c) => _openDots.GetValueOrDefault(c.Id);

    public IReadOnlyDictionary<string, string> TagColorMap => _tagColors;

    /// <summary>Sets the tag→colour map used for the connections' label colours.</summary>
    public void SetTagColors(IReadOnlyDictionary<string, string> colors)
    {
        _tagColors = colors ?? new Dictionary<string, string>();

        // Reading-time colour, not a structural decision: refresh the rows in place.
        foreach (Client c in Clients)
            c.LabelColor = TagColors.ColorOf(c.Tags, _tagColors);
    }

    /// <summary>The resolved label colour of a connection's row text, from its tags
    /// and the current tag colour map.</summary>
    public string LabelColorOf(Client c) => TagColors.ColorOf(c.Tags, _tagColors);

    private SessionDot SubtreeDot(string path, IEnumerable<Client> rows)
    {
        // Early exit keeps the timer-driven refresh cheap when no tab is open.
        if (_openDots.Count == 0) return SessionDot.None;
        path = NormalizeFolderPath(path);
        SessionDot best = SessionDot.None;
        foreach (Client c in rows)
        {
            if (!_openDots.TryGetValue(c.Id, out SessionDot dot)) continue;
            string folder = NormalizeFolderPath(c.Group);
            // The "\\" boundary keeps folder Fin from claiming Finance; the root "" counts only
            // ungrouped connections.
            bool inSubtree = path.Length == 0
                ? folder.Length == 0
                : string.Equals(folder, path, StringComparison.OrdinalIgnoreCase)
                  || folder.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase);
            // Several open tabs in one subtree resolve to the single dot SessionDots.Best picks.
            if (inSubtree) best = SessionDots.Best(best, dot);
        }
        return best;
    }

    /// <summary>Re-derives one folder row's expanded members in place,
    /// without reloading the database.</summary>
    private void ToggleFolderRows(ClientGroup heading)
    {
        int i = GroupedClients.IndexOf(heading);
        // A heading that is no longer in the list, or a missing tree, falls back to a full
        // rebuild.
        if (i < 0 || _tree is null) { RebuildGroups(); return; }

        // The span ends at the next header at the same or a shallower level; deeper headers and
        // headerless blocks belong to this folder.
        int end = i + 1;
        while (end < GroupedClients.Count)
        {
            ClientGroup g = GroupedClients[end];
            if (g.Level < heading.Level) break;
            if (g.ShowHeader && g.Level == heading.Level) break;
            end++;
        }
        // Removed back to front so the indexes still to be visited stay valid; each removed row is
        // unhooked first.
        for (int k = end - 1; k > i; k--)
        {
            GroupedClients[k].PropertyChanged -= OnGroupPropertyChanged;
            GroupedClients.RemoveAt(k);
        }
        if (!heading.IsExpanded) return;

        var block = new List<ClientGroup>();
        // Subfolders take their expansion from the persisted collapsed set, not from the rows just
        // removed.
        EmitSubtree(block, heading.Name ?? "", heading.Level, _tree,
            p => !_settings.CollapsedGroups.Contains(p));

        for (int k = 0; k < block.Count; k++)
            GroupedClients.Insert(i + 1 + k, block[k]);
    }

    public void MoveClientGroupUp(ClientGroup g) => MoveClientGroup(g, -1);
    public void MoveClientGroupDown(ClientGroup g) => MoveClientGroup(g, 1);

    private void MoveClientGroup(ClientGroup g, int delta)
    {
        if (!CanReorderIn(FolderTreeKind.Connections, g.Name)) return;

        string path = g.Name ?? "";
        List<string> order = _settings.ClientGroupOrder;

        // A folder must be present in the stored order before it can be swapped, or IndexOf below
        // finds nothing.
        EnsureOrder(order, GetKnownFolderPaths());

        int from = order.IndexOf(path);
        int to = from + delta;
        // Moves past either end are ignored.
        if (from < 0 || to < 0 || to >= order.Count) return;

        (order[from], order[to]) = (order[to], order[from]);
        QueueFolderStateSave();
        RebuildGroups();
    }

    /// <summary>Remembers which group the user last clicked, so RebuildGroups can
    /// force IsSelected back on after a rebuild replaces the ClientGroup objects.</summary>
    public void SetSelectedClientGroup(string? path)
    {
        _selectedGroupPath = path;
        foreach (ClientGroup g in GroupedClients)
            g.IsSelected = string.Equals(g.Name ?? "", path ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Remembers which credential group the user last clicked, so RebuildGroups can
    /// force IsSelected back on after a rebuild replaces the CredentialGroup objects.</summary>
    public void SetSelectedCredentialGroup(string? path)
    {
        _selectedCredentialGroupPath = path;
        foreach (CredentialGroup g in GroupedCredentials)
            g.IsSelected = g.ShowHeader
                && string.Equals(g.Name ?? "", path ?? "", StringComparison.OrdinalIgnoreCase);
    }

    public string? SelectedClientGroupPath =>
        string.IsNullOrEmpty(_selectedGroupPath) ? null : _selectedGroupPath;

    public string? SelectedCredentialGroupPath =>
        string.IsNullOrEmpty(_selectedCredentialGroupPath) ? null : _selectedCredentialGroupPath;

    private void OnGroupPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ClientGroup.IsExpanded)) return;
        // Bulk expand and collapse set this flag so each row's change does not rewrite settings
        // and rebuild.
        if (_suppressGroupPersist) return;

        // A search-forced rebuild expands everything; that state is not persisted.
        if (_lastRebuildForcedExpand) return;

        // Every header row's state is written, not only the sender's, so settings mirror the whole
        // visible tree.
        foreach (ClientGroup g in GroupedClients)
        {
            if (!g.ShowHeader) continue;
            string key = g.Name ?? "";
            if (g.IsExpanded) _settings.CollapsedGroups.Remove(key);
            else _settings.CollapsedGroups.Add(key);
        }
        QueueFolderStateSave();

        // Only the toggled folder's rows are rebuilt, keeping scroll position and the other rows.
        if (sender is ClientGroup heading)
            ToggleFolderRows(heading);
        else
            RebuildGroups();
    }

    public void ExpandAllClientGroups()
    {
        // Prevent the per group events from persisting.
        _suppressGroupPersist = true;
        foreach (ClientGroup g in GroupedClients)
            g.IsExpanded = true;
        foreach (string path in GetKnownFolderPaths())
            _settings.CollapsedGroups.Remove(path);

        // "" is removed separately because the ungrouped bucket has no folder path of its own.
        _settings.CollapsedGroups.Remove(""); // Ungrouped
        _suppressGroupPersist = false;

        QueueFolderStateSave();
        RebuildGroups();
    }

    public void CollapseAllClientGroups()
    {
        _suppressGroupPersist = true;
        foreach (ClientGroup g in GroupedClients)
        {
            g.IsExpanded = false;
            _settings.CollapsedGroups.Add(g.Name ?? "");
        }

        // Also collapse the known folders that have no header row right now.
        foreach (string path in GetKnownFolderPaths())
            _settings.CollapsedGroups.Add(path);
        _suppressGroupPersist = false;
        QueueFolderStateSave();
        RebuildGroups();
    }

    public IEnumerable<Client> VisibleClients
    {
        get
        {
            IEnumerable<Client> q = Clients;
            // Admins and a missing user see every connection; other users only folders they may
            // view.
            if (_currentUser is { IsAdmin: false })
            {
                q = q.Where(c => _currentUser.CanViewConnection(NormalizeFolderPath(c.Group)));
            }
            return q;
        }
    }

    /// <summary>Paths (normalized) this user holds View on for <paramref name="scope"/>:
    /// one per matching grant, or for a legacy whitelist user one per allowed group.</summary>
    private IEnumerable<string> ViewGrantPaths(string scope)
    {
        if (_currentUser == null) return Enumerable.Empty<string>();
        // Users with explicit permissions use those; only users without any fall back to the
        // allowed-groups list, and that list covers only connections.
        if (_currentUser.Permissions.Count > 0 || _currentUser.GroupPermissions.Count > 0)
        {
            return _currentUser.EffectivePermissions
                .Where(p => p.Scope == scope && p.CanView)
                .Select(p => NormalizeFolderPath(p.Path));
        }
        if (scope == "connections")
            return _currentUser.AllowedGroups?.Select(NormalizeFolderPath) ?? Enumerable.Empty<string>();
        return Enumerable.Empty<string>();
    }

    /// <summary>True if <paramref name="ancestor"/> sits strictly above
    /// <paramref name="descendant"/> on a segment boundary (never the folder itself).</summary>
    private static bool IsAncestorOf(string ancestor, string descendant) =>
        ancestor.Length > 0 &&
        descendant.StartsWith(ancestor + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>A connections folder is worth showing when the user may see it or anything inside
    /// it — otherwise a grant below it (say Finance\Audit) would have no road down to it,
    /// since the tree only ever renders shown folders.</summary>
    private bool IsConnectionFolderVisible(string path)
    {
        if (_currentUser is null || _currentUser.IsAdmin) return true;
        if (_currentUser.CanViewConnection(path)) return true;
        // A folder stays visible when some granted path lies below it, so the user can reach that
        // grant.
        return ViewGrantPaths("connections").Any(g => IsAncestorOf(path, g));
    }

    /// <summary>True when a conflict card may be put in front of this user
    /// (<paramref name="folder"/> = the conflict row's folder for a connection,
    /// its group for a credential). Admins see everything; a user whose
    /// grants no longer cover the folder must not see what is in it.</summary>
    public bool CanViewConflict(string entity, string? folder)
    {
        if (_currentUser is null || _currentUser.IsAdmin) return true;
        string path = NormalizeFolderPath(folder ?? "");
        return entity == "cred"
            ? _currentUser.CanViewCredential(path)
            : _currentUser.CanViewConnection(path);
    }

    /// <summary>May the signed-in user decide a conflict card? Both the row's current folder
    /// and, when given, <paramref name="targetFolder"/> must be reachable. Entities other than
    /// connections and credentials pass through.</summary>
    public bool CanResolveConflict(string entity, string currentFolder, string? targetFolder)
    {
        if (_currentUser is null || _currentUser.IsAdmin)
            return true;
        if (entity != "conn" && entity != "cred")
            return true;
        // Both the current folder and any target must pass, so a conflict cannot move a row out of
        // or into a folder the user cannot act on.
        if (!ActionIsPossible(entity, currentFolder))
            return false;
        return targetFolder is null || ActionIsPossible(entity, targetFolder);
    }

    private bool IsCredentialFolderVisible(string path)
    {
        if (_currentUser is null || _currentUser.IsAdmin) return true;
        if (_currentUser.CanViewCredential(path)) return true;
        return ViewGrantPaths("credentials").Any(g => IsAncestorOf(path, g));
    }

    // ------------------------------------------------------------------ save

    public async Task SaveAsync(Client client, bool secretsEdited = true)
    {
        // Guard: if edit dialog somehow opened for a folder we can't modify, 
        // don't insert/update on server (even though the UI should have prevented it).
        if (!CanEditRow(client))
            throw new UnauthorizedAccessException(
                "You don't have permission to modify this connection folder.");

        DatabaseService.AssertFolderNameUsable(client.Group);

        // The previous copy is looked up before the write, so the folder-fit check compares
        // against the stored folder.
        Client? old = client.Id > 0 ? Clients.FirstOrDefault(c => c.Id == client.Id) : null;
        FolderNameRules.AssertRowFolderFits(old?.Group, client.Group);

        GuardSecretEscalation(client);

        // Captured before the write.
        (string, int, string)? addressBefore = AddressOnScreen(client);

        if (client.Id == 0)
            await Task.Run(() => _db!.Insert(client));
        else
            await Task.Run(() => _db!.Update(client, secretsEdited));

        AskTheServerAgainAfterASave(client, addressBefore);
        // The reload replaces every Client, which drops the old selection.
        LoadClients();

        // Re-anchor selection by Id after the rebuild.
        if (client.Id != 0)
            SelectedClient = Clients.FirstOrDefault(c => c.Id == client.Id);
    }

    /// <summary>Reloads the connections and rebases <paramref name="form"/>'s row version on
    /// the reloaded copy after the row was changed elsewhere. Skipped when there is no
    /// database.</summary>
    public async Task RebaseAfterChangedElsewhereAsync(Client form)
    {
        DatabaseService? db = _db;
        if (db is null)
            return;
        // The result of this call is not used; LoadClients reads the database again.
        await Task.Run(() => db.GetAll());
        LoadClients();
        Client? existing = Clients.FirstOrDefault(c => c.Id == form.Id);
        // The new base depends on whether the row still exists after the reload and on its current
        // version.
        form.RowVersion = RowChangedElsewhere.NextBase(form.RowVersion,
                                                       existing is not null,
                                                       existing?.RowVersion);
    }
}
