/*
 * Builds the context menus of the connection tree's folders and handles the row commands of that
 * tree: connect, split, SFTP, edit, duplicate, delete, reorder and launching the system Remote
 * Desktop client. Each folder action follows the same pattern. It checks edit rights, shows a
 * dialog, calls one view-model method, and shows any thrown exception's message in a warning.
 * Opening a whole folder first collects the startup-command answers for the SSH connections that
 * will open. It then sends each remaining connection through HandleConnect and finally removes the
 * session skips it recorded. Duplicating a row clears its identity, authorship, history and any
 * secrets the user can't reveal before the editor rounds run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;
using TerminalManager.ViewModels;

namespace TerminalManager.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>Context menu for a connection folder. The root (empty path) is an ordinary
        /// folder too — it just can't be renamed or deleted.</summary>
        private ContextMenu ConnectionFolderMenu(ClientGroup g)
        {
            // Without edit rights, a non-root folder off a PAM gateway still gets a menu with only
            // "open all". The root, and every folder on a PAM gateway, gets null, which means no
            // menu.
            if (!_vm.CanEditConnectionFolder(g.Name))
            {
                // The root of a PAM box is managed but not editable: it keeps only the
                // read action, hidden like every write action.
                if (string.IsNullOrEmpty(g.Name) || (_vm.Db?.IsPamGateway ?? false)) return null;
                SelectFolderGroup(g);
                return new ContextMenu { Items = { OpenAllInFolderItem(g.Name) } };
            }

            // A context menu doesn't change the selection by itself, so the folder has to be
            // selected explicitly: otherwise "New subfolder..." right below a connection would
            // land in the folder of the highlighted row.
            SelectFolderGroup(g);

            // The root offers only add and new-root-folder; it has no open-all, edit, color,
            // delete or default-credential entries.
            if (string.IsNullOrEmpty(g.Name))
            {
                var rootMenu = new ContextMenu();
                var add = new MenuItem { Header = LocalizationService.T("Add connection...") };
                add.Click += async (_, _) =>
                {
                    // A null root name is turned into "" before selecting, so the selection is the
                    // root rather than no folder.
                    _vm.SetSelectedClientGroup(g.Name ?? "");
                    // The database is only flagged as written when a row was actually added; a
                    // cancelled add returns false and leaves no notice.
                    if (await AddClientAsync(null)) NoticeDbWritten();
                };
                rootMenu.Items.Add(add);
                var root = new MenuItem { Header = LocalizationService.T("New root folder...") };
                // Goes through the toolbar handler, which checks root edit rights again before
                // CreateFolder(null).
                root.Click += (_, _) => CreateRootFolder_Click(root, new RoutedEventArgs());
                rootMenu.Items.Add(root);
                return rootMenu;
            }

            string path = g.Name;
            // Read once while the menu is built, so the check marks show the default as it was
            // when the menu opened; null means no default.
            int? defId = _vm.GetFolderCredentialId(path);
            var menu = new ContextMenu();

            // On a PAM gateway "open all" has no place here.
            if (_vm.Db?.IsPamGateway != true)
            {
                menu.Items.Add(OpenAllInFolderItem(path));
                menu.Items.Add(new Separator());
            }

            var addHere = new MenuItem { Header = LocalizationService.T("Add connection here...") };
            addHere.Click += async (_, _) =>
            {
                // Clears any credential selection and selects this folder before the add dialog
                // opens, then adds into path.
                _vm.SelectedCredential = null;
                _vm.SetSelectedClientGroup(g.Name);
                if (await AddClientAsync(path)) NoticeDbWritten();
            };
            menu.Items.Add(addHere);

            var sub = new MenuItem { Header = LocalizationService.T("New subfolder...") };
            // CreateFolder appends the typed name to path with a backslash.
            sub.Click += (_, _) => CreateFolder(path);
            menu.Items.Add(sub);

            var edit = new MenuItem { Header = LocalizationService.T("Edit folder...") };
            edit.Click += (_, _) =>
            {
                // EditFolder covers both renaming and moving to another parent.
                EditFolder(path);
            };
            menu.Items.Add(edit);

            // FolderColorItem returns null when the folder can't be colored, so the entry is added
            // only when it exists.
            var color = FolderColorItem(FolderTreeKind.Connections, path);
            if (color != null) menu.Items.Add(color);

            var del = new MenuItem { Header = LocalizationService.T("Delete folder...") };
            del.Click += (_, _) =>
            {
                // Here displayName equals path; it is used only in the confirmation texts.
                DeleteFolder(path, g.Name);
            };
            menu.Items.Add(del);

            menu.Items.Add(new Separator());
            var credMenu = new MenuItem { Header = LocalizationService.T("Default credential for this folder") };
            var none = new MenuItem { Header = LocalizationService.T("None (no inheritance)") };
            // Exactly one entry is checked: "None" when defId is null, otherwise the credential
            // whose Id equals defId.
            none.IsChecked = defId == null;
            // The default is written to the database at once; a refusal is said to the user.
            none.Click += (_, _) => ApplyFolderCredential(path, null);
            credMenu.Items.Add(none);
            credMenu.Items.Add(new Separator());
            foreach (var c in _vm.Credentials)
            {
                // Header reads "username - name", e.g. "admin - Lab servers".
                var item = new MenuItem { Header = $"{c.Username} - {c.Name}" };
                item.IsChecked = defId == c.Id;
                // The id is kept in Tag and read back from the clicked item, so the click doesn't
                // depend on the loop variable.
                item.Tag = c.Id;
                item.Click += (s, _) =>
                {
                    // The cast holds because Tag was set to an int just above.
                    var cid = (int)((MenuItem)s).Tag!;
                    ApplyFolderCredential(path, cid);
                };
                credMenu.Items.Add(item);
            }
            menu.Items.Add(credMenu);
            return menu;
        }

        /// <summary>The color entry for a folder; none when the folder can't be colored.</summary>
        private MenuItem? FolderColorItem(FolderTreeKind tree, string path)
        {
            // The tree kind lets the same entry serve connection and credential folders; it also
            // picks the permission message below.
            if (!_vm.CanColorFolder(tree, path)) return null;
            var item = new MenuItem { Header = LocalizationService.T("Folder color...") };
            item.Click += (_, _) => ChooseFolderColor(tree, path);
            return item;
        }

        /// <summary>Pick a color for the folder, starting from its current one.
        /// Only the paint changes.</summary>
        private void ChooseFolderColor(FolderTreeKind tree, string path)
        {
            var dlg = new FolderColorWindow(path, _vm.FolderColorOf(tree, path)) { Owner = this };
            // Cancelling, or confirming without changing the color, writes nothing.
            if (dlg.ShowDialog() != true || !dlg.Changed) return;
            try
            {
                // A missing right surfaces as UnauthorizedAccessException and gets a permission
                // message for the tree kind; any other exception shows its own message translated.
                _vm.SetFolderColor(tree, path, dlg.Color);
            }
            catch (UnauthorizedAccessException)
            {
                AppDialog.Show(LocalizationService.T(tree == FolderTreeKind.Credentials
                        ? "You don't have permission to modify this credential folder."
                        : "You don't have permission to modify this connection folder."),
                    LocalizationService.T("Permission denied"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppDialog.Show(LocalizationService.T(ex.Message),
                    LocalizationService.T("Folder color"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private MenuItem OpenAllInFolderItem(string path)
        {
            var item = new MenuItem { Header = LocalizationService.T("Open all connections in this folder") };
            // Counted at menu build time and only for direct children: a folder holding only
            // subfolders shows the entry disabled.
            item.IsEnabled = _vm.ConnectionsDirectlyIn(path).Count > 0;
            item.Click += (_, _) => OpenAllInFolder(path);
            return item;
        }

        /// <summary>One connect per connection sitting directly in the folder — never
        /// per connection of the subfolders. Confirms first when there are enough
        /// connections to make it heavy.</summary>
        private void OpenAllInFolder(string path)
        {
            // The whole folder goes through the single connect path: auto-split open,
            // credential consumption, password reveal, RDP prompts all stay in one place.
            var conns = _vm.ConnectionsDirectlyIn(path);
            // Checked again because the folder may have changed between building the menu and the
            // click.
            if (conns.Count == 0) return;
            // The count decides whether to ask; any answer but Yes stops before any
            // startup-command prompt is shown.
            if (FolderOpenAll.NeedsConfirm(conns.Count) &&
                AppDialog.Show(LocalizationService.N("Open {0} connection?|Open {0} connections?", conns.Count),
                    LocalizationService.T("Open all connections in this folder"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // cancelled holds ids left out of the connect loop; skipped holds ids whose session
            // skip must be removed afterwards.
            var cancelled = new HashSet<int>();
            var skipped = new List<int>();
            // Only SSH rows that will really open are asked about: rows with a refusal, or with a
            // terminal already open, get no prompt.
            var ssh = conns.Where(r => string.Equals(r.Type, "ssh", StringComparison.OrdinalIgnoreCase)
                && _vm.OpenAllRefusalOf(r) == OpenAllRefusal.None && !SshTerminalOpen(r)).ToList();
            // Each question carries a command, its hash and the ids it concerns. The input tuple
            // gives per row its id, startup command, tmux flag and current pin. One dialog is
            // shown per question.
            foreach (var q in SshStartupConsent.Questions(ssh.Select(r => (r.Id,
                         r.Protocol?.SshStartupCommand, r.Protocol?.SshTmux ?? false,
                         ConnectionRoutingPins.GetStartupCommandPin(ConnectionRoutingPins.PinKey(r))))))
            {
                // GroupBy on Id keeps one row per id, so a connection is listed and handled once
                // even if it appears twice.
                var affected = ssh.Where(r => q.ConnectionIds.Contains(r.Id)).GroupBy(r => r.Id)
                                  .Select(g => g.First()).ToList();
                var dlg = new StartupCommandPromptDialog(q.Command, affected.Select(r => r.Name).ToList()) { Owner = this };
                // The dialog's return value is ignored; only Answer matters. Cancel drops the
                // rows, Skip records a session skip, and any other answer may store a pin.
                dlg.ShowDialog();
                foreach (var c in affected)
                {
                    if (dlg.Answer == StartupCommandAnswer.Cancel) cancelled.Add(c.Id);
                    else if (dlg.Answer == StartupCommandAnswer.Skip)
                    {
                        _startupSkips[c.Id] = q.Hash; // session-only; never persisted
                        // Recorded so the finally block can remove the entry again after the
                        // connects.
                        skipped.Add(c.Id);
                    }
                    else
                    {
                        // PinForAnswer can return null, and then no pin is written.
                        var pin = SshStartupConsent.PinForAnswer(c.Protocol?.SshStartupCommand, q.Hash);
                        if (pin != null) ConnectionRoutingPins.SetStartupCommandPin(ConnectionRoutingPins.PinKey(c), pin);
                    }
                }
            }

            // Refused rows are gathered with their reason for a single summary at the end.
            var refused = new List<(string Name, OpenAllRefusal What)>();
            try
            {
                foreach (var c in conns)
                {
                    if (cancelled.Contains(c.Id)) continue;
                    // The refusal is checked again for every row, non-SSH ones included. Rows
                    // cancelled at the prompt are left out silently and don't appear in the
                    // summary.
                    var why = _vm.OpenAllRefusalOf(c);
                    if (why != OpenAllRefusal.None) { refused.Add((c.Name, why)); continue; }
                    // false opens the normal session; the SFTP browser passes true.
                    HandleConnect(c, false);
                }
            }
            finally
            {
                // Runs even when a connect throws, so a Skip answer applies only to this open-all
                // pass.
                foreach (var id in skipped) _startupSkips.Remove(id);
            }

            // One warning lists every refused connection after all allowed ones were started.
            if (refused.Count > 0)
                AppDialog.Show(FolderOpenAll.SummaryText(refused),
                    LocalizationService.T("Open all connections in this folder"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void CreateRootFolder_Click(object sender, RoutedEventArgs e)
        {
            // A null path stands for the root when checking rights.
            if (!EnsureCanEditConnection(null)) return;
            CreateFolder(null);
        }

        /// <summary>The heading of the folder being created. Root or subfolder reads
        /// straight in its language; the ellipsis and trailing spacing go.</summary>
        private static string NewFolderTitle(bool isRoot) =>
            LocalizationService.T(isRoot ? "New root folder..." : "New subfolder...")
                .TrimEnd('.', '…').TrimEnd();

        private void CreateFolder(string? parentPath)
        {
            if (!EnsureCanEditConnection(parentPath)) return;
            bool isRoot = string.IsNullOrEmpty(parentPath);
            // The title comes from NewFolderTitle: "New subfolder..." becomes "New subfolder",
            // with dots, the ellipsis character and trailing spaces trimmed.
            var dlg = new FolderDialog(NewFolderTitle(isRoot), "Folder name", "") { Owner = this };
            if (dlg.ShowDialog() != true) return;
            // For example, parent "Servers\Web" and name "Prod" give "Servers\Web\Prod"; at the
            // root the name alone is the path.
            string path = isRoot ? dlg.FolderName : (parentPath + "\\" + dlg.FolderName);
            try
            {
                // The view model validates the name; its exception message is shown translated.
                _vm.CreateFolder(path);
            }
            catch (Exception ex)
            {
                AppDialog.Show(LocalizationService.T(ex.Message), LocalizationService.T("Folder"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void EditFolder(string path)
        {
            if (!EnsureCanEditConnection(path)) return;
            // For "A\B\C" the parent is "A\B" and the leaf is "C"; they prefill the dialog.
            string parent = ParentFolder(path);
            string leaf = FolderLeaf(path);
            // The dialog gets the folder picker, the current parent, the folder's own path and the
            // edit-right check to work with.
            var dlg = new FolderDialog("Edit Folder", "Folder name", leaf, _vm.ConnectionFolderPicker(), parent, path, _vm.CanEditConnection) { Owner = this };
            if (dlg.ShowDialog() != true) return;
            string newParent = dlg.ParentPath;
            // The new path is built like CreateFolder's, so renaming and moving both end in a
            // single RenameFolder call.
            string newPath = string.IsNullOrEmpty(newParent) ? dlg.FolderName : (newParent + "\\" + dlg.FolderName);
            try
            {
                _vm.RenameFolder(path, newPath);
            }
            catch (Exception ex)
            {
                AppDialog.Show(LocalizationService.T(ex.Message), LocalizationService.T("Folder"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void DeleteFolder(string path, string displayName)
        {
            if (!EnsureCanEditConnection(path)) return;
            // Only empty folders can be deleted: any connection or subfolder inside stops the
            // delete and shows both counts.
            int clientCount = _vm.CountClientsInFolder(path);
            int subCount = _vm.CountChildFolders(path);
            if (clientCount > 0 || subCount > 0)
            {
                AppDialog.Show(LocalizationService.T("Folder \"{0}\" is not empty.\n\nConnections inside: {1}\nSubfolders inside: {2}\n\nMove or delete them first, then delete the folder.", displayName, clientCount, subCount),
                    LocalizationService.T("Delete Folder"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Even an empty folder needs a Yes before it is removed.
            if (AppDialog.Show(LocalizationService.T("Delete folder \"{0}\"?\n\n{1}", displayName, LocalizationService.T("This empty folder will be removed.")),
                    LocalizationService.T("Delete Folder"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                _vm.DeleteFolder(path);
            }
            catch (Exception ex)
            {
                AppDialog.Show(LocalizationService.T(ex.Message), LocalizationService.T("Folder"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static string ParentFolder(string path)
        {
            // "A\B" gives "A". "A" gives "", and so does "\A", since an index of 0 counts as root.
            int i = path.LastIndexOf('\\');
            return i <= 0 ? "" : path.Substring(0, i);
        }

        private static string FolderLeaf(string path)
        {
            int i = path.LastIndexOf('\\');
            // "A\B" gives "B"; a path without a backslash is its own leaf.
            return i < 0 ? path : path.Substring(i + 1);
        }

        private void ClientGroupUp_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the group; any other Tag does nothing.
            if (((FrameworkElement)sender).Tag is ClientGroup g) _vm.MoveClientGroupUp(g);
        }

        private void ClientGroupDown_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).Tag is ClientGroup g) _vm.MoveClientGroupDown(g);
        }

        // ── Reorder within a same-level sibling group (up/down arrow buttons) ────────────

        private void ClientItemUp_Click(object sender, RoutedEventArgs e)
        {
            // The row buttons carry their item in Tag as well; the view model moves it within its
            // sibling group.
            if (((FrameworkElement)sender).Tag is Client c) _vm.MoveClientUp(c);
        }

        private void ClientItemDown_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).Tag is Client c) _vm.MoveClientDown(c);
        }

        private void CredItemUp_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).Tag is Credential c) _vm.MoveCredentialUp(c);
        }

        private void CredItemDown_Click(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).Tag is Credential c) _vm.MoveCredentialDown(c);
        }

        private void ClientItem_Click(object sender, MouseButtonEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is Client c)
            {
                // Selecting a row clears the credential and folder selection. The second click of
                // a double click (ClickCount 2) also connects.
                _vm.SelectedCredential = null;
                _vm.SelectedClient = c;
                _vm.SetSelectedClientGroup(null);
                if (e.ClickCount == 2)
                    HandleConnect(c, false);
            }
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // An empty query clears the filter.
            _vm.SearchQuery = "";
        }

        /// <summary>
        /// Menu items carry their row in Tag; a non-Client Tag yields null and the handlers do
        /// nothing.
        /// </summary>
        private static Client? TagClient(object sender) =>
            ((MenuItem)sender).Tag as Client;

        private void ContextConnect_Click(object sender, RoutedEventArgs e)
        {
            if (TagClient(sender) is not Client item) return;
            // The row is selected before connecting, as in OpenSftpBrowser.
            _vm.SelectedClient = item;
            HandleConnect(item, false);
        }

        private async void ContextOpenInSplit_Click(object sender, RoutedEventArgs e)
        {
            if (TagClient(sender) is Client item)
                await OpenInSplitAsync(item);
        }

        /// <summary>The single SFTP-browser entry: select the row so the connect
        /// path resolves server-aware credentials, then open the browser through HandleConnect.</summary>
        private void OpenSftpBrowser(Client client)
        {
            _vm.SelectedClient = client;
            HandleConnect(client, true);
        }

        private void ContextOpenSftp_Click(object sender, RoutedEventArgs e)
        {
            if (TagClient(sender) is Client item)
                OpenSftpBrowser(item);
        }

        /// <summary>
        /// True only when the jump-host id points to a different SSH connection in the full client
        /// list; a row naming itself, e.g. id 5 with jump host 5, gives false.
        /// </summary>
        private bool JumpHostIsRealCandidate(Client c)
        {
            if (c.SshJumpHostId is int jid)
                return _vm.Clients.Any(x => x.Id == jid && x.Id != c.Id &&
                                            string.Equals(x.Type, "ssh", StringComparison.OrdinalIgnoreCase));
            return false;
        }

        /// <summary>Marks are editable everywhere except on a PAM gateway.</summary>
        private bool MarksEditableNow() => _vm.Db?.IsPamGateway != true;

        // ── Row Edit ─────────────────────────────────────────────────────────────────────
        private async void ContextEdit_Click(object sender, RoutedEventArgs e)
        {
            if (TagClient(sender) is Client item) await EditClientAsync(item, null);
        }
        private async Task<bool> EditClientAsync(Client c, string? focusSlot)
        {
            if (!TryRefreshRights()) return false;   // PAM: row grants can't be trusted while offline
            if (!EnsureCanEditRow(c)) return false;  // row-level: admin / row w / creator
            _vm.SelectedClient = c;
            // The editor works on the object returned by Clone, not on the tree's row.
            var edited = c.Clone();
            // Reveal rights are taken from the stored row, once, before the editor opens.
            bool canReveal = _vm.CanRevealPassword(c);
            // The factory builds a fresh dialog for whichever version is shown, with owners looked
            // up for that version's folder and id.
            await RunClientEditorAsync(edited, (shown, _) =>
            {
                var src = _vm.OwnersFor(false, shown.Group, shown.Id);
                return new ClientDialog(shown, _vm.EditableConnectionGroups, _vm.Credentials, canReveal,
                    _vm.CanRevealCredentialSecret, _vm.VisibleClients, src.Ready, src.Offline,
                    JumpHostIsRealCandidate(shown), isNewProfile: false, _vm.GroupedCredentials,
                    _vm.ConnectionFolderPicker(), ReadMacOverSshAsync, LinkAgentSourceForEditor(),
                    src.Load, marksEditable: MarksEditableNow(), secrets: SecretPolicyNow())
                    { Owner = this, FocusSlot = focusSlot };
            });
            // true means the editor ran, not that anything was saved.
            return true;
        }

        // ── Copy — a fresh database row: new Id/Uid.
        private async void ContextDuplicate_Click(object sender, RoutedEventArgs e)
        {
            if (TagClient(sender) is not Client src) return;
            if (!TryRefreshRights()) return;             // PAM: rows freshly refetched before the check
            if (!EnsureCanCopy(src)) return;             // read is not copy
            // Secrets the locked vault hides need it unlocked before they can be copied.
            if (SecretCopyRules.HasUnreadableSecret(src)
                && VaultService.IsEnabledFor(_vm.Db) && !VaultService.IsUnlocked)
            {
                if (!EnsureCurrentVaultUnlockedForCopy()) return;
                // After unlocking, the database is reloaded and the row fetched again by id, so
                // the copy starts from the reloaded row; if the id is gone, the old object is
                // used.
                _vm.ReloadDatabase();
                src = _vm.Clients.FirstOrDefault(x => x.Id == src.Id) ?? src;
            }
            var copy = src.Clone();
            // Id and Uid are cleared so the copy doesn't carry the original's identity.
            copy.Id = 0;
            copy.ServerCanEdit = null;   // a copy starts without measured row rights
            // For example, "Web01" becomes "Web01_Copy".
            copy.Name = src.Name + "_Copy";
            // A copy is brand-new data: the original's marks don't travel with it.
            CopyMarks.Apply(copy);
            copy.Uid = "";
            copy.CopiedFromId = src.Id;   // the original this copy was made from
            // Without reveal rights, the password, key passphrase and SSH key are all removed, and
            // each "unavailable" flag is reset with them.
            if (!_vm.CanRevealPassword(src))
            {
                copy.Password = null; copy.ProtectedPassword = null; copy.PasswordUnavailable = false;
                copy.SshKeyPassphrase = null; copy.ProtectedKeyPassphrase = null; copy.KeyPassphraseUnavailable = false;
                copy.SshKey = null; copy.ProtectedSshKey = null; copy.SshKeyUnavailable = false;
            }
            // Runs after the reveal check, so secrets the vault can't read are dropped in either
            // case.
            SecretCopyRules.DropUnreadableSecrets(copy);
            // Creator and last-connected data are cleared, so the copy starts with no author or
            // connection history.
            copy.CreatedBy = null; copy.CreatedByName = null;
            copy.LastConnectedAt = null; copy.LastConnectedBy = null;
            // A jump host the user can't see is not carried over to the copy.
            if (CopyJumpHost.DropHidden(copy, _vm.VisibleClients))
                NoticeJumpHostNotCopied(src.Name);
            bool canReveal = _vm.CanRevealPassword(src);
            bool commandTyped = false;   // The *first* save decides the pin
            // Each round shows a dialog for the given version. A cancel, or a true result from
            // SaveEditorResult, returns null. Otherwise the dialog's result is handed back to
            // EditorRounds.
            await EditorRounds.RunAsync(copy, async shown =>
            {
                var owners = _vm.OwnersFor(false, shown.Group, shown.Id);
                var dlg = new ClientDialog(shown, _vm.EditableConnectionGroups, _vm.Credentials, canReveal,
                    _vm.CanRevealCredentialSecret, _vm.VisibleClients, owners.Ready, owners.Offline,
                    JumpHostIsRealCandidate(shown), isNewProfile: false, _vm.GroupedCredentials,
                    _vm.ConnectionFolderPicker(), ReadMacOverSshAsync, LinkAgentSourceForEditor(),
                    owners.Load, marksEditable: MarksEditableNow(), secrets: SecretPolicyNow()) { Owner = this };
                if (dlg.ShowDialog() != true) return null;
                // Passes the original's startup-command pin and whether an earlier round already
                // edited the command.
                if (await SaveEditorResult(dlg,
                        ConnectionRoutingPins.GetStartupCommandPin(ConnectionRoutingPins.PinKey(src)),
                        commandTyped))
                    return null;
                // Accumulated with OR, so once any round edits the command, it stays marked.
                commandTyped |= dlg.StartupCommandEdited;
                var result = dlg.Result;
                // Set again on the dialog's result so each round keeps the link to the original.
                result.CopiedFromId = src.Id;
                return result;
            });
            // A new master password typed in the dialog is created right after Apply.
            FlushMasterPasswordCreatedInEditor();
        }

        // ── Row Delete ──
        private void ContextDelete_Click(object sender, RoutedEventArgs e)
        {
            if (TagClient(sender) is not Client item) return;
            // Deleting needs the same row-level edit right as editing.
            if (!EnsureCanEditRow(item)) return;
            if (AppDialog.Show(LocalizationService.T("Delete \"{0}\"?", item.Name), LocalizationService.T("Confirm"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                DeleteClientOrShow(item);
        }

        /// <summary>The separate MSTSC entry.</summary>
        private void OpenMstsc_Click(object sender, RoutedEventArgs e)
        {
            if (TagClient(sender) is not Client item) return;
            // Three checks run in order, and each can stop the launch: credential access, routing
            // confirmation, then whether the row resolves to an agent.
            if (_vm.CredentialAccessBlocked(item))
            {
                AppDialog.Show(LocalizationService.T("This connection uses a saved credential you don't have access to.\n\nAsk an administrator to grant you Read access to the required credential folder."),
                    LocalizationService.T("Credential access denied"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!RoutingConfirmed(item)) return;
            if (LinkEndpointResolver.AgentOf(item) != null)
            {
                AppDialog.Show(LocalizationService.T("\"Open with Remote Desktop\" cannot go through BURSUlink. Open the connection in FenneNex instead."),
                    LocalizationService.T("Remote Desktop"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only the first element of the effective credentials is passed to the launch, as a
            // hint.
            var creds = _vm.GetEffectiveCredentials(item);
            try
            {
                RdpLaunchService.ConnectWithMstsc(item, credentialHint: creds.Item1);
                // The row is marked connected only if the launch didn't throw.
                _vm.MarkConnected(item);
            }
            catch
            {
                // Any exception from the launch gets this same message.
                AppDialog.Show(LocalizationService.T("Remote Desktop Connection failed to launch.\nMake sure mstsc.exe is available on this Windows system."),
                    LocalizationService.T("Remote Desktop"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// A row was written from the tree: the Home page and the footer count it at once, or
        /// Home is marked stale while another tab is shown.
        /// </summary>
        private void NoticeDbWritten()
        {
            // Refreshes Home and the footer together so the new row count shows right away.
            RefreshHomeIfShown();
            UpdateStatusBar();
        }

        private bool EnsureCanEditConnection(string? path)
        {
            // path null means the root; without the right, a warning is shown and false returned.
            if (_vm.CanEditConnection(path)) return true;
            AppDialog.Show(LocalizationService.T("You don't have permission to modify this connection folder."),
                LocalizationService.T("Permission denied"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }
}
