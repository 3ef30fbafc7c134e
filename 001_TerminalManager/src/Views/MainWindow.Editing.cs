/*
 * Gates, opens and saves the editors for connections and credentials, and builds the folder menus
 * and folder actions of the credential tree. An edit usually refreshes rights from the database,
 * checks the row or folder through the view model, and opens a dialog on a clone or a new object.
 * Saves go through SaveOrShowAsync, which runs the write under the credential-write hold, turns
 * each kind of refusal into a message, and may offer master-password setup once and retry.
 * RunClientEditorAsync reopens the connection editor after a refused save and carries the edit
 * flags of earlier rounds forward. The window fields _credentialWrites,
 * _focusBeforeCredentialWrite and _headerPressed hold the write hold, the focus to restore after
 * it, and the header pressed in the credential tree.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#pragma warning disable WPF0001

namespace TerminalManager.Views;

/// <summary>
/// Connection and credential editing, and the folder menus on this side of the tree.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Returns true when the view model lets this user edit the connection; otherwise it shows the
    /// folder refusal and returns false, so callers just return. It does not refresh rights itself,
    /// so Edit_Click calls TryRefreshRights before it.
    /// </summary>
    private bool EnsureCanEditRow(Client c)
    {
        if (_vm.CanEditRow(c)) {
            return true;
        }
        AppDialog.Show(LocalizationService.T("You don't have permission to modify this connection folder.", []), LocalizationService.T("Permission denied", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Credential counterpart of the check above, with the credential-folder wording of the
    /// refusal.
    /// </summary>
    private bool EnsureCanEditRow(Credential cred)
    {
        if (_vm.CanEditCredential(cred)) {
            return true;
        }
        AppDialog.Show(LocalizationService.T("You don't have permission to modify this credential folder.", []), LocalizationService.T("Permission denied", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Copy check for a connection; a refusal uses the same folder-modify wording as the edit
    /// check.
    /// </summary>
    private bool EnsureCanCopy(Client c)
    {
        if (_vm.CanCopyRow(c)) {
            return true;
        }
        AppDialog.Show(LocalizationService.T("You don't have permission to modify this connection folder.", []), LocalizationService.T("Permission denied", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private bool EnsureCanCopy(Credential cred)
    {
        if (_vm.CanCopyCredential(cred)) {
            return true;
        }
        AppDialog.Show(LocalizationService.T("You don't have permission to modify this credential folder.", []), LocalizationService.T("Permission denied", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Checks a folder path rather than a row, before a credential or folder is created there;
    /// AddCredential and CreateCredentialFolder pass null for the root.
    /// </summary>
    private bool EnsureCanEditCredential(string? path)
    {
        if (_vm.CanEditCredential(path)) {
            return true;
        }
        AppDialog.Show(LocalizationService.T("You don't have permission to modify this credential folder.", []), LocalizationService.T("Permission denied", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Reads only the cached current user and does not refresh rights; with no logged-in user the
    /// comparison with true fails, so reveal is refused.
    /// </summary>
    private static bool EnsureCanReveal()
    {
        if (AuthService.CurrentUser?.EffectiveCanReveal == true) {
            return true;
        }
        AppDialog.Show(LocalizationService.T("You don't have permission to reveal stored passwords.", []), LocalizationService.T("Permission denied", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Asks where the rights stand before anything proceeds, so a right revoked
    /// on another machine counts here at once.
    /// </summary>
    /// <returns>
    /// False when the rights could not be refreshed. The refusal has already
    /// been said, and the action does not go ahead on stale rights.
    /// </returns>
    private bool TryRefreshRights()
    {
        try {
            _vm.RefreshGrantsBeforeSecret();
            return true;
        } catch (InvalidOperationException ex) {
            AppDialog.Show(ex.Message, LocalizationService.T("Permission denied", []), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Unlike the static overload, this one refreshes rights first and then asks the view model
    /// about this particular connection, so a right revoked elsewhere refuses the reveal here.
    /// </summary>
    private bool EnsureCanReveal(Client client)
    {
        if (!TryRefreshRights()) {
            return false;
        }
        if (_vm.CanRevealPassword(client)) {
            return true;
        }
        SayCannotReveal();
        return false;
    }

    /// <summary>
    /// Said the same way wherever a stored password may not be revealed.
    /// </summary>
    private static void SayCannotReveal() => AppDialog.Show(
        LocalizationService.T("You don't have permission to reveal this stored password.", []),
        LocalizationService.T("Permission denied", []),
        MessageBoxButton.OK,
        MessageBoxImage.Warning);

    /// <summary>
    /// Said when the jump host of a copied connection is in a folder this user
    /// cannot see, so the copy connects directly.
    /// </summary>
    private void NoticeJumpHostNotCopied(string name) => AppDialog.Show(
        LocalizationService.T("The jump host of \"{0}\" is in a folder you cannot see, so it is not carried into the copy. The copy connects directly. If it needs a jump host, choose one you can use in its SSH settings.", [name]),
        LocalizationService.T("Jump host not copied", []),
        MessageBoxButton.OK,
        MessageBoxImage.Information);

    /// <summary>
    /// Saves what the editor was left with, together with what was changed in earlier rounds.
    /// </summary>
    /// <returns>Whether the connection was saved.</returns>
    private async Task<bool> SaveEditorResult(
        ClientDialog       dlg,
        string?            carriedStartupPin           = null,
        bool               startupCommandTypedEarlier  = false,
        bool               secretsEditedEarlier        = false,
        bool               credentialLinkEditedEarlier = false,
        MarkFields         marksNamedEarlier           = MarkFields.None)
    {
        // The dialog's result is the object that gets saved; the edit flags of earlier refused
        // rounds are OR-ed into it, so a flag set in any round stays set.
        Client saved = dlg.Result;
        //  Changes made in an earlier round are carried into this one.
        saved.MarkFieldsEdited      |= marksNamedEarlier;
        saved.CredentialLinkEdited  |= credentialLinkEditedEarlier;
        // The secrets flag counts as edited if it was typed in this round or any earlier one; a
        // refused save returns false here, so the startup pin below is only written after a save
        // that succeeded.
        if (!await SaveClientOrShow(saved, dlg.SecretsEdited || secretsEditedEarlier)) {
            return false;
        }
        //  Whether the startup command is pinned is decided from what was typed in this
        //  round or an earlier one, and from the pin carried in.
        if (SshStartupConsent.PinOnSave(
                saved.Protocol?.SshStartupCommand,
                dlg.StartupCommandEdited || startupCommandTypedEarlier,
                carriedStartupPin,
                out string? pin)) {
            // The pin is stored only when PinOnSave returns true, keyed by PinKey of the saved
            // connection.
            ConnectionRoutingPins.SetStartupCommandPin(ConnectionRoutingPins.PinKey(saved), pin);
        }
        return true;
    }

    /// <summary>
    /// Shows the editor until what it was left with is saved or it is closed. A save that
    /// is refused reopens the editor on the same text, with the changes of earlier rounds
    /// carried along.
    /// </summary>
    /// <returns>Whether the connection was saved.</returns>
    private async Task<bool> RunClientEditorAsync(Client first, Func<Client, bool, ClientDialog> open)
    {
        // These locals are captured by the round callback and live across all rounds; they collect
        // what was edited in rounds whose save was refused.
        bool                saved = false;
        bool                firstRound = true;
        bool                commandTyped = false;
        bool                secretsTyped = false;
        bool                linkChanged = false;
        MarkFields          marksNamed = MarkFields.None;
        // Returning null from the callback ends the rounds; returning the dialog's result hands it
        // to the next round, so the editor reopens on the same text.
        await EditorRounds.RunAsync(
            first,
            async shown => {
                // firstRound is true only for the first call, so AddClientAsync marks only the
                // first editor as a new profile.
                ClientDialog dlg = open(shown, firstRound);
                firstRound = false;
                // Cancelling the dialog ends the rounds without saving, including after earlier
                // refused rounds.
                if (dlg.ShowDialog() != true) {
                    return null;
                }
                // Each round passes what was edited in the earlier rounds; no carried pin is given
                // here, so PinOnSave receives null for it.
                if (await SaveEditorResult(
                        dlg,
                        startupCommandTypedEarlier: commandTyped,
                        secretsEditedEarlier: secretsTyped,
                        credentialLinkEditedEarlier: linkChanged,
                        marksNamedEarlier: marksNamed)) {
                    saved = true;
                    return null;
                }
                // The flags are only widened after a refused save, and only then is the result
                // handed on to be shown again.
                commandTyped |= dlg.StartupCommandEdited;
                secretsTyped |= dlg.SecretsEdited;
                Client result = dlg.Result;
                linkChanged |= result.CredentialLinkEdited;
                marksNamed |= result.MarkFieldsEdited;
                return result;
            });
        // Runs once after the rounds end, whether or not the connection was saved.
        FlushMasterPasswordCreatedInEditor();
        return saved;
    }

    /// <summary>
    /// Runs a rebase after a save was refused as changed elsewhere.
    /// </summary>
    private static async Task RebaseAfterChangedElsewhereAsync(Func<Task> rebase)
    {
        // Every exception is caught and written to the log under "database", since SaveOrShowAsync
        // starts this without awaiting it.
        try {
            await rebase();
        } catch (Exception ex) {
            //  Nothing awaits this method, so a failure is written down rather than lost.
            AppLog.Write("database", "rebase after a save refused as changed elsewhere failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// What the refusal rounds do next, settled in one place so the client save and the
    /// credential save cannot drift apart.
    /// </summary>
    private SaveRound NextSaveRound(SaveRound round, (string up, string shown)? refused, bool noMasterPassword)
    {
        // Any round after the first returns AfterSetup, so the offer to set a master password is
        // made at most once per save.
        if (round != SaveRound.First) {
            return SaveRound.AfterSetup;
        }
        // The offer is made only for a refusal over secrets, when the database has no master
        // password, this user may set one now, and sync is not known to be offline; a null Sync
        // counts as not offline because the test is != true.
        bool worthAsking = refused != null
            && noMasterPassword
            && MaySetMasterPasswordNow
            && _vm.Db.Sync?.IsOffline != true;
        if (!worthAsking) {
            return SaveRound.Done;
        }
        (string up, string shown) = refused!.Value;
        // Yes is the "Set Master Password" button; any other answer returns Answered, because this
        // choice already showed the refusal to the user.
        if (AppDialog.ShowChoice(this, up, shown, MessageBoxImage.Warning, LocalizationService.T("Set Master Password", []), LocalizationService.T("OK", []), MessageBoxResult.None) != MessageBoxResult.Yes) {
            return SaveRound.Answered;
        }
        // Again retries the save only when setup succeeded; a setup that was cancelled or failed
        // counts as Answered.
        return SetUpMasterPasswordFromMain(this) ? SaveRound.Again : SaveRound.Answered;
    }

    /// <summary>
    /// Saves a connection and says a refusal to the user. A save refused over its secrets may
    /// offer to set the master password (<paramref name="offerSetup"/>) and is tried once more
    /// after it.
    /// </summary>
    /// <returns>Whether the connection was saved.</returns>
    private Task<bool> SaveClientOrShow(Client client, bool secretsEdited, bool offerSetup = true) =>
        SaveOrShowAsync(
            () => _vm.SaveAsync(client, secretsEdited),
            () => _vm.RebaseAfterChangedElsewhereAsync(client),
            LocalizationService.T("This connection was changed by someone else since you opened it. Its current version has been loaded; save again to replace it.", []),
            offerSetup);

    /// <summary>
    /// Saves a credential and says a refusal to the user, as <see cref="SaveClientOrShow"/> does.
    /// </summary>
    /// <returns>Whether the credential was saved.</returns>
    private Task<bool> SaveCredentialOrShow(Credential credential, bool secretsEdited) =>
        SaveOrShowAsync(
            () => _vm.SaveCredentialAsync(credential, secretsEdited),
            () => _vm.RebaseAfterChangedElsewhereAsync(credential),
            LocalizationService.T("This credential was changed by someone else since you opened it. Its current version has been loaded; save again to replace it.", []),
            offerSetup: true);

    /// <summary>
    /// The save rounds both savers share: the write runs under the credential-write hold; a row
    /// changed elsewhere is rebased for the next save; a refusal over secrets goes through
    /// <see cref="NextSaveRound"/>; any other failure is said as it is.
    /// </summary>
    private async Task<bool> SaveOrShowAsync(Func<Task> save, Func<Task> rebase, string changedElsewhere, bool offerSetup)
    {
        // Example: first save refused over secrets, no master password, user chooses to set one
        // and it succeeds, so the round is Again and the loop saves again; if that save is refused
        // too, NextSaveRound returns AfterSetup and the refusal is shown with OK.
        SaveRound round = SaveRound.First;
        while (true) {
            (string up, string shown)? refused;
            try {
                // The hold is released when the using block ends, after the awaited write
                // completes or throws, so the window is disabled only while the write runs.
                using (CredentialWrites.Enter()) {
                    await save();
                }
                return true;
            } catch (SyncConflictException) {
                // The message is shown first, then the rebase is started and not awaited;
                // RebaseAfterChangedElsewhereAsync logs any failure of it.
                AppDialog.Show(changedElsewhere, LocalizationService.T("Changed elsewhere", []), MessageBoxButton.OK, MessageBoxImage.Warning);
                _ = RebaseAfterChangedElsewhereAsync(rebase);
                return false;
            } catch (UnauthorizedAccessException ex) {
                AppDialog.Show(LocalizationService.T(ex.Message, []), LocalizationService.T("Permission denied", []), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            } catch (Exception ex) when (ex is SecretNeedsMasterKeyException or VaultLockedException
                                             or VaultKeyChangedException or SecretHeldWithoutVaultException) {
                refused = (LocalizationService.T(ex.Message, []), LocalizationService.T("Not saved", []));
            } catch (Exception ex) {
                AppDialog.Show(LocalizationService.T("Could not save:\n{0}", [LocalizationService.T(ex.Message, [])]), LocalizationService.T("Not saved", []), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // refused is definitely assigned here, since every other branch of the try has
            // returned.
            bool noMasterPassword;
            try {
                // A null database counts as having a master password; a failed read is logged and
                // treated the same way, so the offer is not made.
                noMasterPassword = _vm.Db?.HasNoMasterPassword() == true;
            } catch (Exception ex) {
                AppLog.Write("vault", "whether the database has a master password could not be read: " + ex.Message);
                noMasterPassword = false;
            }
            // Without offerSetup the round goes straight to Done, and the refusal is shown below.
            round = offerSetup ? NextSaveRound(round, refused, noMasterPassword) : SaveRound.Done;
            if (round == SaveRound.Again) {
                continue;
            }
            // Answered means the refusal was already shown with the offer to set a password.
            if (round != SaveRound.Answered) {
                // Reached for Done and AfterSetup, so the refusal is shown exactly once in each
                // case.
                AppDialog.Show(refused.Value.up, refused.Value.shown, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return false;
        }
    }

    /// <summary>
    /// Created on first use and kept for the window, with HoldForCredentialWrite as its callback.
    /// </summary>
    private InFlightHold CredentialWrites => _credentialWrites
        ??= new InFlightHold(HoldForCredentialWrite);

    private void HoldForCredentialWrite(bool held)
    {
        // While held, the element with focus is remembered, the whole window is disabled and the
        // wait cursor overrides the mouse everywhere.
        if (held) {
            _focusBeforeCredentialWrite = Keyboard.FocusedElement;
            IsEnabled                   = false;
            Mouse.OverrideCursor        = Cursors.Wait;
            return;
        }
        Mouse.OverrideCursor = null;
        IsEnabled            = true;

        // The remembered element is cleared before use, so a later release cannot refocus a stale
        // element.
        IInputElement? before = _focusBeforeCredentialWrite;
        _focusBeforeCredentialWrite = null;
        // Focus is restored only if the window is still open and active, the element is still
        // enabled, and focus is either nowhere or on the window itself, so focus the user has
        // moved elsewhere is not taken back.
        var restore = !_windowClosed
            && IsActive
            && before is { IsEnabled: true }
            && Keyboard.FocusedElement is null or MainWindow;
        if (restore) {
            before!.Focus();
        }
    }

    /// <summary>
    /// Deletion refused because the folder holds marked secrets is said to the user rather than
    /// propagating out of the handler and out of the window.
    /// </summary>
    private void DeleteClientOrShow(Client client)
    {
        // Only UnauthorizedAccessException is turned into a message; any other exception from the
        // delete still propagates.
        try {
            _vm.Delete(client);
        } catch (UnauthorizedAccessException ex) {
            AppDialog.Show(LocalizationService.T(ex.Message, []), LocalizationService.T("Permission denied", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Same handling as DeleteClientOrShow, for a credential.
    /// </summary>
    private void DeleteCredentialOrShow(Credential credential)
    {
        try {
            _vm.DeleteCredential(credential);
        } catch (UnauthorizedAccessException ex) {
            AppDialog.Show(LocalizationService.T(ex.Message, []), LocalizationService.T("Permission denied", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddClient_Click(object sender, RoutedEventArgs e)
    {
        // The new connection goes into the selected folder, else the folder of the selected
        // connection, else the root when both are null.
        string? group = _vm.SelectedClientGroupPath ?? _vm.SelectedClient?.Group;
        AddClient(group);
    }

    private void AddClientRoot_Click(object sender, RoutedEventArgs e) => AddClient(null);

    /// <summary>
    /// The saved-or-not result is not used by the button handlers.
    /// </summary>
    private async void AddClient(string? group) =>
        await AddClientAsync(group);

    /// <summary>
    /// Returns whether a new connection was saved.
    /// </summary>
    private async Task<bool> AddClientAsync(string? group, Client? prefill = null)
    {
        if (!EnsureCanEditConnection(group)) {
            return false;
        }
        if (!TryRefreshRights()) {
            return false;
        }
        // A prefill is used as given; otherwise a new connection is created in the folder as
        // normalised by FolderOrNone.
        Client fresh = prefill ?? new Client { Group = MainViewModel.FolderOrNone(group) };
        return await RunClientEditorAsync(fresh, (shown, firstRound) => {
            // Owners are looked up with id 0, as the connection has no stored id yet; the edit
            // path passes the shown connection's id.
            OwnerListSource source = _vm.OwnersFor(false, shown.Group, 0);
            // The dialog is built again for each round; a new connection always allows revealing
            // its password and never treats its jump host as a real candidate.
            return new ClientDialog(
                shown,
                _vm.EditableConnectionGroups,
                _vm.Credentials,
                canRevealPassword: true,
                canRevealCredential: _vm.CanRevealCredentialSecret,
                allConnections: _vm.VisibleClients,
                owners: source.Ready,
                ownersOffline: source.Offline,
                jumpHostIsRealCandidate: false,
                isNewProfile: firstRound,
                credentialTree: _vm.GroupedCredentials,
                folderTree: _vm.ConnectionFolderPicker(),
                readMacOverSsh: ReadMacOverSshAsync,
                linkAgents: LinkAgentSourceForEditor(),
                loadOwners: source.Load,
                marksEditable: MarksEditableNow(),
                secrets: SecretPolicyNow()) { Owner = this };
        });
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        Client? client = _vm.SelectedClient;
        // With nothing selected the click does nothing and shows no message.
        if (client is null) {
            return;
        }
        // Rights are refreshed before the permission check, so a right revoked on another machine
        // refuses the edit here.
        if (!TryRefreshRights()) {
            return;
        }
        if (!EnsureCanEditRow(client)) {
            return;
        }

        // The editor is given the clone rather than the listed row, and every round starts from
        // what the previous round returned.
        Client clone = client.Clone();
        // Worked out once before the rounds and used by every dialog the rounds open.
        bool canReveal = _vm.CanRevealPassword(client);
        await RunClientEditorAsync(clone, (shown, _) => {
            OwnerListSource source = _vm.OwnersFor(false, shown.Group, shown.Id);
            return new ClientDialog(
                shown,
                _vm.EditableConnectionGroups,
                _vm.Credentials,
                canRevealPassword: canReveal,
                canRevealCredential: _vm.CanRevealCredentialSecret,
                allConnections: _vm.VisibleClients,
                owners: source.Ready,
                ownersOffline: source.Offline,
                jumpHostIsRealCandidate: JumpHostIsRealCandidate(shown),
                isNewProfile: false,
                credentialTree: _vm.GroupedCredentials,
                folderTree: _vm.ConnectionFolderPicker(),
                readMacOverSsh: ReadMacOverSshAsync,
                linkAgents: LinkAgentSourceForEditor(),
                loadOwners: source.Load,
                marksEditable: MarksEditableNow(),
                secrets: SecretPolicyNow()) { Owner = this };
        });
    }

    private void CredentialGroupHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not CredentialGroup g) {
            return;
        }

        SelectCredentialGroup(g);
        // The press remembers the group; the release toggles expansion only if it lands on the
        // same group, so pressing one header and releasing on another does not toggle.
        _headerPressed = g;
    }

    private void CredentialGroupHeader_Up(object sender, MouseButtonEventArgs e)
    {
        object? pressed = _headerPressed;
        // Cleared on every release, so a release without a matching press toggles nothing.
        _headerPressed = null;
        if (((FrameworkElement)sender).DataContext is CredentialGroup g && ReferenceEquals(g, pressed)) {
            g.IsExpanded = !g.IsExpanded;
        }
    }

    /// <summary>
    /// Selects the group in the view model, the root as an empty name.
    /// </summary>
    private void SelectCredentialGroup(CredentialGroup g) => _vm.SetSelectedCredentialGroup(g.Name ?? "");

    private void CredentialGroupHeader_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not CredentialGroup g) {
            return;
        }
        // A null menu means this user may not edit the folder; then no menu opens and the event is
        // left unhandled.
        ContextMenu? menu = CredentialFolderMenu(g);
        if (menu == null) {
            return;
        }
        // The menu opens at the mouse pointer, and the event is marked handled so no other
        // right-click handling runs.
        menu.PlacementTarget = (FrameworkElement)sender;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// The folder menu of a credential group. The root offers new credentials, keys and root
    /// folders; any other folder also offers editing, its colour and deletion.
    /// </summary>
    /// <returns>
    /// The group's menu, or null when the logged-in user may not edit the folder.
    /// </returns>
    private ContextMenu? CredentialFolderMenu(CredentialGroup g)
    {
        // The permission check comes before selection, so a folder the user may not edit is not
        // selected by right-clicking it.
        if (!_vm.CanEditCredentialFolder(g.Name)) {
            return null;
        }
        SelectCredentialGroup(g);

        var menu = new ContextMenu();

        // A null or empty name is the root, whose menu has only the three add items and returns
        // here.
        if (string.IsNullOrEmpty(g.Name)) {
            var addRoot = new MenuItem { Header = LocalizationService.T("New credentials...", []) };
            addRoot.Click += (_, _) => AddCredential(null);
            menu.Items.Add(addRoot);
            var addRootKey = new MenuItem { Header = LocalizationService.T("New SSH key...", []) };
            addRootKey.Click += (_, _) => AddCredential(null, CredentialKind.SshKey);
            menu.Items.Add(addRootKey);

            var addFolderRoot = new MenuItem { Header = LocalizationService.T("New root folder...", []) };
            addFolderRoot.Click += (_, _) => CreateCredentialFolder(null);
            menu.Items.Add(addFolderRoot);
            return menu;
        }

        // Each item's click lambda captures this path, so the items act on this folder when
        // clicked.
        string path = g.Name;

        var add = new MenuItem { Header = LocalizationService.T("New credentials here...", []) };
        add.Click += (_, _) => AddCredential(path);
        menu.Items.Add(add);
        var addKey = new MenuItem { Header = LocalizationService.T("New SSH key here...", []) };
        addKey.Click += (_, _) => AddCredential(path, CredentialKind.SshKey);
        menu.Items.Add(addKey);

        var addFolder = new MenuItem { Header = LocalizationService.T("New subfolder...", []) };
        addFolder.Click += (_, _) => CreateCredentialFolder(path);
        menu.Items.Add(addFolder);

        var edit = new MenuItem { Header = LocalizationService.T("Edit folder...", []) };
        edit.Click += (_, _) => RenameCredentialFolder(path);
        menu.Items.Add(edit);

        // The colour item is added only when FolderColorItem returns a menu item.
        if (FolderColorItem(FolderTreeKind.Credentials, path) is MenuItem color) {
            menu.Items.Add(color);
        }

        var remove = new MenuItem { Header = LocalizationService.T("Delete folder...", []) };
        remove.Click += (_, _) => DeleteCredentialFolder(path);
        menu.Items.Add(remove);

        return menu;
    }

    private void CreateCredentialRootFolder_Click(object sender, RoutedEventArgs e) => CreateCredentialFolder(null);

    private void CredGroupUp_Click(object sender, RoutedEventArgs e)
    {
        // The group to move is read from the button's Tag; a Tag of any other type does nothing.
        if (((FrameworkElement)sender).Tag is CredentialGroup g) {
            _vm.MoveCredentialGroupUp(g);
        }
    }

    private void CredGroupDown_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is CredentialGroup g) {
            _vm.MoveCredentialGroupDown(g);
        }
    }

    private void AddCredential_Click(object sender, RoutedEventArgs e)
    {
        // The popup texts are set from the localisation service each time the popup opens.
        AddPasswordTitle.Text = LocalizationService.T("Username and password", []);
        AddPasswordSubtitle.Text = LocalizationService.T("A login and its password", []);
        AddKeyTitle.Text = LocalizationService.T("SSH key", []);
        AddKeySubtitle.Text = LocalizationService.T("A private key and its passphrase", []);
        AddCredentialPopup.IsOpen = true;
    }

    private void AddPasswordCredential_Click(object sender, MouseButtonEventArgs e)
    {
        // The popup closes before the credential dialog opens, and the event is handled so the
        // click goes no further; both entries add at the root.
        AddCredentialPopup.IsOpen = false;
        AddCredential(null);
        e.Handled = true;
    }

    private void AddKeyCredential_Click(object sender, MouseButtonEventArgs e)
    {
        AddCredentialPopup.IsOpen = false;
        AddCredential(null, CredentialKind.SshKey);
        e.Handled = true;
    }

    private void MoveCredential_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the sender is a menu item whose Tag is a credential.
        if (sender is not MenuItem { Tag: Credential cred }) {
            return;
        }

        // The picker starts on the credential's current group and is given CanEditCredential to
        // judge the folders it offers.
        var dlg = new MoveToFolderDialog(_vm.CredentialFolderPicker(), cred.Group, _vm.CanEditCredential) {
            Owner = this
        };
        if (dlg.ShowDialog() != true) {
            return;
        }
        // An empty selected path means the root and is passed as null.
        MoveCredentialToFolderSafe(cred, dlg.SelectedPath.Length == 0 ? null : dlg.SelectedPath);
    }

    private void MoveCredentialToFolderSafe(Credential cred, string? folder)
    {
        // Any exception from the move is shown as a warning titled "Remote credentials".
        try {
            _vm.MoveCredentialToFolder(cred, folder);
        } catch (Exception ex) {
            AppDialog.Show(LocalizationService.T(ex.Message, []), LocalizationService.T("Remote credentials", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddCredential(string? group, CredentialKind kind = CredentialKind.Password)
    {
        if (!EnsureCanEditCredential(group)) {
            return;
        }
        // The new credential's folder is normalised with FolderOrNone, as for new connections.
        ShowCredentialDialog(new Credential { Group = MainViewModel.FolderOrNone(group), Kind = kind }, true);
    }

    private void CreateCredentialFolder(string? parentPath)
    {
        if (!EnsureCanEditCredential(parentPath)) {
            return;
        }
        // A null or empty parent means the new folder goes at the root.
        bool atRoot = string.IsNullOrEmpty(parentPath);
        var dlg = new FolderDialog(NewFolderTitle(atRoot), "Folder name", "") {
            Owner = this
        };
        if (dlg.ShowDialog() != true) {
            return;
        }
        // Example: parent "Servers" and name "Web" give "Servers\Web"; at the root the path is
        // just the name.
        string path = atRoot ? dlg.FolderName : parentPath + "\\" + dlg.FolderName;
        try {
            _vm.CreateCredentialFolder(path);
        } catch (Exception ex) {
            AppDialog.Show(LocalizationService.T(ex.Message, []), LocalizationService.T("Remote credentials", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>The dialog starts on the current leaf and parent; the folder may be renamed and moved to another parent.</summary>
    private void RenameCredentialFolder(string path)
    {
        if (!EnsureCanEditCredential(path)) {
            return;
        }
        // The dialog starts on the folder's current parent and leaf name, and may move the folder
        // by changing the parent.
        string? currentParent = ParentFolder(path);
        string leaf = FolderLeaf(path);
        var dlg = new FolderDialog("Edit Credential Folder", "Folder name", leaf,
            _vm.CredentialFolderPicker(), currentParent, path, _vm.CanEditCredential) {
            Owner = this
        };
        if (dlg.ShowDialog() != true) {
            return;
        }
        string? parent = dlg.ParentPath;
        // Example: parent "Ops" and name "Web2" give "Ops\Web2"; an empty parent gives "Web2" at
        // the root.
        string newPath = string.IsNullOrEmpty(parent) ? dlg.FolderName : parent + "\\" + dlg.FolderName;
        try {
            _vm.RenameCredentialFolder(path, newPath);
        } catch (Exception ex) {
            AppDialog.Show(LocalizationService.T(ex.Message, []), LocalizationService.T("Remote credentials", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DeleteCredentialFolder(string path)
    {
        if (!EnsureCanEditCredential(path)) {
            return;
        }
        // depth holds the number of credentials in the folder, and subfolders the number of child
        // folders.
        int depth      = _vm.CountCredentialsInFolder(path);
        int subfolders = _vm.CountCredentialChildFolders(path);
        // Only an empty folder is deleted; otherwise both counts are shown and nothing changes.
        if (depth > 0 || subfolders > 0) {
            AppDialog.Show(LocalizationService.T("Credential folder \"{0}\" is not empty.\n\nCredentials inside: {1}\nSubfolders inside: {2}\n\nMove or delete them first, then delete the folder.", [FolderLeaf(path), depth, subfolders]), LocalizationService.T("Delete Credential Folder", []), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Even an empty folder needs an explicit Yes before it is deleted.
        if (AppDialog.Show(LocalizationService.T("Delete credential folder \"{0}\"?\n\n{1}", [FolderLeaf(path), LocalizationService.T("This empty folder will be removed.", [])]), LocalizationService.T("Delete Credential Folder", []), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) {
            return;
        }
        try {
            _vm.DeleteCredentialFolder(path);
        } catch (Exception ex) {
            AppDialog.Show(LocalizationService.T(ex.Message, []), LocalizationService.T("Remote credentials", []), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void EditCredential_Click(object sender, RoutedEventArgs e)
    {
        // The credential to edit is read from the sender's Tag.
        if (((FrameworkElement)sender).Tag is Credential cred) {
            EditCredentialEntry(cred);
        }
    }

    private void CredentialItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not Credential cred) {
            return;
        }

        // Selecting a credential clears the selected connection and the selected credential
        // folder, so only this row stays selected.
        _vm.SelectedClient = null;
        _vm.SelectedCredential = cred;
        _vm.SetSelectedCredentialGroup(null);

        // A double-click opens the editor only when editing is allowed, and shows no refusal when
        // it is not.
        if (e.ClickCount == 2 && _vm.CanEditCredential(cred)) {
            EditCredentialEntry(cred);
        }
    }

    /// <summary>
    /// The returned task is discarded, so the button and click handlers do not wait for the editor.
    /// </summary>
    private void EditCredentialEntry(Credential cred) =>
        EditCredentialAsync(cred, null);

    private async Task<bool> EditCredentialAsync(Credential cred, string? focusSlot)
    {
        //  Rights are asked from the database first, so a change already written on another
        //  computer is the one that stands when this credential is edited.
        if (!TryRefreshRights()) {
            return false;
        }
        // The permission check runs on the refreshed rights.
        if (!EnsureCanEditRow(cred)) {
            return false;
        }
        var clone = cred.Clone();
        // With no logged-in user the reveal flag defaults to true.
        bool canReveal = AuthService.CurrentUser?.CanRevealCredentialPassword(cred.Group) ?? true;
        await ShowCredentialDialogAsync(clone, canReveal, focusSlot);
        // True only says that the editor was shown; false means the refresh or the permission
        // check stopped it.
        return true;
    }
}
