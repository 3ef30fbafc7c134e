using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.ViewModels;
using Client = TerminalManager.Models.Client;

namespace TerminalManager.Views;

public partial class MainWindow : Window
{
    private bool UnlockCurrentVault(string title, string subtitle)
    {
        var dlg = new DatabasePasswordDialog(LocalizationService.T(title),
            LocalizationService.T(subtitle), LocalizationService.T("Unlock"),
            false, focusRemember: false, showRecover: false)
        { Owner = this, RecoveryFor = _vm.Db };
        if (dlg.ShowDialog() != true)
        {
            return false;
        }
        // A recovered vault is already handled by the dialog, so no unlock with the typed password
        // is attempted.
        if (dlg.Recovered)
        {
            return true;
        }
        try
        {
            if (VaultService.Unlock(_vm.Db, dlg.Password, dlg.RememberOnThisComputer))
            {
                // Unlocked with the option not to remember on this computer, the person lock ends
                // and forgets any kept key.
                VaultPersonLock.End(!dlg.RememberOnThisComputer);
                return true;
            }
        }
        catch (VaultKdfUnsupportedException ex)
        {
            AppDialog.Show(ex.Message, LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Reached both on a wrong password and on a refused attempt; a positive throttle means
        // attempts are being rate-limited, so the wait time is shown instead of the wrong-password
        // text.
        var throttle = VaultService.UnlockThrottleSeconds(_vm.Db);
        AppDialog.Show(throttle > 0
                ? LocalizationService.N("Too many attempts. Try again in {0} second.|Too many attempts. Try again in {0} seconds.", throttle)
                : LocalizationService.T("Incorrect master password."),
            LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private static bool ImportContainsPasswords(ImportService.ImportResult import)
        => import.Credentials.Any(c => !string.IsNullOrEmpty(c.Credential.Password))
            || import.Clients.Any(c => !string.IsNullOrEmpty(c.Client.Password));

    private void ExportBraromexBackup_Click(object sender, RoutedEventArgs e)
    {
        // Both checks run before the file dialog, so a user without rights or with a locked vault
        // is never asked for a path.
        if (!EnsureAdminForDataTransfer()) return;
        if (!EnsureCurrentVaultUnlockedForExport()) return;
        var dlg = new SaveFileDialog
        {
            Filter = "FenneNex backup|*.bcmbackup",
            FileName = "fennenex-backup",
            DefaultExt = "bcmbackup",
            RestoreDirectory = true
        };
        if (dlg.ShowDialog() != true) return;
        var protect = AppDialog.Show(LocalizationService.T(
                "Protect this backup with a master password?\n\n" +
                "Yes — connections and saved passwords are encrypted; you'll need the master password to import it.\n\n" +
                "No — the backup is NOT encrypted and every saved password is stored in PLAIN TEXT, readable by anyone who opens the file."),
            LocalizationService.T("Export FenneNex backup"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
        // None also counts as cancel, so closing the question without choosing never exports.
        if (protect is MessageBoxResult.Cancel or MessageBoxResult.None) return;
        // Stays null for the unprotected choice; Export then writes the plain-text backup and the
        // closing message warns about it.
        string password = null;
        if (protect == MessageBoxResult.Yes)
        {
            var pwd = new DatabasePasswordDialog(LocalizationService.T("Export FenneNex backup"),
                    LocalizationService.T("Choose the master password that will protect connections and saved passwords in this backup file."),
                    LocalizationService.T("Export"), requireConfirm: true, focusRemember: true)
            { Owner = this };
            if (pwd.ShowDialog() != true) return;
            password = pwd.Password;
        }
        try
        {
            DataBackupService.Export(_vm.Db, dlg.FileName, password);
            AppDialog.Show(password == null
                    ? LocalizationService.T("Backup exported WITHOUT encryption. Saved passwords are stored in plain text — keep this file safe and delete it when no longer needed.")
                    : LocalizationService.T("Backup exported. Use this master password when importing it on another computer."),
                LocalizationService.T("Export"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not export backup:\n{0}", ex.Message),
                LocalizationService.T("Export"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void HomeImportExport_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = (Button)sender, Placement = PlacementMode.Bottom };
        var imp = new MenuItem { Header = LocalizationService.T("Import connections...") };
        var export = new MenuItem { Header = LocalizationService.T("Export: FenneNex Backup (.bcmbackup)...") };
        var exportCsv = new MenuItem { Header = LocalizationService.T("Export: CSV (no passwords)...") };
        imp.Click += async (_, _) => await DoImport();
        export.Click += ExportBraromexBackup_Click;
        exportCsv.Click += ExportCsv_Click;
        menu.Items.Add(imp);
        menu.Items.Add(new Separator());
        menu.Items.Add(export);
        menu.Items.Add(exportCsv);
        menu.IsOpen = true;
    }

    private void ShowExportMenu(Button btn)
    {
        var menu = new ContextMenu { PlacementTarget = btn, Placement = PlacementMode.Bottom };
        var exportBraromex = new MenuItem { Header = LocalizationService.T("FenneNex Backup (.bcmbackup)...") };
        var exportCsv = new MenuItem { Header = LocalizationService.T("CSV (no passwords)...") };
        exportBraromex.Click += ExportBraromexBackup_Click;
        exportCsv.Click += ExportCsv_Click;
        menu.Items.Add(exportBraromex);
        menu.Items.Add(new Separator());
        menu.Items.Add(exportCsv);
        menu.IsOpen = true;
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        OpenSettings();
    }

    private void WelcomeSecurity_Click(object sender, RoutedEventArgs e)
    {
        // With the button tagged "settings" the general tab opens; any other tag leads to the
        // Security tab.
        OpenSettings(security: !Equals(WelcomeSecurityBtn.Tag, "settings"));
    }

    private async void OpenSettings(bool security = false, bool ai = false, Window owner = null)
    {
        var dlg = new SettingsWindow(SettingsService.Load().GetActiveDatabaseDisplayName(),
            () => _ = DoImport(), ShowExportMenu, _vm.Db, _vm.CanEditRow, () => _tabs.Count) { Owner = owner ?? this };
        // The AI tab wins when both flags are set.
        if (ai) dlg.SelectAiTab(); else if (security) dlg.SelectSecurityTab();
        var result = dlg.ShowDialog();
        // Checked before any sign-out branch, so connections edited in settings are reloaded even
        // if the dialog then signs out.
        if (dlg.ConnectionsChanged)
        {
            _vm.LoadClients();
        }

        if (dlg.SignOutRequested)
        {
            // An unconfirmed request goes through Logout_Click, which asks the PAM, offline and
            // editor questions; a confirmed one only checks unsaved editors.
            if (!dlg.SignOutConfirmed)
            {
                Logout_Click(this, new RoutedEventArgs());
                return;
            }
            if (!await EditorsAgreeToSignOutAsync()) return;
            SignOutToLogin();
            return;
        }

        if (result == true)
        {
            if (dlg.DatabaseChanged)
            {
                // Tabs of the old database close before the switch, for the cloud path as well as
                // the sign-out path.
                CloseSessionsOfAnotherDatabase();
                if (dlg.CloudDatabaseChanged)
                {
                    // The user is still signed in: re-enter the app on the
                    // newly chosen database rather than sign out.
                    ReenterCloudDatabase();
                    return;
                }
                SignOutToLogin(dlg.KeepVaultForSignIn);
                return;
            }
            if (dlg.VaultStateChanged)
            {
                // The on/off switch alone changed the active database file:
                // no sign-out, but the open data must be reloaded.
                _vm.ReloadDatabase();
            }
            else
            {
                _vm.RefreshSettingsFromDisk();
            }
            // Cleared so the status bar reads the database label again after settings may have
            // renamed or changed it.
            _statusDbLabel = null;
            var settings = SettingsService.Load();
            _homePinned = settings.HomeTabPinned;
            _showWelcome = settings.ShowWelcomeTab;
            ApplyConnectionMarksSetting(settings.ShowConnectionMarks);
            // Turning off the welcome tab in settings also closes one that is open now.
            if (!_showWelcome) CloseHomeTab();
            UpdatePanels();
            UpdateStatusBar();
            // Each pane, including a split's second terminal, re-reads the appearance settings;
            // awaited one after another.
            foreach (var state in _tabs.ToList())
            {
                if (state.Terminal != null)
                {
                    await state.Terminal.RefreshAppearanceAsync();
                }
                if (state.Second?.Terminal != null)
                {
                    await state.Second.Terminal.RefreshAppearanceAsync();
                }
            }
        }
        // Runs whatever the dialog result, since the AI switch or the database's per-user
        // permission may change even on cancel.
        await RefreshAiFeatureVisibilityAsync();
        if (result == true && SettingsService.Load().AiAssistantEnabled)
        {
            // Agent credentials (operator key, provider key) may have changed:
            // rebuild idle agents in place so their panels keep the chat.
            RebuildAllIdleAiAgents();
        }
    }

    private void ApplyConnectionMarksSetting(bool show)
    {
        ConnectionMarkDisplay.Shown = show;
        _vm.SetShowConnectionMarks(show);
    }

    /// <summary>
    /// Width weights for the Connections / Credentials tab strips: each tab's
    /// natural width becomes its share, everything split evenly when either
    /// width is not measured yet. Pure, for unit tests.
    /// </summary>
    internal static (GridLength Connections, GridLength Credentials) SidebarTabWeights(
        double connDesired, double credDesired)
    {
        // A zero or negative width means layout has not measured the tab yet; equal star shares
        // avoid a zero-width column. Example: 120 and 80 give 120* and 80*, a 60/40 split.
        if (connDesired <= 0 || credDesired <= 0)
        {
            return (new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star));
        }
        return (new GridLength(connDesired, GridUnitType.Star),
                new GridLength(credDesired, GridUnitType.Star));
    }

    /// <summary>
    /// Sizes the two sidebar tabs from their full text: labels show first,
    /// each tab's column takes a share by its natural width, then the labels
    /// are fitted to the space they got.
    /// </summary>
    private void FitSidebarTabs()
    {
        // Labels are made visible before measuring, so the desired widths include the full text
        // even if an earlier fit hid them.
        ConnTabLabel.Visibility = Visibility.Visible;
        CredTabLabel.Visibility = Visibility.Visible;
        // Infinite space yields each button's natural width, not a width clipped by its current
        // column.
        var unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
        ConnTabBtn.Measure(unbounded);
        CredTabBtn.Measure(unbounded);
        (ConnTabCol.Width, CredTabCol.Width) = SidebarTabWeights(
            ConnTabBtn.DesiredSize.Width, CredTabBtn.DesiredSize.Width);
        FitSidebarLabels();
    }

    private async Task RefreshAiFeatureVisibilityAsync()
    {
        var enabled = SettingsService.Load().AiAssistantEnabled && _vm.Db.AiEnabledForCurrentUser();
        foreach (var state in _tabs.ToList())
        {
            if (state.AiButton == null) continue;
            if (!enabled)
            {
                state.AiButton.IsChecked = false;
                // The terminal agent and the remote desktop agent are disposed separately, and the
                // panel is reset after each.
                await DisposeAiAgentAsync(state);
                state.AiPanel?.ResetForNewAgent(true);
                await DisposeRdpAiAgentAsync(state);
                state.AiPanel?.ResetForNewAgent(true);
            }
            state.AiButton.Visibility = enabled && !state.AiButtonSuppressed ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void PromptAfterRekeyElsewhere()
    {
        // An external re-key may be noticed more than once: ask once, and
        // never let a failed prompt take the app down.
        if (_rekeyPromptOpen || VaultService.IsUnlocked) return;
        _rekeyPromptOpen = true;
        try
        {
            var owner = AppQuestionOwner();
            AppDialog.Show(LocalizationService.T("The master password of this database was changed on another device. Saved passwords are locked until you enter the new master password."),
                LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Information);
            // Checked again after the notice, as the vault can be unlocked while that message box
            // is open.
            if (!VaultService.IsUnlocked)
            {
                new MasterPasswordPromptDialog { Owner = owner }.ShowDialog();
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("vault", "the prompt after a re-key elsewhere failed: " + ex.Message);
        }
        finally
        {
            _rekeyPromptOpen = false;
        }
    }

    private void PromptForVaultAfterDatabaseChange(Window from = null)
    {
        try
        {
            var db = new DatabaseService(SettingsService.Load());
            // A database without a vault must not inherit the previous database's unlocked state,
            // so the vault is locked here.
            if (!VaultService.IsEnabledFor(db))
            {
                VaultService.Lock();
                return;
            }
            // A remembered key on this computer unlocks without a prompt; only when both this and
            // an existing unlock fail is the password asked for.
            if (VaultService.IsUnlocked || VaultPersonLock.TryUnlockWithRememberedKey())
            {
                return;
            }
            var dlg = new MasterPasswordPromptDialog(db) { Owner = AppQuestionOwner(from) };
            dlg.ShowDialog();
            if (dlg.DialogResult != true)
            {
                AppDialog.Show(LocalizationService.T("Master password not entered.\n\nEncrypted saved passwords will remain locked. You can connect to any server and enter the password manually when prompted. To unlock saved secrets, go to Settings -> Security and enter the master password."),
                    LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch
        {
        }
    }

    private void Users_Click(object sender, RoutedEventArgs e)
    {
        var me = AuthService.CurrentUser;
        // Anyone without user-management rights, if signed in with an open database, gets only
        // their own account window.
        if (CanManageUsers(me))
        {
            var win = new UsersWindow(_vm.Db, _vm.Groups, _vm.CredentialGroups, _vm.CollapsedFolders,
                _vm.CollapsedCredentialFolders) { Owner = this };
            win.ShowDialog();
        }
        else if (me != null && _vm.Db != null)
        {
            new MyAccountWindow(_vm.Db, me) { Owner = this }.ShowDialog();
        }
    }

    internal void OpenSnippets(Window owner = null)
    {
        var db = _vm.Db;
        // PAM gateway databases never open the snippets window.
        if (db is null or { IsPamGateway: true })
        {
            return;
        }
        new SnippetsWindow(db) { Owner = owner ?? this }.ShowDialog();
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmPamSignOut()) return;
        if (!ConfirmSignOutWhileOffline()) return;
        if (!await EditorsAgreeToSignOutAsync()) return;
        SignOutToLogin();
    }

    private bool ConfirmSignOutWhileOffline()
    {
        var sync = _vm.Db?.Sync;
        // Online, or no sync at all, signs out without asking; only an offline database warns
        // about pending changes.
        if (sync is null or { IsOffline: false })
        {
            return true;
        }
        var st = sync.Status;
        var text = LocalizationService.T(
            "You are offline. Unsynced changes: {0}. They will be uploaded the next time you sign in to this database. Sign out?",
            st.Pending);
        var provider = SettingsService.Load().BraromexCloudAuthProvider;
        // These providers need the network to sign back in, so signing out offline adds that
        // warning.
        if (provider is "google" or "microsoft" or "apple" or "github")
        {
            text += "\n\n" + LocalizationService.T("Note: signing in with a provider requires a network — you will not be able to sign back in until the connection returns.");
        }
        return AppDialog.Show(text, LocalizationService.T("Sign out"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
               == MessageBoxResult.Yes;
    }

    private void SignOutToLogin(bool keepVaultForSetupWish = false)
    {
        // Write out the folder state before leaving, waiting at most two seconds.
        _vm.FlushFolderState(TimeSpan.FromSeconds(2));
        // Forget only this user's sign-in: the database, its registration and
        // the saved accounts stay put for the next person on this computer.
        try
        {
            AuthService.SignOut(keepVaultForSetupWish);
        }
        catch (Exception ex)
        {
            AppLog.Write("auth", "sign-out: the saved sign-in could not be forgotten: " + ex.Message);
            AppDialog.Show(LocalizationService.T("Could not save: {0}", ex.Message),
                LocalizationService.T("Sign out"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        var login = new LoginWindow();
        // The new window becomes the application's main window before this one closes, so closing
        // the last main window does not end the app.
        Application.Current.MainWindow = login;
        login.Show();
        // Set before Close so the closing logic can tell a sign-out from a normal exit.
        _leavingSignedOut = true;
        Close();
    }

    private static Task<bool> EditorsAgreeToSignOutAsync()
        => UnsavedEditors.AgreeAsync(UnsavedEditors.All());

    /// <summary>
    /// A cloud (FenneNex Cloud) database was picked in Settings while the user
    /// is still signed in: carry the session over to that database and open a
    /// new main window on it, without a sign-out. Falls back to a normal
    /// sign-out when the session cannot be carried over.
    /// </summary>
    private void ReenterCloudDatabase()
    {
        TrySaveWindowPlacement();
        // The placement is saved here, and the flag stops the close handler from saving it a
        // second time.
        _windowStateSaved = true;
        // Write out the folder state, waiting at most two seconds.
        _vm.FlushFolderState(TimeSpan.FromSeconds(2));
        bool restarted;
        try
        {
            restarted = CloudDatabaseSwitch.SignOutKeepingSession();
        }
        catch (Exception ex)
        {
            AppLog.Write("auth", "cloud switch: the session could not be carried to the new database: " + ex.Message);
            restarted = false;
        }
        // If the session cannot be carried over, or the switch throws, this falls back to a plain
        // sign-out so the user is not left on the old database.
        if (!restarted)
        {
            SignOutToLogin();
            return;
        }
        // Replace this window with a new main window on the database just chosen.
        var main = new MainWindow(true);
        Application.Current.MainWindow = main;
        main.Show();
        _leavingSignedOut = true;
        Close();
    }

    private void InitSyncBanner()
    {
        // Sync status events are marshalled to the dispatcher, since they are raised by the sync
        // engine and update WPF controls.
        void Marshal(SyncStatus st) => Dispatcher.BeginInvoke(() => OnSyncStatus(st));
        _syncStatusHandler = Marshal;
        SyncEngine.StatusChanged += _syncStatusHandler;
        // SyncEngine.StatusChanged is static, so without this unhook a closed window would stay
        // referenced and keep receiving status updates.
        Closed += (_, _) =>
        {
            if (_syncStatusHandler != null) SyncEngine.StatusChanged -= _syncStatusHandler;
        };
        // The underlying database can be replaced wholesale, which strands
        // every subscription on the old one: re-attach on each swap and
        // unhook on close.
        Closed += (_, _) => DetachCatalogChanged();
        _vm.DatabaseReplaced += AttachCatalogChanged;
        Closed += (_, _) => _vm.DatabaseReplaced -= AttachCatalogChanged;
        // Apply the current state immediately: a database opened dirty shows
        // the banner without waiting for the next status change.
        Loaded += (_, _) =>
        {
            var st = _vm.Db?.Sync?.Status;
            if (st != null) OnSyncStatus(st);
        };
    }

    /// <summary>
    /// Subscribes to the current database's catalog and usage notifications
    /// once per database instance, moving the subscriptions off the previous
    /// database.
    /// </summary>
    private void AttachCatalogChanged()
    {
        var db = _vm.Db;
        if (db == null)
        {
            return;
        }
        // Sessions opened against another database are closed before
        // subscribing.
        if (SessionsBelongElsewhere(_sessionsDatabase, db.DatabasePath))
        {
            CloseSessionsOfAnotherDatabase();
        }
        _sessionsDatabase = db.DatabasePath;
        // Handlers are bound to one database instance; when the same instance is attached again,
        // nothing is re-subscribed, so a notification never runs twice.
        if (_pulledHandler != null && ReferenceEquals(_pulledDb, db))
        {
            return;
        }
        // Unhook from the previous database first: left hooked, a replaced database would keep
        // firing into this window and its subscriptions would never be released.
        if (_pulledHandler != null && _pulledDb != null)
        {
            _pulledDb.CatalogChanged -= _pulledHandler;
            _pulledDb.CatalogUsageChanged -= _usageHandler;
        }
        _pulledDb = db;
        // Catalog notifications can arrive off the UI thread, so the reload is posted to the
        // dispatcher rather than run inline.
        _pulledHandler = () => Dispatcher.BeginInvoke(() =>
        {
            // The catalog changed: refresh the shared layout and the
            // connections from what was stored, keeping the open sessions.
            _vm.ReloadSharedLayout();
            _vm.LoadClients();
        });
        db.CatalogChanged += _pulledHandler;
        _usageHandler = () => Dispatcher.BeginInvoke(() =>
        {
            // Connection usage changed: apply it to the rows and refresh the
            // home tab.
            _vm.ApplyConnectionUsage();
            RefreshHomeIfShown();
        });
        db.CatalogUsageChanged += _usageHandler;
    }

    /// <summary>
    /// Unhooks the pull subscriptions from their database — before a
    /// database swap re-attaches to the successor, and on window close.
    /// </summary>
    private void DetachCatalogChanged()
    {
        if (_pulledHandler != null && _pulledDb != null)
        {
            _pulledDb.CatalogChanged -= _pulledHandler;
            _pulledDb.CatalogUsageChanged -= _usageHandler;
        }
        _pulledHandler = null;
        _usageHandler = null;
        _pulledDb = null;
    }

    /// <summary>
    /// The status-stripe button presentation for a sync status. Pure so the
    /// rules stay testable: which action is offered and whether the close
    /// button shows.
    /// </summary>
    public static SyncStripeButtons StripeButtonsFor(SyncStatus st)
    {
        // Order matters: a storage problem outranks every other state, then offline, then syncing;
        // only an idle status can offer conflict resolution or the close button.
        if (st.StorageProblem != null)
            return new SyncStripeButtons(SyncStripeAction.None, false);
        if (st.State == SyncState.Offline)
            return new SyncStripeButtons(st.AuthRequired ? SyncStripeAction.None : SyncStripeAction.Retry, false);
        if (st.State == SyncState.Syncing)
            return new SyncStripeButtons(SyncStripeAction.None, false);
        // The close button only shows when dropped secrets or a refused
        // layout are not still held back waiting for the vault.
        return new SyncStripeButtons(st.Conflicts > 0 ? SyncStripeAction.ResolveConflicts : SyncStripeAction.None,
            (st.SecretsDroppedWithoutVault || st.LayoutRefused)
            && !st.SecretsHeldWithoutVault && !st.WaitingForVault);
    }

    private void ApplySyncStripeButtons(SyncStatus st)
    {
        var p = StripeButtonsFor(st);
        SyncBannerAction.Content = p.Action switch
        {
            SyncStripeAction.Retry => LocalizationService.T("Retry now"),
            SyncStripeAction.ResolveConflicts => LocalizationService.T("Resolve conflicts") + $" ({st.Conflicts})",
            _ => SyncBannerAction.Content
        };
        SyncBannerAction.Visibility = p.Action == SyncStripeAction.None ? Visibility.Collapsed : Visibility.Visible;
        SyncBannerClose.Content = LocalizationService.T("Close");
        SyncBannerClose.Visibility = p.Close ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Whether the sessions were opened against a database other than the one
    /// the app now holds. No recorded sessions database means nothing to
    /// compare, so nothing is closed. Pure: it only compares two paths.
    /// </summary>
    public static bool SessionsBelongElsewhere(string sessionsDatabase, string attached)
        => sessionsDatabase != null && sessionsDatabase != attached;

    /// <summary>
    /// Closes every open connection tab, forgets pending tab placements and
    /// drops the panes still waiting for a tab.
    /// </summary>
    private void CloseSessionsOfAnotherDatabase()
    {
        // A copy is iterated because CloseTab removes entries from _tabs.
        foreach (var st in _tabs.ToList())
        {
            CloseTab(st);
        }
        _pendingTabPlacement.Clear();
        foreach (var slot in _panesAwaitingTab.Keys.ToList())
        {
            DropAwaitingPanes(slot);
        }
    }
}
