using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Resolves effective credentials for a client, following the hierarchy:
        /// 1. Client's directly linked credential (CredentialId)
        /// 2. Walk up folder tree checking folder-level credential assignments
        /// 3. Fallback to client's own inline Username/Password
        /// </summary>
        public (string Username, string Password) GetEffectiveCredentials(Client c)
        {
            // 1. Direct client-level credential link (most specific)
            if (c.CredentialId.HasValue)
            {
                var cred = CredentialById(c.CredentialId.Value);
                // A linked credential that is missing or hidden does not end resolution. It falls
                // through to the folder chain and then to the inline fields.
                if (cred != null && CanViewCredential(cred))
                    return (cred.Username, cred.Password ?? "");
            }
            
            // 2. Walk up the folder tree
            if (string.IsNullOrEmpty(c.Username) && string.IsNullOrEmpty(c.Password))
            {
                var folder = NormalizeFolderPath(c.Group);
                while (!string.IsNullOrEmpty(folder))
                {
                    // Nearest folder first. A hidden or dangling assignment is skipped and the
                    // walk continues upward, so an ancestor's visible credential can still apply.
                    if (_folderCredentials.TryGetValue(folder, out var credId))
                    {
                        var cred = CredentialById(credId);
                        if (cred != null && CanViewCredential(cred))
                            return (cred.Username, cred.Password ?? "");
                    }
                    folder = ParentFolder(folder);
                }
            }
            
            // 3. Fallback to client's own fields
            return (c.Username, c.Password ?? "");
        }
        
        /// <summary>
        /// The credential this connection links to directly, or <c>null</c> when
        /// it has no direct link or the linked credential is not visible to this person.
        /// </summary>
        public Credential? LinkedCredentialFor(Client c)
        {
            // A direct link is only reported when its credential exists and is visible to this
            // person.
            if (!c.CredentialId.HasValue) return null;
            var cred = CredentialById(c.CredentialId.Value);
            return cred != null && CanViewCredential(cred) ? cred : null;
        }

        /// <summary>The credential this connection's login comes from, direct
        /// link first and an inherited folder assignment otherwise — the same
        /// resolution <see cref="GetEffectiveCredentials"/> makes. <c>null</c> when
        /// the connection's own inline login is the one in use, or the
        /// credential is not visible to this person.</summary>
        public Credential? EffectiveCredentialFor(Client c)
        {
            var direct = LinkedCredentialFor(c);
            if (direct != null) return direct;
            // Same rule as in GetEffectiveCredentials: any inline value means the inline login is
            // in use, so no credential row supplies it.
            if (!string.IsNullOrEmpty(c.Username) || !string.IsNullOrEmpty(c.Password))
                return null;
            var folder = NormalizeFolderPath(c.Group);
            while (!string.IsNullOrEmpty(folder))
            {
                if (_folderCredentials.TryGetValue(folder, out var credId))
                {
                    var cred = CredentialById(credId);
                    if (cred != null && CanViewCredential(cred)) return cred;
                }
                folder = ParentFolder(folder);
            }
            return null;
        }

        /// <summary>
        /// The TOTP secret for whichever credential row supplies this
        /// connection's login — direct link first, otherwise the nearest
        /// ancestor folder's assignment. <c>null</c> when no credential
        /// applies or none has a secret configured.
        /// </summary>
        public string? GetEffectiveTotpSecret(Client c)
        {
            if (c.CredentialId.HasValue)
            {
                var direct = CredentialById(c.CredentialId.Value);
                if (direct != null && CanViewCredential(direct))
                    return direct.TotpSecret;
            }

            // Same gate as GetEffectiveCredentials, so the secret comes from the credential that
            // the login actually comes from.
            if (string.IsNullOrEmpty(c.Username) && string.IsNullOrEmpty(c.Password))
            {
                var folder = NormalizeFolderPath(c.Group);
                while (!string.IsNullOrEmpty(folder))
                {
                    if (_folderCredentials.TryGetValue(folder, out var credId))
                    {
                        var cred = CredentialById(credId);
                        if (cred != null && CanViewCredential(cred))
                            return cred.TotpSecret;
                    }
                    folder = ParentFolder(folder);
                }
            }

            // Null also covers a connection that uses its own inline login, since inline rows
            // carry no TOTP secret here.
            return null;
        }

        /// <summary>How many passwords the portal will not give, before anything
        /// is unlocked (a count, never the passwords).</summary>
        public int PasswordsUnreadableAtLoad => PasswordsUnreadableOutside(null);

        /// <summary>How many passwords the portal would not give over and above
        /// the given names. Without <c>named</c> it is the whole of the figure.</summary>
        public int PasswordsUnreadableOutside(IReadOnlySet<(string Table, int Id)>? named)
        {
            // A password that opens once a master password is unlocked is
            // not counted: it is waiting on its key, not withheld.
            var locked = VaultLockedHere();
            // When named is null, named?.Contains yields null and "!= true" holds, so nothing is
            // excluded. Password entries still waiting on a locked vault are also left out of the
            // count.
            return Clients.Count(c => SecretWithheld.CountsAsUnreadable(c.PasswordUnavailable, c.PasswordWithheldByPortal)
                && !SecretWithheld.LockedByMasterPassword(locked, c.ProtectedPassword)
                && named?.Contains(("clients", c.Id)) != true)
              + Credentials.Count(c => SecretWithheld.CountsAsUnreadable(c.PasswordUnavailable, c.PasswordWithheldByPortal)
                && !SecretWithheld.LockedByMasterPassword(locked, c.ProtectedPassword)
                && named?.Contains(("credentials", c.Id)) != true);
        }

        // Whether a master password is in force and has not been turned in —
        // the one place that question is answered for both figures.
        private bool VaultLockedHere()
        {
            // With no database, or with the vault already unlocked, nothing counts as locked.
            if (_db is null || VaultService.IsUnlocked) return false;
            try { return VaultService.IsEnabledFor(_db); }
            catch (Exception q)
            {
                AppLog.Write("vault", $"whether the vault is locked could not be told: {q.GetType().Name}");
                // A failed check counts as unlocked, so vault-protected passwords are then
                // included in the figure. Only the exception's type name is logged.
                return false;
            }
        }

        /// <summary>
        /// Whether the portal is not giving the login a connection actually signs
        /// in with — resolved down the same chain <see cref="GetEffectiveCredentials"/>
        /// uses, so the unreadable marker is judged against the secret the
        /// connection really uses rather than the connection's own withheld row.
        /// </summary>
        public bool EffectivePasswordUnavailable(Client c)
        {
            // A direct credential link is the whole answer.
            if (c.CredentialId.HasValue)
            {
                // Unlike the other chain walks, a direct link decides here even when its
                // credential cannot be seen or no longer exists. Both of those cases report false
                // and never reach the folder chain or the row's own flag.
                var direct = CredentialById(c.CredentialId.Value);
                return direct != null && CanViewCredential(direct) && direct.PasswordUnavailable;
            }

            if (string.IsNullOrEmpty(c.Username) && string.IsNullOrEmpty(c.Password))
            {
                var folder = NormalizeFolderPath(c.Group);
                while (!string.IsNullOrEmpty(folder))
                {
                    if (_folderCredentials.TryGetValue(folder, out var credId))
                    {
                        var cred = CredentialById(credId);
                        // The nearest visible credential ends the walk and answers. A hidden or
                        // dangling assignment lets the walk go on to further ancestors
                        // and then to the row's own flag.
                        if (cred != null && CanViewCredential(cred))
                            return cred.PasswordUnavailable;
                    }
                    folder = ParentFolder(folder);
                }
            }
            return c.PasswordUnavailable;
        }
        
        public int? GetFolderCredentialId(string folderPath)
        {
            // The path is normalized first, so any spelling that normalizes to a stored key finds
            // it.
            return _folderCredentials.TryGetValue(NormalizeFolderPath(folderPath), out var credId) ? credId : null;
        }
        
        public void SetFolderCredential(string folderPath, int? credentialId)
        {
            var normalized = FolderNameRules.Stored(folderPath);
            // The root has no folder assignment, so an empty path is ignored rather than refused.
            if (normalized.Length == 0) return;
            if (!CanEditConnection(normalized))
                throw new UnauthorizedAccessException("You don't have permission to modify this folder.");
            FolderNameRules.AssertNewPath(normalized);
            var dbFolderPaths = _db.GetAllFolderPaths();
            // Prefer the exact stored spelling, then a stored folder that matches by the folder
            // rules, then any known folder. This way an existing folder keeps its one key instead
            // of gaining a second one under different casing.
            normalized = dbFolderPaths.FirstOrDefault(path => path == normalized)
                ?? dbFolderPaths.FirstOrDefault(path => FolderNameRules.SameFolder(path, normalized))
                ?? GetKnownFolderPaths().FirstOrDefault(path => FolderNameRules.SameFolder(path, normalized))
                ?? normalized;
            _db.SetFolderCredential(normalized, credentialId);
            // Reload from the store so the cache holds exactly the keys the store kept.
            _folderCredentials = _db.GetFolderCredentials();
            RebuildGroups();
        }
        /// <summary>Whether this person may change this connection folder — true in an
        /// unrestricted session, since with no access rules applied every folder is editable.</summary>
        public bool CanEditConnection(string path) => _currentUser?.CanEditConnection(NormalizeFolderPath(path)) ?? true;

        /// <summary>The folder as given when it names a portal folder, and
        /// <c>null</c> otherwise.</summary>
        internal static string? FolderOrNone(string? group)
            => DatabaseService.PortalFolderPath(group ?? "").Length > 0 ? group : null;

        /// <summary>Whether this person may change a connection row — the folder's
        /// access and the row's own view-only mark, read by the same question.</summary>
        public bool CanEditRow(Client row) => CanEditConnection(row.Group) && !row.ViewOnly;

        /// <summary>Whether this person may change the folder's own name and place
        /// — its access, and its not being one a PAM gateway put there to be read.</summary>
        public bool CanEditConnectionFolder(string path)
            => CanEditConnection(path) && !TreeFolderViewOnlyAsker(FolderTreeKind.Connections)(path ?? "");

        /// <summary>As <see cref="CanEditConnectionFolder"/>, for credential folders.</summary>
        public bool CanEditCredentialFolder(string path)
            => CanEditCredential(path) && !TreeFolderViewOnlyAsker(FolderTreeKind.Credentials)(path ?? "");

        /// <summary>Whether this person may move this folder among its siblings —
        /// not in a folder that is view-only.</summary>
        public bool CanReorderIn(FolderTreeKind tree, string path)
            => !TreeFolderViewOnlyAsker(tree)(NormalizeFolderPath(path));
 
        /// <summary>
        /// Whether the portal is registered as not being allowed to give this
        /// connection's password, walking the same folder-link chain
        /// <see cref="GetEffectiveCredentials"/> uses — a copy should fail
        /// the same way the login would.
        /// </summary>
        public bool EffectivePasswordWithheld(Client c)
        {
            // The first visible credential on the chain answers; otherwise the
            // connection's own password does.
            if (c.CredentialId.HasValue)
            {
                var direct = CredentialById(c.CredentialId.Value);
                if (direct != null && CanViewCredential(direct))
                    return IsPasswordWithheld(direct);
            }

            // Same chain order as GetEffectiveCredentials: direct link, then nearest visible
            // folder assignment, then the row itself.
            if (string.IsNullOrEmpty(c.Username) && string.IsNullOrEmpty(c.Password))
            {
                var folder = NormalizeFolderPath(c.Group);
                while (!string.IsNullOrEmpty(folder))
                {
                    if (_folderCredentials.TryGetValue(folder, out var credId))
                    {
                        var cred = CredentialById(credId);
                        if (cred != null && CanViewCredential(cred))
                            return IsPasswordWithheld(cred);
                    }
                    folder = ParentFolder(folder);
                }
            }
            // Reached only when no visible credential answers, so the connection's own stored
            // password is judged.
            return SecretWithheld.Of(c.PasswordUnavailable, c.Password, c.ProtectedPassword);
        }

        /// <summary>Whether this row's password may be copied at all — one test,
        /// so the picker and the gesture cannot drift apart.</summary>
        public bool OffersPasswordCopy(Client c) => CanRevealPassword(c) && !EffectivePasswordWithheld(c);
 
        /// <summary>Whether a row that may be edited may also have a session recorded.
        /// Recording writes the destination's login, so every place that offers it
        /// asks the same question.</summary>
        public bool MayRecordOnRow(Client row) => row.Id > 0 && CanEditRow(row);

        /// <summary>Whether this person may copy the row. Copying mints a new one,
        /// which is an edit — so it is asked of the same place permission lives,
        /// rather than decided where the menu is built.</summary>
        public bool CanCopyRow(Client row) => CanEditConnection(row.Group);

        /// <summary>As <see cref="CanCopyRow"/>, for a credential's folder.</summary>
        public bool CanCopyCredential(Credential credential) => CanEditCredential(credential.Group);

        /// <summary>The colour to show a folder with — its own, else what it
        /// inherits from an ancestor.</summary>
        public FolderColorInfo FolderColorOf(FolderTreeKind tree, string path)
            => FolderColorPolicy.Describe(
                tree == FolderTreeKind.Credentials ? _credFolderColors : _folderColors,
                NormalizeFolderPath(path));

        /// <summary>Whether this person may colour a folder — on a gateway the
        /// folders are the portal's, so no; otherwise what may rename it.</summary>
        public bool CanColorFolder(FolderTreeKind tree, string path)
            => FolderColorPolicy.Offered(_db?.IsPamGateway ?? false,
                tree == FolderTreeKind.Credentials ? CanEditCredential(path) : CanEditConnection(path),
                path);

        /// <summary>Colour a folder, or clear its colour with <c>null</c>. What may not
        /// be coloured is refused rather than ignored, so a caller who skipped
        /// the offer cannot write across the wall.</summary>
        public void SetFolderColor(FolderTreeKind tree, string path, string? color)
        {
            if (NormalizeFolderPath(path).Length == 0)
                throw new ArgumentException("Folder name is required.", nameof(path));
            // A null colour clears the folder's colour and skips the colour check.
            if (color is not null && !ConnectionMarks.IsColor(color))
                throw new ArgumentException("Not one of the folder colours: " + color, nameof(color));
            // Validation comes before the permission check, so a bad name or colour is reported as
            // such whatever this person's access.
            if (!(tree == FolderTreeKind.Credentials ? CanEditCredential(path) : CanEditConnection(path)))
                throw new UnauthorizedAccessException("You don't have permission to modify this folder.");
            // The store is written first and reports whether the folder still existed.
            var applied = _db.SetFolderColor(tree, path, color);
            // The colours are refreshed and the tree rebuilt even when nothing was applied, so a
            // vanished folder drops out of view before the error is raised.
            RefreshFolderColors();
            if (tree == FolderTreeKind.Credentials) RebuildCredentialGroups();
            else RebuildGroups();
            // The store changed nothing: the folder was gone.
            if (!applied)
                throw new InvalidOperationException(
                    "This folder no longer exists, so its color was not changed.");
        }

        public bool CanRevealPassword(Client client)
        {
            // No signed-in user, or an administrator, may reveal every password.
            if (_currentUser == null || _currentUser.IsAdmin) return true;
            
            // Check if user can reveal connection's password
            if (!_currentUser.CanRevealConnectionPassword(NormalizeFolderPath(client.Group)))
                return false;
            
            // Also check if user can reveal the credential's password (if linked)
            if (client.CredentialId.HasValue)
            {
                var cred = CredentialById(client.CredentialId.Value);
                // A linked credential that no longer exists refuses the reveal rather than falling
                // back to the folder chain.
                return cred != null && _currentUser.CanRevealCredentialPassword(NormalizeFolderPath(cred.Group));
            }
            
            if (string.IsNullOrEmpty(client.Username) && string.IsNullOrEmpty(client.Password))
            {
                var folder = NormalizeFolderPath(client.Group);
                while (!string.IsNullOrEmpty(folder))
                {
                    if (_folderCredentials.TryGetValue(folder, out var credId))
                    {
                        // The nearest folder assignment decides, whether or not its credential is
                        // visible. An assignment whose credential is gone refuses the reveal.
                        var cred = CredentialById(credId);
                        return cred != null && _currentUser.CanRevealCredentialPassword(NormalizeFolderPath(cred.Group));
                    }
                    folder = ParentFolder(folder);
                }
            }
            
            // With no linked credential and no assignment up the chain, the connection folder's
            // own reveal rule, checked above, is the whole answer.
            return true;
        }

        /// <summary>
        /// Whether resolving this client's credential would be denied to the
        /// current user — detected the same way <see cref="GetEffectiveCredentials"/>
        /// resolves them, so the view reports that it couldn't connect rather
        /// than attempting a login on empty credentials.
        /// </summary>
        public bool CredentialAccessBlocked(Client c)
        {
            // No signed-in user, or an administrator, is never blocked.
            if (_currentUser == null || _currentUser.IsAdmin) return false;

            if (c.CredentialId.HasValue)
            {
                var linked = CredentialById(c.CredentialId.Value);
                // A linked id whose credential no longer exists is not reported as blocked. The
                // login then proceeds on what resolution finds.
                return linked != null && !CanViewCredential(linked);
            }

            if (string.IsNullOrEmpty(c.Username) && string.IsNullOrEmpty(c.Password))
            {
                var folder = NormalizeFolderPath(c.Group);
                while (!string.IsNullOrEmpty(folder))
                {
                    if (_folderCredentials.TryGetValue(folder, out var credId))
                    {
                        var cred = CredentialById(credId);
                        // The nearest assignment decides. The walk does not continue past a hidden
                        // one, unlike GetEffectiveCredentials.
                        return cred != null && !CanViewCredential(cred);
                    }
                    folder = ParentFolder(folder);
                }
            }

            return false;
        }

        /// <summary>
        /// Why opening a whole folder would not — or would only partly — open
        /// this one, or <see cref="OpenAllRefusal.None"/>.
        ///
        /// On a PAM gateway nothing is refused here. Otherwise the credential
        /// access, an unavailable password, and a password-based connection with
        /// no password are handed to the classification.
        /// </summary>
        public OpenAllRefusal OpenAllRefusalOf(Client c)
        {
            // On a gateway every folder member is opened, whatever its credentials.
            if (_db?.IsPamGateway ?? false) return OpenAllRefusal.None;
            // A missing type is treated as ssh.
            string type = (c.Type ?? "ssh").ToLowerInvariant();
            // Key, agent, serial and web connections sign in without a password, so only
            // host-addressed password logins can be flagged as lacking one.
            bool hasAddress = !string.IsNullOrWhiteSpace(c.Host)
                && !(c.UsesKeyAuth || c.UsesAgent || type is "serial" or "web");
            bool noPassword = hasAddress
                && string.IsNullOrEmpty(GetEffectiveCredentials(c).Password);
            return FolderOpenAll.Classify(
                CredentialAccessBlocked(c),
                EffectivePasswordUnavailable(c),
                noPassword);
        }

        /// <summary>
        /// Whether this person may see what a credential actually holds, judged
        /// by the folder the credential sits in.
        /// </summary>
        public bool CanViewCredential(Credential credential)
            => _currentUser?.CanViewCredential(NormalizeFolderPath(credential.Group)) ?? true;
        
        /// <summary>
        /// Whether this person may change a credential. A credential is reachable
        /// from every connection that resolves through it, so what is edited is
        /// what those connections log in with — and a row marked view-only is
        /// never editable.
        /// </summary>
        public bool CanEditCredential(Credential credential)
            => (_currentUser?.CanEditCredential(NormalizeFolderPath(credential.Group)) ?? true)
               && !credential.ViewOnly;

        /// <summary>Whether this person may change a credential folder's own name and
        /// place. The row-level gate (<see cref="CanEditCredential(Credential)"/>)
        /// is per credential; a folder is no single credential's, so the folder is
        /// asked the same access question once, directly.</summary>
        public bool CanEditCredential(string path)
            => _currentUser?.CanEditCredential(NormalizeFolderPath(path)) ?? true;
 
        /// <summary>The folders that must stay visible so every match is reachable:
        /// each match's group and all its ancestors.</summary>
        public static HashSet<string> FoldersHoldingMatches(
            IEnumerable<string> folderPaths, IEnumerable<string?> matchFolders)
        {
            var holding = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in matchFolders)
            {
                var path = NormalizeFolderPath(raw);
                // Matches with no folder need no folder kept visible.
                if (path.Length > 0) AddFolderPathWithAncestors(holding, path);
            }
            // Only folders present in folderPaths are returned. A match whose folder is not listed
            // there keeps none of its ancestors visible either.
            return new HashSet<string>(folderPaths.Where(holding.Contains), StringComparer.OrdinalIgnoreCase);
        }
 
        private List<string> GetDbConnectionFolderPaths()
        {
            // A failed read leaves no stored folders rather than breaking the refresh.
            try { return _db.GetAllFolderPaths(); }
            catch { return new(); }
        }
 
        private List<string> GetDbCredentialFolderPaths()
        {
            try { return _db.GetCredentialFolderPaths(); }
            catch { return new(); }
        }
 
        private IEnumerable<string> GetKnownFolderPaths()
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 
            foreach (var client in Clients.Select(c => NormalizeFolderPath(c.Group)))
                AddFolderPathWithAncestors(paths, client);
 
            // An empty folder lives only in the table, not in any connection.
            foreach (var folder in GetDbConnectionFolderPaths().Select(NormalizeFolderPath))
                AddFolderPathWithAncestors(paths, folder);
            // A folder that only has a credential assignment is still a known folder.
            foreach (var folder in _folderCredentials.Keys.Select(NormalizeFolderPath))
                AddFolderPathWithAncestors(paths, folder);
 
            return paths.Where(p => p.Length > 0);
        }
 
        private IEnumerable<string> GetKnownCredentialGroupPaths()
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 
            foreach (var group in Credentials.Select(c => NormalizeFolderPath(c.Group)))
                AddFolderPathWithAncestors(paths, group);
 
            // Same rule, credential side — a folder with nothing in it.
            foreach (var folder in GetDbCredentialFolderPaths().Select(NormalizeFolderPath))
                AddFolderPathWithAncestors(paths, folder);
 
            return paths.Where(p => p.Length > 0);
        }
        
        private static string NormalizeFolderPath(string? path) => AppUser.NormalizePath(path);

        /// <summary>How many entries sit under a folder, the folder itself included.
        /// Case-insensitive, as folder matching is everywhere else in the model.</summary>
        internal static int CountInSubtree(string? folder, IEnumerable<string?> itemFolders)
        {
            var root = NormalizeFolderPath(folder);
            var n = 0;
            foreach (var raw in itemFolders)
            {
                var g = NormalizeFolderPath(raw);
                // Under the root, only entries naming no folder are counted, not the whole tree.
                // Under any other folder, the separator rule keeps a sibling such as "AB" out of
                // "A".
                if (root.Length == 0
                    ? g.Length == 0                      // Other: only what names no folder
                    : string.Equals(g, root, StringComparison.OrdinalIgnoreCase)
                      || g.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                    n++;
            }
            return n;
        }
        
        private static string ParentFolder(string path)
        {
            path = NormalizeFolderPath(path);
            int idx = path.LastIndexOf('\\');
            // A path with no separator, or one starting with it, has the root as parent. "A\B\C"
            // gives "A\B", and "A" gives "".
            return idx <= 0 ? "" : path[..idx];
        }
        
        private static string CombineFolderPath(string parent, string child)
        {
            parent = NormalizeFolderPath(parent);
            child = NormalizeFolderPath(child);
            if (parent.Length == 0) return child;
            if (child.Length == 0) return parent;
            return parent + "\\" + child;
        }
        
        private static bool IsSameOrDescendant(string? path, string parent)
        {
            path = NormalizeFolderPath(path);
            parent = NormalizeFolderPath(parent);
            // An empty parent matches nothing, so the root is never treated as every folder's
            // ancestor. The trailing separator stops "AB" from counting as under "A".
            return parent.Length > 0 &&
                   (string.Equals(path, parent, StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase));
        }
        
        private static string ReplaceFolderPrefix(string path, string oldPrefix, string newPrefix)
        {
            path = NormalizeFolderPath(path);
            oldPrefix = NormalizeFolderPath(oldPrefix);
            newPrefix = NormalizeFolderPath(newPrefix);
            if (string.Equals(path, oldPrefix, StringComparison.OrdinalIgnoreCase))
                return newPrefix;
            // The path must be oldPrefix itself or lie under it, or this slice reads the wrong
            // characters. For example, "A\B\C" with oldPrefix "A\B" and newPrefix "X" keeps the
            // suffix "C" and gives "X\C".
            var suffix = path[(oldPrefix.Length + 1)..];
            return CombineFolderPath(newPrefix, suffix);
        }
        
        private static string RemoveFolderSegment(string path, string folderToRemove)
        {
            path = NormalizeFolderPath(path);
            folderToRemove = NormalizeFolderPath(folderToRemove);
            var parent = ParentFolder(folderToRemove);
            if (string.Equals(path, folderToRemove, StringComparison.OrdinalIgnoreCase))
                return parent;
            // The path must be folderToRemove itself or lie under it. Removing "A\B" turns "A\B\C"
            // into "A\C" and "A\B" into "A", so the children move up one level.
            var suffix = path[(folderToRemove.Length + 1)..];
            return CombineFolderPath(parent, suffix);
        }
        
        private static void AddFolderPathWithAncestors(ICollection<string> paths, string? path)
        {
            path = NormalizeFolderPath(path);
            if (path.Length == 0) return;
            var current = "";
            foreach (var segment in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                // "A\B\C" adds "A", "A\B" and "A\B\C", so every ancestor is present with its
                // descendant.
                current = current.Length == 0 ? segment : current + "\\" + segment;
                paths.Add(current);
            }
        }
        
        private static void AddOrderedFolderPath(List<string> paths, string? path)
        {
            // Built once from the list as given. Existing entries keep their places, and new
            // ancestors are appended before their descendant.
            var seen = new HashSet<string>(paths.Select(NormalizeFolderPath), StringComparer.OrdinalIgnoreCase);
            var current = "";
            foreach (var segment in NormalizeFolderPath(path).Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                current = current.Length == 0 ? segment : current + "\\" + segment;
                if (seen.Add(current)) paths.Add(current);
            }
        }
        
        private void RemapFolderSettings(Func<string, string> map)
        {
            var newOrder = new List<string>();
            foreach (var folder in _settings.ClientGroupOrder)
            {
                if (NormalizeFolderPath(folder).Length == 0)
                {
                    // The root keeps its first position in the order and appears only once.
                    if (!newOrder.Contains(""))
                        newOrder.Add("");
                    continue;
                }
                var remapped = NormalizeFolderPath(map(NormalizeFolderPath(folder)));
                // A folder mapped to the empty path drops out of the order. Any other folder is
                // added after its ancestors, without duplicates.
                if (remapped.Length > 0) AddOrderedFolderPath(newOrder, remapped);
            }
            _settings.ClientGroupOrder = newOrder;
            
            var collapsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in _settings.CollapsedGroups)
            {
                if (NormalizeFolderPath(folder).Length == 0)
                {
                    collapsed.Add("");
                    continue;
                }
                var remapped = NormalizeFolderPath(map(NormalizeFolderPath(folder)));
                // A folder mapped away also stops being collapsed.
                if (remapped.Length > 0) collapsed.Add(remapped);
            }
            _settings.CollapsedGroups = collapsed;
        }
        
        private void RemapCredentialFolderSettings(Func<string, string> map)
        {
            var newOrder = new List<string>();
            foreach (var folder in _settings.CredentialGroupOrder)
            {
                if (NormalizeFolderPath(folder).Length == 0)
                {
                    // Same root and removal rules as the connection-folder order.
                    if (!newOrder.Contains(""))
                        newOrder.Add("");
                    continue;
                }
                var remapped = NormalizeFolderPath(map(NormalizeFolderPath(folder)));
                if (remapped.Length > 0) AddOrderedFolderPath(newOrder, remapped);
            }
            _settings.CredentialGroupOrder = newOrder;
            
            var collapsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in _settings.CollapsedCredentialGroups)
            {
                if (NormalizeFolderPath(folder).Length == 0)
                {
                    collapsed.Add("");
                    continue;
                }
                var remapped = NormalizeFolderPath(map(NormalizeFolderPath(folder)));
                if (remapped.Length > 0) collapsed.Add(remapped);
            }
            _settings.CollapsedCredentialGroups = collapsed;
        }
        
        private void RemapItemOrder(Dictionary<string, List<int>> order, string oldPath, string newPath)
        {
            // ToList takes a snapshot first, because the loop removes and adds keys in the same
            // dictionary.
            var keys = order.Keys.Where(k => IsSameOrDescendant(NormalizeFolderPath(k), oldPath)).ToList();
            // With nothing to move, the order is not saved again.
            if (keys.Count == 0) return;
            foreach (var key in keys)
            {
                var value = order[key];
                order.Remove(key);
                // The folder and each descendant key move under the new prefix. Their item lists
                // are carried over unchanged.
                order[ReplaceFolderPrefix(NormalizeFolderPath(key), oldPath, newPath)] = value;
            }
            SaveItemOrder();
        }
        
        private void RemapFolderCredentials(Func<string, string> map)
        {
            foreach (var (oldFolder, credId) in _folderCredentials.ToList())
            {
                var normalizedFolder = NormalizeFolderPath(oldFolder);
                var remapped = NormalizeFolderPath(map(normalizedFolder));
                // Unchanged folders are skipped, so their assignment is not cleared and rewritten.
                if (remapped == normalizedFolder) continue;
                // The old key is cleared before the new one is written. A mapping to the empty
                // path drops the assignment altogether.
                _db.SetFolderCredential(normalizedFolder, null);
                if (remapped.Length > 0) _db.SetFolderCredential(remapped, credId);
            }
            // Reload so the cache reflects every write above as the store holds it.
            _folderCredentials = _db.GetFolderCredentials();
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new(n));
        
        /// <summary>Connections can only be dragged onto the tree when nothing is
        /// filtered out of it — a drop target among hidden rows is a drop target
        /// that cannot be seen.</summary>
        public bool CanDragConnections => ClientFilter == FilterAll && string.IsNullOrWhiteSpace(SearchQuery);

        /// <summary>Whether the signed-in person sees changes to access — an
        /// administrator does.</summary>
        public bool CanSeeAccessChange => _currentUser is { IsAdmin: true };

        /// <summary>
        /// The tree's acceptance and confirmation rules over Connections, named once
        /// so the tree and the model agree. <paramref name="dragged"/> is the entry
        /// whose own view-only mark makes every folder refuse it.
        /// </summary>
        public TreeDropRules ConnectionDropRules(Client? dragged = null) => new(
            // A view-only row may not be moved anywhere. The global chain's own
            // test would walk past where the mark is stored.
            dragged is { ViewOnly: true } ? _ => false : CanEditConnection,
            KnownFolders(GetKnownFolderPaths()),
            ConnectionFolderMoveExposesSecrets,
            (id, to) =>
            {
                // An id not among the loaded connections is treated as no escalation.
                var c = Clients.FirstOrDefault(r => r.Id == id);
                return c is not null && WouldEscalateConnectionSecrets(c, c.Group, to);
            },
            TreeFolderViewOnlyAsker(FolderTreeKind.Connections));

        /// <summary>As <see cref="ConnectionDropRules"/> for the Credentials tree.</summary>
        public TreeDropRules CredentialDropRules(Credential? dragged = null) => new(
            dragged is { ViewOnly: true } ? _ => false : CanEditCredential,
            KnownFolders(GetKnownCredentialGroupPaths()),
            CredentialFolderMoveExposesSecrets,
            (id, to) =>
            {
                // Same as for connections: an unknown id reports no escalation.
                var c = Credentials.FirstOrDefault(r => r.Id == id);
                return c is not null && WouldEscalateCredentialSecrets(c, c.Group, to);
            },
            TreeFolderViewOnlyAsker(FolderTreeKind.Credentials));

        /// <summary>The folder check over a set of known folder paths: names one that
        /// exists, and normalizes first — an empty folder is known by no item.</summary>
        private static Func<string, bool> KnownFolders(IEnumerable<string> paths)
        {
            var known = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
            return folderPath =>
            {
                var folder = NormalizeFolderPath(folderPath);
                // The root is never a known folder, so it never names an existing folder for a
                // drop.
                return folder.Length > 0 && known.Contains(folder);
            };
        }

        private bool ConnectionFolderMoveExposesSecrets(string oldPath, string newPath)
        {
            // Moving a folder from a place where this person may not reveal passwords to one where
            // they may counts as exposing them. An administrator, or a session with no user, skips
            // this folder-level test.
            if (_currentUser is { IsAdmin: false } && _currentUser.CanRevealConnectionPassword(newPath)
                && !_currentUser.CanRevealConnectionPassword(oldPath))
                return true;

            // Beyond the folder's own rule, every connection under it is checked
            // the way moving it alone to its new place would be.
            return Clients
                .Where(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), oldPath))
                .Any(c => WouldEscalateConnectionSecrets(
                    c,
                    c.Group,
                    ReplaceFolderPrefix(NormalizeFolderPath(c.Group), oldPath, newPath)));
        }

        /// <summary>As <see cref="ConnectionFolderMoveExposesSecrets"/> for a
        /// credential folder's subtree.</summary>
        private bool CredentialFolderMoveExposesSecrets(string oldPath, string newPath)
        {
            // Same folder-level reveal test, using the credential reveal rules.
            if (_currentUser is { IsAdmin: false } && _currentUser.CanRevealCredentialPassword(newPath)
                && !_currentUser.CanRevealCredentialPassword(oldPath))
                return true;

            return Credentials
                .Where(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), oldPath))
                .Any(c => WouldEscalateCredentialSecrets(
                    c,
                    c.Group,
                    ReplaceFolderPrefix(NormalizeFolderPath(c.Group), oldPath, newPath)));
        }
    }
}
