/*
 * Main-window handlers for the credential and connection context menus, the detail-pane copy and
 * reveal buttons, Wake on LAN, and the admin-gated CSV export and data import. Plain values such
 * as hosts, usernames and public keys go to the clipboard through SetText, while passwords,
 * private keys and TOTP codes go through SetSecret, and only after a reveal-rights check on the
 * credential or connection. The import runs in this order: an admin check, an ImportWindow that
 * yields a result, an optional vault unlock, ImportData on a worker thread with a progress window,
 * a reload, and a summary. When secrets were left out, the summary can offer to set a master
 * password and save them. All handlers share the window's _vm view model, and every busy step
 * clears Mouse.OverrideCursor in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.ViewModels;

namespace TerminalManager.Views;

public partial class MainWindow
{
    // ---------------- Credential context menu handlers ----------------
    private void DuplicateCredential_Click(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag carries the row's credential; any other Tag ends the handler without
        // a message.
        if (((FrameworkElement)sender).Tag is not Credential cred) return;
        if (!TryRefreshRights()) return;
        if (!EnsureCanCopy(cred)) return;
        // The unlock prompt appears only when the source has a secret that cannot be read now and
        // this database's vault is locked. After unlocking, the database is reloaded and the
        // credential is looked up again by Id, so the clone below carries the readable values. If
        // the Id is no longer found, the old instance is kept.
        if (SecretCopyRules.HasUnreadableSecret(cred) && VaultService.IsEnabledFor(_vm.Db) && !VaultService.IsUnlocked)
        {
            if (!EnsureCurrentVaultUnlockedForCopy()) return;
            _vm.ReloadDatabase();
            cred = _vm.Credentials.FirstOrDefault(x => x.Id == cred.Id) ?? cred;
        }

        // The clone's identity and ownership fields are reset so it does not carry the source
        // row's Id, Uid or creator, and the name gets a suffix, so "Prod" becomes "Prod_Copy".
        var copy = cred.Clone();
        copy.Id = 0;
        copy.ServerCanEdit = null;
        copy.Name = cred.Name + "_Copy";
        copy.Uid = "";
        copy.CreatedBy = null;
        copy.CreatedByName = null;
        // When the caller may not reveal the source's secrets, each of the four secrets is cleared
        // in its plain form, its protected form and its unavailable flag, so the copy carries none
        // of them.
        if (!_vm.CanRevealCredentialSecret(cred))
        {
            copy.Password = null;
            copy.ProtectedPassword = null;
            copy.PasswordUnavailable = false;
            copy.TotpSecret = null;
            copy.ProtectedTotpSecret = null;
            copy.TotpUnavailable = false;
            copy.PrivateKey = null;
            copy.ProtectedPrivateKey = null;
            copy.PrivateKeyUnavailable = false;
            copy.KeyPassphrase = null;
            copy.ProtectedKeyPassphrase = null;
            copy.KeyPassphraseUnavailable = false;
        }
        SecretCopyRules.DropUnreadableSecrets(copy);
        // With no signed-in user, the password field is shown in the dialog.
        bool showPwd = AuthService.CurrentUser?.CanRevealCredentialPassword(cred.Group) ?? true;
        ShowCredentialDialog(copy, showPwd);
    }

    private void DeleteCredential_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).Tag is not Credential cred) return;
        if (!EnsureCanEditRow(cred)) return;
        // Deletion happens only on an explicit Yes; closing the dialog or choosing No leaves the
        // credential untouched.
        if (AppDialog.Show(LocalizationService.T("Delete credential \"{0}\"?\nConnections using it will switch to manual entry.", cred.Name),
            LocalizationService.T("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            DeleteCredentialOrShow(cred);
    }

    private void EditSelectedCredential_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedCredential is { } cred) EditCredentialEntry(cred);
    }
    private void DeleteSelectedCredential_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedCredential is not { } cred) return;
        if (!EnsureCanEditRow(cred)) return;
        if (AppDialog.Show(LocalizationService.T("Delete credential \"{0}\"?\nConnections using it will switch to manual entry.", cred.Name),
            LocalizationService.T("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            DeleteCredentialOrShow(cred);
    }

    private void CopyCredentialUsername_Click(object sender, RoutedEventArgs e)
    {
        // Usernames are not secret, so they are copied as plain text with no rights check.
        var u = _vm.SelectedCredentialUsername;
        if (!string.IsNullOrEmpty(u)) { ClipboardHelper.SetText(u); FlashCopied(sender); }
    }
    private void CopyCredentialPassword_Click(object sender, RoutedEventArgs e)
    {
        // Rights are refreshed before the reveal check, so the clipboard only receives the
        // password if the refreshed rights still allow revealing it.
        if (!TryRefreshRights()) return;
        var cred = _vm.SelectedCredential;
        if (cred is null || !_vm.CanRevealCredentialSecret(cred)) return;
        var p = _vm.SelectedCredentialPassword;
        if (!string.IsNullOrEmpty(p)) { ClipboardHelper.SetSecret(p); FlashCopied(sender); }
    }
    private void CopyCredentialPrivateKey_Click(object sender, RoutedEventArgs e)
    {
        if (!TryRefreshRights()) return;
        var cred = _vm.SelectedCredential;
        if (cred is null || !_vm.CanRevealCredentialSecret(cred)) return;
        var k = cred.PrivateKey;
        if (!string.IsNullOrEmpty(k)) { ClipboardHelper.SetSecret(k); FlashCopied(sender); }
    }
    private void CopyCredentialPublicKey_Click(object sender, RoutedEventArgs e)
    {
        // The public key is copied without a reveal check, unlike the private key above.
        var k = _vm.SelectedCredential?.PublicKey;
        if (!string.IsNullOrEmpty(k)) { ClipboardHelper.SetText(k); FlashCopied(sender); }
    }

    private void FlashCopied(object sender)
    {
        // Only buttons get the feedback; menu items and other senders are ignored.
        if (sender is not Button btn) return;
        // A second click during the flash is ignored here, otherwise "Copied" and the green brush
        // would be captured as the originals and never restored.
        if ((btn.Content as string) == LocalizationService.T("Copied")) return;
        var origContent = btn.Content;
        var origBg = btn.Background;
        var origFg = btn.Foreground;
        btn.Content = LocalizationService.T("Copied");
        btn.Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
        btn.Foreground = Brushes.White;
        // After 1300 ms the tick restores the saved content and brushes and stops the timer, so it
        // fires only once.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1300) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            btn.Content = origContent;
            btn.Background = origBg;
            btn.Foreground = origFg;
        };
        timer.Start();
    }

    private void ToggleRevealCredentialPassword_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedCredential is not { } cred) return;
        if (!TryRefreshRights()) return;
        // The rights check applies only when turning the reveal on; hiding an already revealed
        // password is always allowed.
        if (!_vm.RevealSelectedCredentialPassword && !_vm.CanRevealCredentialSecret(cred)) { SayCannotReveal(); return; }
        _vm.RevealSelectedCredentialPassword = !_vm.RevealSelectedCredentialPassword;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Button inside the detail pane -> use the selected client
        if (_vm.SelectedClient is not { } c) return;
        if (!EnsureCanEditRow(c)) return;
        if (AppDialog.Show(LocalizationService.T("Delete \"{0}\"?", c.Name), LocalizationService.T("Confirm"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            DeleteClientOrShow(c);
    }

    private void CopyHost_Click(object sender, RoutedEventArgs e)
    {
        var host = _vm.SelectedClient?.Host;
        if (!string.IsNullOrEmpty(host)) { ClipboardHelper.SetText(host); FlashCopied(sender); }
    }

    private void CopyUsername_Click(object sender, RoutedEventArgs e)
    {
        var user = _vm.SelectedEffectiveUsername;
        if (!string.IsNullOrEmpty(user)) { ClipboardHelper.SetText(user); FlashCopied(sender); }
    }

    private void CopyPassword_Click(object sender, RoutedEventArgs e)
    {
        // The password is copied only after the same check that guards revealing it on screen.
        if (_vm.SelectedClient is not { } c || !EnsureCanReveal(c)) return;
        var pwd = _vm.SelectedEffectivePassword;
        if (!string.IsNullOrEmpty(pwd)) { ClipboardHelper.SetSecret(pwd); FlashCopied(sender); }
    }

    // ---------------- Connection right-click context menu ----------------
    private void ToggleRevealPassword_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedClient is not { } c) return;
        // As with credentials, only turning the reveal on needs permission.
        if (!_vm.RevealSelectedPassword && !EnsureCanReveal(c)) return;
        _vm.RevealSelectedPassword = !_vm.RevealSelectedPassword;
    }

    private void CtxCopyUsername_Click(object sender, RoutedEventArgs e)
    {
        // Context-menu copies take the connection from the sender's Tag and give no button flash.
        if (TagClient(sender) is not { } c) return;
        // Effective credentials are the values that would actually be used, for example those of a
        // linked credential rather than fields typed on the connection.
        var (u, _) = _vm.GetEffectiveCredentials(c);
        if (!string.IsNullOrEmpty(u)) ClipboardHelper.SetText(u);
    }

    private void CtxCopyPassword_Click(object sender, RoutedEventArgs e)
    {
        if (TagClient(sender) is not { } c) return;
        if (!EnsureCanReveal(c)) return;   // a Copy must not deliver a clipboard the lock refused to show
        var (_, p) = _vm.GetEffectiveCredentials(c);
        if (!string.IsNullOrEmpty(p)) ClipboardHelper.SetSecret(p);
    }

    private void ConnContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        // The connection comes from the Tag of the element the menu opened on and may be null.
        Client? c = ((menu.PlacementTarget as FrameworkElement)?.Tag) as Client;

        // In a PamGateway database only the connect and refresh items stay visible; other menu
        // items and non-MenuItem elements such as separators are collapsed.
        if (_vm.Db?.IsPamGateway == true)
        {
            foreach (var mi in menu.Items.OfType<FrameworkElement>())
            {
                bool gateway = mi is MenuItem && mi.Uid is "CtxConnectItem" or "CtxPamRefreshItem";
                mi.Visibility = gateway ? Visibility.Visible : Visibility.Collapsed;
                if (mi is MenuItem connect && mi.Uid == "CtxConnectItem")
                {
                    // A connection with a PamRequestServerId gets a "Request access..." header
                    // instead of "Connect".
                    connect.Header = LocalizationService.T(c?.PamRequestServerId is null ? "Connect" : "Request access...");
                    PamClosedWay.ConnectControl(connect, c);
                }
                // This runs after the gateway rule above has collapsed the request item, and shows
                // it again when a request entry exists for the connection.
                if (mi is MenuItem request && mi.Uid == "CtxPamRequestItem")
                    request.Visibility = PamRequestEntryFor(c) is not null ? Visibility.Visible : Visibility.Collapsed;
            }
            // Returning here keeps the normal-database rules below from overriding the gateway
            // layout.
            return;
        }

        // The TOTP item needs an effective secret and Wake on LAN needs a non-blank MAC. With no
        // connection both stay hidden, while the password, edit and delete items stay visible
        // because they are hidden only for a known connection that is refused.
        bool hasTotp = c is not null && !string.IsNullOrEmpty(_vm.GetEffectiveTotpSecret(c));
        bool hasMac = c is not null && !string.IsNullOrWhiteSpace(c.Protocol?.MacAddress);
        foreach (var mi in menu.Items.OfType<MenuItem>())
        {
            if (mi.Uid == "CtxPamRequestItem")
                mi.Visibility = Visibility.Collapsed;
            else if (mi.Uid == "CtxCopyTotpItem")
                mi.Visibility = hasTotp ? Visibility.Visible : Visibility.Collapsed;
            else if (mi.Uid == "CtxWakeItem")
                mi.Visibility = hasMac ? Visibility.Visible : Visibility.Collapsed;
            else if (mi.Uid == "CtxCopyPasswordItem")
                mi.Visibility = c is not null && !_vm.OffersPasswordCopy(c)
                    ? Visibility.Collapsed : Visibility.Visible;
            else if (mi.Uid is "CtxEditItem" or "CtxDeleteItem")
                mi.Visibility = RowWrites(c is not null && !_vm.CanEditRow(c));
        }
    }
    /// <summary>
    /// Maps "denied" to Collapsed, so a null row, which the callers pass as not denied, leaves the
    /// buttons visible.
    /// </summary>
    private static Visibility RowWrites(bool denied) => denied ? Visibility.Collapsed : Visibility.Visible;

    private void ApplyRowWriteButtons(Client? row, Credential? credential)
    {
        // In a gateway database the connection buttons are not touched here; the credential
        // buttons are always updated.
        if (_vm.Db?.IsPamGateway != true)
        {
            var connectionButtons = RowWrites(row is not null && !_vm.CanEditRow(row));
            DetailEditBtn.Visibility = connectionButtons;
            DetailDeleteBtn.Visibility = connectionButtons;
            FavoriteToggleBtn.Visibility = connectionButtons;
        }
        var credentialButtons = RowWrites(credential is not null && !_vm.CanEditCredential(credential));
        CredDetailEditBtn.Visibility = credentialButtons;
        CredDetailDeleteBtn.Visibility = credentialButtons;
    }

    private void CtxCopyTotp_Click(object sender, RoutedEventArgs e)
    {
        if (TagClient(sender) is not { } c) return;
        if (!EnsureCanReveal(c)) return;
        // An empty result from Compute covers a missing secret as well as one that produced no
        // code, and both get the same notice.
        var code = TotpService.Compute(_vm.GetEffectiveTotpSecret(c));
        if (string.IsNullOrEmpty(code))
        {
            AppDialog.Show(LocalizationService.T("This connection has no valid TOTP secret."), LocalizationService.T("TOTP"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ClipboardHelper.SetSecret(code);
    }

    private async void CtxWakeOnLan_Click(object sender, RoutedEventArgs e)
    {
        if (TagClient(sender) is not { } c) return;
        var mac = c.Protocol?.MacAddress;
        // The MAC is validated up front so a bad or missing address gets a clear message instead
        // of a failed send.
        if (WakeOnLanService.ParseMac(mac) is null)
        {
            AppDialog.Show(LocalizationService.T("Set a MAC address in this connection's options to use Wake on LAN."),
                LocalizationService.T("Wake on LAN"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var host = c.Host;
        bool ok;
        // The send runs on a worker thread; any exception ends the handler without a dialog.
        try { ok = await Task.Run(() => WakeOnLanService.Send(mac!, host)); }
        catch { return; }
        if (!IsLoaded) return;   // window closed mid-send; a dialog on a dead owner would throw
        AppDialog.Show(ok ? LocalizationService.T("Magic packet sent.") : LocalizationService.T("Could not send the magic packet."),
            LocalizationService.T("Wake on LAN"), MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    // ---------------- Global menu handlers ----------------
    private static bool EnsureAdminForDataTransfer()
    {
        // Being static, the method finds the database through the first open MainWindow; with
        // none, db is null and only the admin flag decides.
        var db = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault()?._vm.Db;
        string? refusal = DataTransferRefusal(db, AuthService.CurrentUser);
        if (refusal is null) return true;
        AppDialog.Show(refusal, LocalizationService.T("Permission denied"),
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>The refusal for a CSV/database data transfer by this caller, or null to proceed.</summary>
    internal static string? DataTransferRefusal(DatabaseService? db, AppUser? caller)
    {
        if (db is null)
            return caller is not { IsAdmin: true } ? LocalizationService.T("Only an administrator can manage database import/export and master passwords.") : null;
        return SettingsWindow.AdministratorRefusalNow(db, caller);
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdminForDataTransfer()) return;
        // The export goes ahead only on OK; Cancel or closing the notice stops before the file
        // dialog.
        if (AppDialog.Show(LocalizationService.T("The CSV export contains connection details only (name, host, port, username, folder, notes). Passwords are NOT included.\n\nContinue?"),
            LocalizationService.T("Export CSV"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV|*.csv", FileName = "clients", RestoreDirectory = true };
        if (dlg.ShowDialog() == true)
        {
            ExportService.ExportCsv(_vm.Clients, dlg.FileName);
            AppDialog.Show(LocalizationService.T("Exported."), LocalizationService.T("Export"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private Window ImportOwner() =>
        System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && !ReferenceEquals(w, this)) ?? this;

    private async Task DoImport()
    {
        if (!EnsureAdminForDataTransfer()) return;
        // ImportBraromexBackup is passed as the callback the import window uses to read backup
        // files.
        var win = new ImportWindow(ImportBraromexBackup) { Owner = ImportOwner() };
        if (win.ShowDialog() is not true || win.Result is not { } imported) return;
        // An import result with no connections and no credentials finishes silently.
        if (imported.ClientCount == 0 && imported.CredentialCount == 0) return;

        MainViewModel.ImportOutcome res;
        try
        {
            // The vault is unlocked only when the file holds passwords. Returning here still runs
            // the finally block that clears the cursor.
            if (ImportContainsPasswords(imported) && !EnsureCurrentVaultUnlockedForImport()) return;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            var progressWindow = new ImportProgressWindow(imported) { Owner = ImportOwner(), Topmost = true };
            progressWindow.Show();
            progressWindow.Activate();
            // Progress is created on the UI thread, so Update callbacks from the worker thread are
            // posted back to it. The progress window's Finish runs whether or not ImportData
            // throws.
            try { var progress = new Progress<MainViewModel.ImportProgress>(progressWindow.Update); res = await Task.Run(() => _vm.ImportData(imported, progress)); }
            finally { progressWindow.Finish(); }
            _vm.ReloadAfterImport();
        }
        catch (Exception ex)
        {
            AppLog.Write("import", ex.GetType().Name + ": the import failed.");
            // Without transactions a failed import may leave some rows written, so the view is
            // reloaded to show them. A failure of that reload is only logged, so the original
            // error is still reported.
            if (!_vm.Db.SupportsTransactions)
            {
                try { _vm.ReloadAfterImport(); }
                catch (Exception reload) { AppLog.Write("import", "reload after a failed import: " + reload.GetType().Name); }
            }
            AppDialog.Show(LocalizationService.T(ex.Message), LocalizationService.T("Import"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        finally { System.Windows.Input.Mouse.OverrideCursor = null; }

        // Skipped rows come from reading the file, while the other counts come from saving it.
        var msg = LocalizationService.T("Imported connections: {0}\nImported credentials: {1}\nSkipped unsupported rows: {2}", res.Clients, res.Credentials, imported.SkippedRows);
        if (res.ReusedCredentials > 0)
            msg += "\n" + LocalizationService.T("Credentials that already existed and were reused: {0}", res.ReusedCredentials);
        // With no secrets left out, the summary is purely informational.
        if (res.Skipped.Total == 0)
        {
            AppDialog.Show(msg, LocalizationService.T("Import"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        msg += "\n\n" + SkippedSecretsText(res.Skipped);
        // Users who may not set a master password see the skipped-secret list as a warning, with
        // no offer to fix it.
        if (_vm.Db is null || !MasterPasswordSetup.MaySet(AuthService.CurrentUser, _vm.Db.IsBraromexCloud))
        {
            AppDialog.Show(msg, LocalizationService.T("Import"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        msg += "\n\n" + LocalizationService.T("Set the master password now and save them?");
        if (AppDialog.Show(msg, LocalizationService.T("Import"), MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            await SetMasterPasswordAndSaveSkippedAsync(res);
    }

    /// <summary>One numbered line per reason the import kept a secret out of the file.</summary>
    internal static string SkippedSecretsText(MainViewModel.SkippedSecrets skipped)
    {
        // The header line is always present, and one line follows for each non-zero count. For
        // example, 3 passwords and 1 key give three lines in total.
        var parts = new List<string> { LocalizationService.T("This database has no master password, so the secrets in the file were not saved:") };
        if (skipped.Passwords > 0) parts.Add(LocalizationService.T("Passwords not saved: {0}", skipped.Passwords));
        if (skipped.TotpSecrets > 0) parts.Add(LocalizationService.T("TOTP secrets not saved: {0}", skipped.TotpSecrets));
        if (skipped.Keys > 0) parts.Add(LocalizationService.T("SSH keys not saved: {0}", skipped.Keys));
        if (skipped.KeyPassphrases > 0) parts.Add(LocalizationService.T("Key passphrases not saved: {0}", skipped.KeyPassphrases));
        return string.Join("\n", parts);
    }

    private async Task SetMasterPasswordAndSaveSkippedAsync(MainViewModel.ImportOutcome outcome)
    {
        // Cancelling the master-password setup leaves the skipped secrets unsaved and shows
        // nothing more.
        if (!SetUpMasterPasswordFromMain(ImportOwner())) return;
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        int saved;
        try
        {
            saved = await Task.Run(() => _vm.SaveSkippedSecrets(outcome));
        }
        catch (Exception ex)
        {
            AppLog.Write("import", ex.GetType().Name + ": saving the left-out secrets failed.");
            AppDialog.Show(LocalizationService.T(ex.Message), LocalizationService.T("Import"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        finally
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
            // AfterMasterPasswordCreated runs even when saving the secrets fails, since the master
            // password has already been set by this point.
            AfterMasterPasswordCreated();
        }
        AppDialog.Show(LocalizationService.T("Master password set. Secrets saved: {0}", saved), LocalizationService.T("Import"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async Task<ImportService.ImportResult> ImportBraromexBackup(string path)
    {
        // Both the encryption probe and the read run off the UI thread; an unencrypted file is
        // imported with a null password.
        var encrypted = await Task.Run(() => DataBackupService.IsEncrypted(path));
        if (!encrypted)
            return await Task.Run(() => DataBackupService.Import(path, null));

        var dlg = new DatabasePasswordDialog(LocalizationService.T("Import FenneNex backup"),
            LocalizationService.T("Enter the master password for this backup file."), LocalizationService.T("Import")) { Owner = this };
        // Cancelling the password prompt throws out of the callback instead of returning a result.
        if (dlg.ShowDialog() != true) throw new OperationCanceledException("Import cancelled.");
        var password = dlg.Password;
        return await Task.Run(() => DataBackupService.Import(path, password));
    }

    /// <summary>
    /// Each of these helpers returns true at once when the database has no vault or it is already
    /// unlocked, so the prompt appears only when it is needed. Otherwise the result of the unlock
    /// prompt decides.
    /// </summary>
    private bool EnsureCurrentVaultUnlockedForImport()
        => !VaultService.IsEnabledFor(_vm.Db) || VaultService.IsUnlocked ||
           UnlockCurrentVault("Unlock current database",
               "Enter the master password for the current database so imported passwords are saved in this vault.");

    private bool EnsureCurrentVaultUnlockedForCopy()
        => !VaultService.IsEnabledFor(_vm.Db) || VaultService.IsUnlocked ||
           UnlockCurrentVault("Unlock saved passwords",
               "Enter the master password for the current database so the copy gets the secrets, not a lock it can never open.");

    private bool EnsureCurrentVaultUnlockedForExport()
        => !VaultService.IsEnabledFor(_vm.Db) || VaultService.IsUnlocked ||
           UnlockCurrentVault("Unlock saved passwords", "Enter the master password for the current database before exporting saved passwords.");
}
