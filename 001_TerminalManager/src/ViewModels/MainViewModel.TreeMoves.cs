/*
 * keeps the two sidebar trees in order and moves rows between folders. FolderTreeIndex turns a
 * flat row list and its folder set into lookups for child folders, direct members and subtree
 * counts, with siblings sorted by a saved order. SiblingsOf reads that index to get the current
 * order, and each Place method hands it to TreeDropPlanner. When the result differs, the new order
 * is stored in settings or the item-order maps, a save is queued and the groups are rebuilt.
 * Folder moves check edit rights and secret escalation before changing Group and writing to the
 * database.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.SidebarTree;

namespace TerminalManager.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        private sealed class FolderStateDto
        {
            /// <summary>
            /// the order lists and collapsed lists are kept separately for connections and
            /// credentials
            /// </summary>
            public List<string> ConnOrder     { get; set; }
            public List<string> CredOrder     { get; set; }
            public List<string> ConnCollapsed { get; set; }
            public List<string> CredCollapsed { get; set; }
        }

        private sealed class ItemOrderDto
        {
            /// <summary>
            /// folder path to a list of row ids, the same shape that PlaceClient and
            /// PlaceCredential write into _connItemOrder and _credItemOrder
            /// </summary>
            public Dictionary<string, List<int>> Conn { get; set; }
            public Dictionary<string, List<int>> Cred { get; set; }
        }

        // folder -> rows and parent -> subfolders over one flat list and its
        // folder set.  the credential tree is the connection tree with
        // credentials in the rows, so both sidebars share this class
        private class FolderTreeIndex<T>
        {
            /// <summary>
            /// key to its position in the saved order, compared case-insensitively
            /// </summary>
            private readonly Dictionary<string, int> _orderIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // folder path -> its immediate subfolders, sorted by their place
            // among their siblings
            private readonly Dictionary<string, List<string>> _children = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            // normalized folder path -> the rows kept directly in that folder
            private readonly Dictionary<string, List<T>> _members = new Dictionary<string, List<T>>(StringComparer.OrdinalIgnoreCase);

            // folder path -> number of rows in it and anything nested under it
            private readonly Dictionary<string, int> _counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            protected FolderTreeIndex(List<T> source, Func<T, string> folderOf, HashSet<string> folderPaths, List<string> order, Func<string, bool> viewOnly)
            {
                Source = source;
                FolderPaths = folderPaths;
                Order = order;
                ViewOnly = viewOnly;

                // TryAdd keeps the first position when a key appears twice in order
                for (var i = 0; i < order.Count; i++)
                    _orderIndex.TryAdd(order[i], i);

                foreach (var f in folderPaths)
                {
                    var parent = ParentFolder(f);
                    // top-level folders get no _children entry, so SiblingsOf collects them from
                    // FolderPaths instead
                    if (parent.Length == 0) continue;

                    if (!_children.TryGetValue(parent, out var kids))
                        _children[parent] = kids = new List<string>();
                    kids.Add(f);
                }

                // keys missing from order rank as int.MaxValue, so they sort after every listed
                // one and alphabetically among themselves; with order [B, A] and children A, B, C
                // the result is B, A, C
                foreach (var kids in _children.Values)
                    kids.Sort((a, b) =>
                    {
                        var c = OrderIndex(a).CompareTo(OrderIndex(b));
                        return c != 0 ? c : StringComparer.OrdinalIgnoreCase.Compare(a, b);
                    });

                foreach (var r in source)
                {
                    // a row with no folder lands under "", which stands for the top level
                    var folder = NormalizeFolderPath(folderOf(r));
                    if (!_members.TryGetValue(folder, out var at))
                        _members[folder] = at = new List<T>();
                    at.Add(r);

                    if (folder.Length == 0)
                    {
                        _counts[""] = _counts.GetValueOrDefault("") + 1;
                        continue;
                    }

                    var prefix = "";
                    // each ancestor prefix gets one count per row, so a row in Prod\Web adds 1 to
                    // both Prod and Prod\Web; RemoveEmptyEntries drops empty segments
                    foreach (var part in folder.Split('\\', StringSplitOptions.RemoveEmptyEntries))
                    {
                        prefix = prefix.Length == 0 ? part : prefix + "\\" + part;
                        _counts[prefix] = _counts.GetValueOrDefault(prefix) + 1;
                    }
                }
            }

            public List<T> Source { get; }
            public HashSet<string> FolderPaths { get; }
            public List<string> Order { get; }
            public Func<string, bool> ViewOnly { get; }

            /// <summary>
            /// an unknown key gets int.MaxValue, which places it last
            /// </summary>
            public int OrderIndex(string key) => _orderIndex.TryGetValue(key, out var i) ? i : int.MaxValue;

            /// <summary>
            /// these shared empty lists are returned for unknown keys, so callers must copy them
            /// before changing them
            /// </summary>
            private static readonly List<string> NoFolders = new List<string>();
            private static readonly List<T> NoRecords = new List<T>();

            public List<string> ChildrenOf(string parent)
                => _children.TryGetValue(parent, out var k) ? k : NoFolders;

            /// <summary>
            /// unlike ChildrenOf, the path is normalized here before the lookup
            /// </summary>
            public List<T> MembersOf(string path)
                => _members.TryGetValue(NormalizeFolderPath(path), out var m) ? m : NoRecords;

            /// <summary>
            /// a folder with no rows anywhere beneath it counts 0
            /// </summary>
            public int CountInSubtree(string path)
                => _counts.GetValueOrDefault(NormalizeFolderPath(path));
        }

        // the connection sidebar's index
        private sealed class TreeContext : FolderTreeIndex<Client>
        {
            /// <summary>
            /// a client's Group is the folder it sits in
            /// </summary>
            public TreeContext(List<Client> source, HashSet<string> folderPaths, List<string> order, Func<string, bool> viewOnly)
                : base(source, c => c.Group, folderPaths, order, viewOnly) { }
        }

        public sealed record ImportOutcome(int Clients, int Credentials, int ReusedCredentials)
        {
            /// <summary>
            /// defaults to the shared all-zero instance, so an outcome with nothing skipped needs
            /// no allocation
            /// </summary>
            public SkippedSecrets Skipped { get; init; } = SkippedSecrets.None;
            internal IReadOnlyList<HeldSecret> Held { get; init; } = Array.Empty<HeldSecret>();
        }

        public sealed record SkippedSecrets(int Passwords, int TotpSecrets, int Keys, int KeyPassphrases)
        {
            public static readonly SkippedSecrets None = new SkippedSecrets(0, 0, 0, 0);

            public int Total => Passwords + TotpSecrets + Keys + KeyPassphrases;
        }

        /// <summary>
        /// one secret value held back from an import, together with the row it belongs to and the
        /// name of its field
        /// </summary>
        internal sealed record HeldSecret(object Row, string Field, string Value);

        // ---------- sibling order ------------------------------

        // the folders sitting directly under a parent, ordered among
        // themselves; at the top level the top-level rows count as one entry
        private static List<string> SiblingsOf<T>(FolderTreeIndex<T> tree, string parent)
        {
            // with no index there is nothing to order
            if (tree == null) return new List<string>();

            // copied so the caller can reorder it without touching the index
            if (parent.Length > 0)
                return tree.ChildrenOf(parent).ToList();

            var siblings = tree.FolderPaths
                .Where(p => ParentFolder(p).Length == 0).ToList();
            // "" is added only when top-level rows exist and is then ordered by its own saved
            // index; with order ["", Prod] the top-level rows come before Prod
            if (tree.MembersOf("").Count > 0) siblings.Add(""); // "" = the top-level rows
            return siblings.OrderBy(tree.OrderIndex).ThenBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // the first entry shown directly under a folder, in display order
        public string FirstConnectionSubfolder(string path) =>
            SiblingsOf(_tree, NormalizeFolderPath(path)).FirstOrDefault();
        /// <summary>
        /// null when the folder shows no entries; "" means the top-level rows come first
        /// </summary>
        public string FirstCredentialSubfolder(string path) =>
            SiblingsOf(_credTree, NormalizeFolderPath(path)).FirstOrDefault();

        // drop one folder among its siblings, right before or after the one
        // it was aimed at
        public void PlaceConnectionFolder(string key, string parent, string anchor, bool after)
        {
            var order = SiblingsOf(_tree, NormalizeFolderPath(parent));
            var moved = TreeDropPlanner.Place(order,
                NormalizeFolderPath(key), anchor, after, StringComparer.OrdinalIgnoreCase);
            // a drop that leaves the order as it was returns without saving or rebuilding
            if (moved.SequenceEqual(order, StringComparer.OrdinalIgnoreCase)) return;

            // the saved order and the new sibling order go through FolderOrderWith, and its result
            // replaces the setting
            _settings.ClientGroupOrder = TreeDropPlanner.FolderOrderWith(_settings.ClientGroupOrder, moved);
            QueueFolderStateSave();
            RebuildGroups();
        }
        public void PlaceCredentialFolder(string key, string parent, string anchor, bool after)
        {
            var order = SiblingsOf(_credTree, NormalizeFolderPath(parent));
            var moved = TreeDropPlanner.Place(order,
                NormalizeFolderPath(key), anchor, after, StringComparer.OrdinalIgnoreCase);
            if (moved.SequenceEqual(order, StringComparer.OrdinalIgnoreCase)) return;

            _settings.CredentialGroupOrder = TreeDropPlanner.FolderOrderWith(_settings.CredentialGroupOrder, moved);
            QueueFolderStateSave();
            RebuildCredentialGroups();
        }

        static readonly TimeSpan SearchSettle = TimeSpan.FromMilliseconds(150);

        // drop one row into a folder at exactly the position it was aimed at.
        // the whole folder's list is re-laid out with the row removed from
        // wherever it was and put back in, so rows already there never change
        // places no matter what order they came to be in
        public void PlaceClient(int id, string folder, int anchorId, bool after)
        {
            folder = NormalizeFolderPath(folder);
            // the current order comes from the saved index first and the name second, so rows with
            // no saved place follow the placed ones alphabetically
            var order = Clients.Where(x => string.Equals(NormalizeFolderPath(x.Group), folder, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => ItemOrderIndex(_connItemOrder, folder, x.Id))
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Id).ToList();
            var moved = TreeDropPlanner.Place(order, id, anchorId, after, EqualityComparer<int>.Default);
            // an unchanged order skips the save and the rebuild
            if (moved.SequenceEqual(order)) return;

            // the whole folder's list is stored, so after this every row in the folder has an
            // explicit position
            _connItemOrder[folder] = moved;
            SaveItemOrder();
            RebuildGroups();
        }
        public void PlaceCredential(int id, string folder, int anchorId, bool after)
        {
            folder = NormalizeFolderPath(folder);
            var order = Credentials.Where(x => string.Equals(NormalizeFolderPath(x.Group), folder, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => ItemOrderIndex(_credItemOrder, folder, x.Id))
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Id).ToList();
            var moved = TreeDropPlanner.Place(order, id, anchorId, after, EqualityComparer<int>.Default);
            if (moved.SequenceEqual(order)) return;

            _credItemOrder[folder] = moved;
            SaveItemOrder();
            RebuildCredentialGroups();
        }

        // ---------- access changes -----------------------------

        // who gains or loses access through a move.  null when the caller
        // may not see that or when every user is an admin
        public async Task<TreeMoveAccess.Result> AccessChangeAsync(bool credentials, string from, string to, bool isFolder)
        {
            // returns null before any database work when the caller may not see access changes
            if (!CanSeeAccessChange) return null;

            // the user list is fetched off the calling thread
            var users = await Task.Run(() => _db.GetAllUsers());
            if (!users.Any(u => !u.IsAdmin)) return null; // admins already see everything

            // the area string chooses which tree the access change is computed for
            return TreeMoveAccess.Change(users, credentials ? "credentials" : "connections", from, to, isFolder);
        }

        public async Task MoveClientToFolderAsync(Client client, string folderPath)
        {
            var target = NormalizeFolderPath(folderPath);
            // both the row's own edit right and the edit right on the target folder are required
            if (!CanEditRow(client) || !CanEditConnection(target))
                throw new UnauthorizedAccessException("You don't have permission to move items between these folders.");

            // the name and depth checks run before anything is changed
            DatabaseService.AssertFolderNameUsable(target);
            FolderNameRules.AssertRowFolderFits(client.Group, target);

            // a move that would expose passwords the user may not reveal is
            // refused before anything changes
            if (WouldEscalateConnectionSecrets(client, client.Group, target))
                throw new UnauthorizedAccessException(
                    "Moving it there would give you access to passwords you are not allowed to reveal.");

            // the old folder is kept for the guard below; the top level is stored as a null Group,
            // not ""
            var was = client.Group;
            client.Group = target.Length == 0 ? null : target;
            GuardSecretEscalationFrom(client, was);

            try
            {
                // client.Group has already been changed in memory, so a failed update calls
                // ReloadAfterFailedCascade before rethrowing
                await Task.Run(() => _db.Update(client, false));
            }
            catch
            {
                ReloadAfterFailedCascade();
                throw;
            }

            // whether the row was selected is noted before LoadClients, and the row is found again
            // by id afterwards
            var selected = SelectedClient?.Id == client.Id;
            LoadClients();
            if (selected) SelectedClient = Clients.FirstOrDefault(c => c.Id == client.Id);
        }

        public void MoveCredentialByDrop(Credential cred, string folderPath)
        {
            // the escalation check runs on the normalized target before any change is made
            var target = NormalizeFolderPath(folderPath);
            // see MoveClientToFolderAsync above: the same escalation check, on
            // the credential's own write path
            if (WouldEscalateCredentialSecrets(cred, cred.Group, target))
                throw new UnauthorizedAccessException(
                    "Moving it there would give you access to passwords you are not allowed to reveal.");

            // the selection is noted before the move and found again in Credentials by id
            // afterwards
            var selected = SelectedCredential?.Id == cred.Id;
            MoveCredentialToFolder(cred, target);
            if (selected) SelectedCredential = Credentials.FirstOrDefault(c => c.Id == cred.Id);
        }

        // whether the current user may edit the folder an ack refers to
        private bool CanMoveTarget(string folder, ref Ack a)
        {
            // a null folder counts as the top level; entity "cred" uses credential rights and any
            // other value uses connection rights
            var f = NormalizeFolderPath(folder ?? "");
            return a.entity == "cred" ? _currentUser.CanEditCredential(f) : _currentUser.CanEditConnection(f);
        }

        /// <summary>
        /// passes the unavailable flag, the plain password and the protected password to
        /// SecretWithheld.Of
        /// </summary>
        internal static bool IsPasswordWithheld(Credential cred) =>
            SecretWithheld.Of(cred.PasswordUnavailable, cred.Password, cred.ProtectedPassword);
    }
}
