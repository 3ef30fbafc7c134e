/*
 * Handles the settings window's database and AI-key actions. It covers exporting a
 * password-protected snapshot, picking or creating a local SQLite file, and testing, importing and
 * exporting PostgreSQL connection details. It also lists and switches BURSUcloud databases,
 * migrates data into another database and then switches to it, and manages the current user's AI
 * keys. The fields of the selected mode are turned into an AppSettings by
 * TryBuildSelectedDatabaseSettings. A migration then opens the PostgreSQL vault, saves the
 * settings and closes the window with DatabaseChanged and DialogResult set. The flags
 * _fillingCloudDatabases and _applyingCloudDatabase are shared by the combo box handlers so that
 * programmatic changes and nested dialogs do not trigger another switch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// Asks for the target file first, then the snapshot password, and only then re-checks
    /// administrator rights against the database, so the rights check is the last step before
    /// anything is written.
    /// </summary>
    void ExportDatabaseSnapshot()
    {
        SaveFileDialog dialog = new();
        dialog.Title = LocalizationService.T("Export database snapshot");
        dialog.Filter = LocalizationService.T("FenneNex database snapshot") + "|*.bcmsnapshot";
        dialog.FileName = "fennenex-database.bcmsnapshot";
        // Evaluates to "bcmsnapshot" without the dot, the form SaveFileDialog expects; it is
        // appended when the typed name has no extension.
        dialog.DefaultExt = ".bcmsnapshot".TrimStart('.');
        dialog.RestoreDirectory = true;
        if (dialog.ShowDialog() != true)
            return;

        // Passes true in the same position that OpenPostgreSqlVaultBeforeSwitch fills with
        // createsVault, the case where a new master password is being chosen.
        DatabasePasswordDialog passwordDialog = new(
            LocalizationService.T("Export database snapshot"),
            LocalizationService.T("Choose the master password that will protect this database snapshot."),
            LocalizationService.T("Export"),
            true,
            true,
            false)
        {
            Owner = this
        };
        // Cancelling here leaves nothing written; the dialogs carry no state forward.
        if (passwordDialog.ShowDialog() != true)
            return;

        if (!EnsureAdminNow())
            return;

        // Any failure from Export, such as an unwritable path, is shown as a dialog instead of
        // escaping the click.
        try
        {
            DatabaseSnapshotBackupService.Export(_db, dialog.FileName, passwordDialog.Password);
            AppDialog.Show(LocalizationService.T("Database snapshot exported. Use this master password when importing it."),
                LocalizationService.T("Export Database"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not export database snapshot:\n{0}", ex.Message),
                LocalizationService.T("Export Database"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Picking an existing file cancels any pending create-new request from CreateNew_Click, so
    /// both flags must be cleared together with the path change.
    /// </summary>
    void Browse_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new();
        dialog.Title = LocalizationService.T("Select SQLite database file");
        dialog.Filter = LocalizationService.T("SQLite database") + "|*.db|" + LocalizationService.T("All files") + "|*.*";
        dialog.RestoreDirectory = true;

        if (dialog.ShowDialog() == true)
        {
            PathBox.Text = dialog.FileName;
            _createNewLocalDatabaseRequested = false;
            _createNewLocalDatabasePath = null;
            // Choosing a file implies local mode, so the mode selector and the visible panels
            // follow the path.
            SelectDatabaseMode("Local");
            UpdateDatabaseModePanels();
        }
    }

    /// <summary>
    /// Uses a file dialog as a folder picker: existence checks are off, a placeholder file name is
    /// filled in, and only the directory part of the returned path is kept.
    /// </summary>
    void BrowseLogs_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new();
        dialog.Title = LocalizationService.T("Select logs folder");
        dialog.CheckFileExists = false;
        dialog.FileName = LocalizationService.T("Select this folder");
        // The "*.this" pattern keeps ordinary files out of the list so only folders are browsed.
        dialog.Filter = LocalizationService.T("Folder") + "|*.this";
        dialog.RestoreDirectory = true;
        // The current box value becomes the starting folder only when it names an existing
        // directory; otherwise the dialog keeps its own default.
        string? initialDir = LogPathBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(initialDir) && Directory.Exists(initialDir))
            dialog.InitialDirectory = initialDir;

        if (dialog.ShowDialog() == true)
        {
            // For example "D:\Logs\Select this folder" yields "D:\Logs"; a null or blank result
            // leaves the box untouched.
            string folder = Path.GetDirectoryName(dialog.FileName)!;
            if (!string.IsNullOrWhiteSpace(folder))
                LogPathBox.Text = folder;
        }
    }

    /// <summary>Opens, in the file manager, the folder where the log files are saved.</summary>
    void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // An empty box falls back to the application's default log directory.
        string folder = LogPathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(folder))
            folder = TerminalManager.Services.AppLog.DefaultDirectory;
        try
        {
            // Creates the folder first so the shell has something to open; this does nothing when
            // it already exists.
            Directory.CreateDirectory(folder);
            // UseShellExecute lets the operating system open the folder with its default file
            // manager.
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppDialog.Show(ex.Message, LocalizationService.T("Logs"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Unlike Browse_Click, this marks the path as a database to be created and keeps that path
    /// next to the flag.
    /// </summary>
    void CreateNew_Click(object sender, RoutedEventArgs e)
    {
        SaveFileDialog dialog = new();
        dialog.Title = LocalizationService.T("Create new SQLite database");
        dialog.Filter = LocalizationService.T("SQLite database") + "|*.db";
        dialog.FileName = "data.db";
        dialog.RestoreDirectory = true;

        if (dialog.ShowDialog() == true)
        {
            PathBox.Text = dialog.FileName;
            _createNewLocalDatabaseRequested = true;
            _createNewLocalDatabasePath = dialog.FileName;
            SelectDatabaseMode("Local");
            UpdateDatabaseModePanels();
        }
    }

    /// <summary>
    /// Administrators test the connection typed into the form after validation; other users can
    /// only test the saved connection string, and nothing happens when none is saved.
    /// </summary>
    async void TestPostgreSql_Click(object sender, RoutedEventArgs e)
    {
        string connection;
        if (AuthService.CurrentUser?.IsAdmin == true)
        {
            if (!TryPostgreSqlConnection(out connection))
                return;
        }
        else
        {
            connection = _savedPgConnection;
            if (string.IsNullOrWhiteSpace(connection))
                return;
        }

        // The probe reports into PgStatusText and receives the clicked button, which is null if
        // the sender is not a Button.
        await PostgreSqlConnectionProbe.RunAsync(connection, PgStatusText, sender as Button);
    }

    /// <summary>
    /// Administrator only; the form contents are read with the parsed saved connection as input
    /// before being written to a file.
    /// </summary>
    void ExportConnectionFile_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdmin())
            return;
        PostgreSqlConnectionForm form = _pgForm.Read(PostgreSqlConnectionForm.Parse(_savedPgConnection));
        ConnectionFileFlow.Export(this, form);
    }

    void ImportConnectionFile_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdmin())
            return;
        // A null result means the import was cancelled or produced nothing, so the form stays
        // unchanged.
        PostgreSqlConnectionForm? form = ConnectionFileFlow.Import(this);
        if (form == null)
            return;
        // Only the form fields are filled; nothing is saved until the user clicks Save.
        _pgForm.Write(form);
        // A resource reference to the muted brush keeps the status colour tied to the active
        // theme.
        PgStatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.TextMuted");
        PgStatusText.Text = LocalizationService.T("Connection file loaded. Test the connection, then click Save.");
    }

    /// <summary>
    /// Shared by the Test button and TryBuildSelectedDatabaseSettings: validates the form and
    /// builds the connection string, or shows the localized validation error.
    /// </summary>
    bool TryPostgreSqlConnection(out string connection)
    {
        PostgreSqlConnectionForm form = _pgForm.Read(PostgreSqlConnectionForm.Parse(_savedPgConnection));
        string? error = form.Validate();
        if (error != null)
        {
            AppDialog.Show(LocalizationService.T(error), LocalizationService.T("Validation"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // The out value must be assigned on every path, so failure yields an empty string the
            // callers ignore.
            connection = "";
            return false;
        }
        connection = form.Build();
        return true;
    }

    /// <summary>
    /// Before a switch onto the cluster: load its master-password vault, or let the administrator
    /// create one. Returns false when the switch must not proceed.
    /// </summary>
    bool OpenPostgreSqlVaultBeforeSwitch(AppSettings target, bool ownCopy, out bool remember, out bool vaultOpened)
    {
        // Both outputs start false, so every early return reports that no vault was opened and
        // nothing is remembered.
        remember = false;
        vaultOpened = false;
        // Carries the user's "remember" choice into the next round when the loop repeats.
        bool? seedRemember = null;
        // Repeats when a vault that was expected to exist turns out missing during load. For
        // example, the first pass asks for a load, LoadMasterPasswordVault returns the missing
        // marker, and the dialog closes; the next pass asks SwitchVaultStep again, which may now
        // offer creation.
        while (true)
        {
            FirstRunPostgreSqlSetup.Refusal? step;
            FirstRunPostgreSqlSetup.SwitchVault cluster;
            // The wait cursor covers the cluster query and is cleared in finally even if the step
            // throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                step = FirstRunPostgreSqlSetup.SwitchVaultStep(target, ownCopy, out cluster);
            }
            finally { Mouse.OverrideCursor = null; }

            // A refusal stops the switch, shown as an error or a warning by its severity.
            if (step != null)
            {
                AppDialog.Show(step.Message, LocalizationService.T("PostgreSQL"),
                    MessageBoxButton.OK,
                    step.Severity == FirstRunPostgreSqlSetup.Severity.Error
                        ? MessageBoxImage.Error
                        : MessageBoxImage.Warning);
                return false;
            }
            // None means the target needs no vault step, so the switch proceeds with vaultOpened
            // still false.
            if (cluster == FirstRunPostgreSqlSetup.SwitchVault.None)
                return true;

            bool createsVault = cluster == FirstRunPostgreSqlSetup.SwitchVault.Create;
            bool vaultMissing = false;
            string? recoveryKey = null;
            // The same dialog serves both cases; the prompt text and the create flag follow the
            // step's answer.
            DatabasePasswordDialog dialog = new(LocalizationService.T("Master password"),
                createsVault
                    ? LocalizationService.T(
                        "Set a master password for this database. Without it, a saved password can only be read on the computer that saved it.")
                    : LocalizationService.T(
                        "Enter the master password of the database you are switching to."),
                LocalizationService.T("Continue"),
                createsVault,
                false,
                seedRemember ?? true)
            {
                Owner = this,
                Accept = (pwd, confirm) =>
                {
                    using DatabaseService probe = new(target);
                    // Each password attempt opens its own DatabaseService on the target, disposed
                    // when the callback ends.
                    string? refusal;
                    if (createsVault)
                        refusal = FirstRunPostgreSqlSetup.CreateMasterPasswordVault(
                            probe, AuthService.CurrentUser, pwd, out recoveryKey);
                    else
                    {
                        refusal = FirstRunPostgreSqlSetup.LoadMasterPasswordVault(probe, pwd);
                        // Only the load path can report a missing vault; creation never sets this
                        // flag.
                        vaultMissing = refusal == FirstRunPostgreSqlSetup.VaultMissingMarker;
                    }
                    // The missing-vault marker is turned into null so the dialog closes as
                    // accepted, and the loop handles it instead of showing it as an error.
                    return vaultMissing ? null : refusal;
                }
            };
            // Cancelling the password dialog aborts the switch.
            if (dialog.ShowDialog() != true)
                return false;
            if (vaultMissing)
            {
                seedRemember = dialog.RememberOnThisComputer;
                continue;
            }

            // Reached only after a successful create or load.
            remember = dialog.RememberOnThisComputer;
            vaultOpened = true;
            // recoveryKey is set only by CreateMasterPasswordVault; on the load path it stays
            // null.
            RecoveryKeyDialog.ShowFor(this, recoveryKey, null);
            return true;
        }
    }

    /// <summary>
    /// Combines the portal URL currently typed in the box with the API token from the saved
    /// settings.
    /// </summary>
    BraromexCloudAccountClient BraromexAccountClient()
    {
        string? token = SettingsService.Load().GetBraromexCloudApiToken();
        return new BraromexCloudAccountClient(BraromexCloudPortalUrlBox.Text.Trim(), token);
    }

    /// <summary>
    /// Administrator only; errors from listing are shown, and the wait cursor is cleared in
    /// finally.
    /// </summary>
    async void BraromexCloudRefreshDatabases_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdmin())
            return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await RefreshBraromexCloudDatabasesAsync();
            // The hint is shown only when the account has no databases; it is cleared otherwise.
            BraromexCloudDatabaseHint.Text = BraromexCloudDatabaseBox.Items.Count == 0
                ? LocalizationService.T("No BURSUcloud databases were found for this account.")
                : "";
        }
        catch (Exception ex)
        {
            AppDialog.Show(LocalizationService.T("Could not load BURSUcloud databases:\n{0}", ex.Message),
                LocalizationService.T("BURSUcloud"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Ignores changes made by code and changes made before the window has loaded. While the
    /// drop-down is open or the box has keyboard focus, applying waits for DropDownClosed, Enter or
    /// LostKeyboardFocus, so browsing the list does not start a switch.
    /// </summary>
    void BraromexCloudDatabaseBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingCloudDatabases || !IsLoaded)
            return;
        if (BraromexCloudDatabaseBox.IsDropDownOpen || BraromexCloudDatabaseBox.IsKeyboardFocusWithin)
            return;
        ApplyChosenCloudDatabase();
    }

    void BraromexCloudDatabaseBox_DropDownClosed(object? sender, EventArgs e)
    {
        // Queued at Input priority so the selection made by closing the drop-down has settled
        // before it is applied.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(ApplyChosenCloudDatabase));
    }

    void BraromexCloudDatabaseBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Skipped while a choice is being applied, because the Save flow opens dialogs that take
        // focus away from the box.
        if (_applyingCloudDatabase || BraromexCloudDatabaseBox.IsKeyboardFocusWithin || BraromexCloudDatabaseBox.IsDropDownOpen)
            return;
        // Focus went elsewhere without the choice being applied — put back the database that is
        // open, so the field keeps showing the real one.
        if (BraromexCloudDatabaseBox.SelectedItem is BraromexCloudDatabaseInfo chosen
            && chosen.Id != SettingsService.Load().BraromexCloudDatabaseId)
        {
            // An unapplied choice is dropped when focus leaves the box; a choice equal to the
            // saved database needs no reset.
            SelectOpenCloudDatabase();
        }
    }

    void BraromexCloudDatabaseBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies the choice only when the list is closed; with it open, DropDownClosed
        // handles it.
        if (e.Key == Key.Enter && !BraromexCloudDatabaseBox.IsDropDownOpen)
            ApplyChosenCloudDatabase();
    }

    /// <summary>
    /// Saves the chosen BURSUcloud database. Confirming falls through to the regular switch flow
    /// (sign out, fresh sign-in); cancelling there puts the open database back in the field.
    /// </summary>
    void ApplyChosenCloudDatabase()
    {
        // Guards against re-entry: applying can raise selection and focus events that call back in
        // here.
        if (_fillingCloudDatabases || _applyingCloudDatabase || !IsLoaded || !IsVisible)
            return;
        // Nothing is applied when the box has no database selected.
        if (BraromexCloudDatabaseBox.SelectedItem is not BraromexCloudDatabaseInfo db)
            return;

        // The flag stays set for the whole save flow and is always cleared in finally, even if
        // saving throws.
        _applyingCloudDatabase = true;
        try
        {
            ApplyChosenCloudDatabase(db);
        }
        finally
        {
            _applyingCloudDatabase = false;
        }
    }

    /// <summary>
    /// Stages the database in _pendingCloudDatabase, where TryBuildSelectedDatabaseSettings picks
    /// it up, then runs the normal Save path.
    /// </summary>
    void ApplyChosenCloudDatabase(BraromexCloudDatabaseInfo db)
    {
        if (db.Id == SettingsService.Load().BraromexCloudDatabaseId)
        {
            _pendingCloudDatabase = null;          // roll back an earlier un-saved change
            return;
        }
        // A non-administrator cannot switch, so the box is reset to the open database.
        if (!EnsureAdmin())
        {
            SelectOpenCloudDatabase();
            return;
        }

        _pendingCloudDatabase = db;
        try
        {
            Save_Click(this, new RoutedEventArgs());
        }
        finally
        {
            // DialogResult is true only when the save went through and the window is closing; any
            // other outcome is treated as cancelled.
            if (DialogResult != true)
            {
                // Cancelled: nothing must stay staged — and the box must show the database that is
                // still the open one.
                _pendingCloudDatabase = null;
                SelectOpenCloudDatabase();
            }
        }
    }

    /// <summary>
    /// Selects the saved database in the box; if it is not in the list, FirstOrDefault yields null
    /// and the box shows no selection.
    /// </summary>
    void SelectOpenCloudDatabase()
    {
        // The filling flag makes the selection-changed handler ignore this programmatic selection.
        _fillingCloudDatabases = true;
        try
        {
            long currentId = SettingsService.Load().BraromexCloudDatabaseId;
            BraromexCloudDatabaseBox.SelectedItem = BraromexCloudDatabaseBox.Items
                .OfType<BraromexCloudDatabaseInfo>()
                .FirstOrDefault(d => d.Id == currentId);
        }
        finally
        {
            _fillingCloudDatabases = false;
        }
    }

    /// <summary>
    /// Lists the databases of the signed-in account. Does not touch the current BURSUcloud
    /// settings, so the open database keeps working while a switch is prepared.
    /// </summary>
    async Task RefreshBraromexCloudDatabasesAsync()
    {
        _fillingCloudDatabases = true;
        try
        {
            // The box is emptied before the request, so it stays empty while the list is loading.
            BraromexCloudDatabaseBox.Items.Clear();
        }
        finally
        {
            _fillingCloudDatabases = false;
        }

        BraromexCloudAccountClient client = BraromexAccountClient();
        // Exceptions from the request propagate to the caller, which shows them.
        List<BraromexCloudDatabaseInfo> dbs = await client.DatabasesAsync();
        _fillingCloudDatabases = true;
        try
        {
            foreach (BraromexCloudDatabaseInfo db in dbs)
                BraromexCloudDatabaseBox.Items.Add(db);
        }
        finally
        {
            _fillingCloudDatabases = false;
        }

        // The account's two-factor state is checked against the cached verifier of the saved
        // account email before it is stored for RefreshAccountDetail.
        await OfflineCacheStore.ForgetProgramUserVerifierIfTwoFactorAsync(
            SettingsService.Load().BraromexCloudAccountEmail, client.AccountTwoFactor);
        _cloudTwoFactor = client.AccountTwoFactor;
        RefreshAccountDetail();

        // With no databases there is nothing to select.
        if (BraromexCloudDatabaseBox.Items.Count == 0)
            return;

        SelectOpenCloudDatabase();
    }

    /// <summary>
    /// Order matters: checks and target building, then copying the data with a confirmation, then
    /// asking whether to switch. The PostgreSQL vault is opened before the settings are saved, and
    /// the window closes with DatabaseChanged set only after that save succeeds.
    /// </summary>
    void MigrateDatabase_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdmin())
            return;
        if (!SettingsAreWritable())
            return;
        if (!TryBuildSelectedDatabaseSettings(out AppSettings target, out string? profileDir))
            return;
        // BURSUcloud targets are refused before any data is touched.
        if (target.IsBraromexCloudMode)
        {
            AppDialog.Show(LocalizationService.T("Import/export is not available in BURSUcloud mode."),
                LocalizationService.T("Migrate Database"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Compares the current path with the target's display path so a database is never
            // migrated onto itself.
            if (DatabaseMigrationService.IsSameDatabasePath(_db.DatabasePath, DatabaseMigrationTarget.DisplayPath(target)))
            {
                AppDialog.Show(LocalizationService.T("The selected target database is the current database."),
                    LocalizationService.T("Migrate Database"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            // The callback receives the target description; it clears the wait cursor for the
            // confirmation and sets it back only when the user agrees.
            DatabaseMigrationResult? result = DatabaseMigrationTarget.Run(
                _db, target,
                where =>
                {
                    Mouse.OverrideCursor = null;
                    MessageBoxResult confirm = AppDialog.Show(LocalizationService.T(
                        "This will replace all data in the target database:\n{0}\n\n" +
                        "Passwords will be copied exactly. If several computers must read saved passwords, " +
                        "enable a master password before migration.\n\nContinue?", where),
                        LocalizationService.T("Migrate Database"), MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    // Returning false declines the overwrite.
                    if (confirm != MessageBoxResult.Yes)
                        return false;
                    Mouse.OverrideCursor = Cursors.Wait;
                    return true;
                },
                AuthService.CurrentUser);
            Mouse.OverrideCursor = null;
            // A null result means nothing was migrated, so there is nothing to report and no
            // switch offered.
            if (result == null)
                return;

            // The question includes the copied counts and is built by LeavingDatabaseQuestion with
            // the open session count, or 0 when no counter is supplied.
            MessageBoxResult switchResult = AppDialog.Show(LeavingDatabaseQuestion(
                LocalizationService.T("Migration completed.\nClients: {0}\nCredentials: {1}\nUsers: {2}\n\n" +
                    "Switch to the migrated database now?",
                    result.Clients,
                    result.Credentials,
                    result.Users)
                + "\n\n" + LocalizationService.T("You'll be signed out and asked to sign in to it."),
                _openSessionCount?.Invoke() ?? 0),
                LocalizationService.T("Migrate Database"),
                MessageBoxButton.YesNo, MessageBoxImage.Information);
            // The switch needs both the user's yes and agreement from UnsavedEditors.
            if (switchResult != MessageBoxResult.Yes || !UnsavedEditors.AgreeBeforeSwitch(this))
                return;

            // The same transaction as a manual database switch: the cluster vault before any
            // settings are written, every write put back when the switch later cannot complete.
            bool clusterRemember = false;
            using VaultSwitchRollback rollback = new();
            // Only PostgreSQL targets have a vault step, so the rollback is captured and restored
            // only for them.
            if (target.IsPostgreSqlMode)
            {
                rollback.Capture();
                if (!OpenPostgreSqlVaultBeforeSwitch(target, ownCopy: true,
                        out clusterRemember, out _))
                {
                    rollback.Restore();
                    return;
                }
            }

            // The target's display path is passed only when the user chose to remember the
            // password on this computer.
            VaultService.RecordSwitchRememberWish(target, clusterRemember,
                clusterRemember ? DatabaseMigrationTarget.DisplayPath(target) : null,
                _db.DatabasePath, AuthService.CurrentUser?.Username);
            try
            {
                // Saved into the profile directory that Load reported, so the settings go back
                // where they were read from.
                SettingsService.Save(target, profileDir);
            }
            catch (Exception ex)
            {
                // A failed save after the vault was opened restores what the rollback captured.
                if (target.IsPostgreSqlMode)
                    rollback.Restore();
                AppDialog.Show(SwitchSaveFailureText(ex),
                    LocalizationService.T("Migrate Database"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // These properties tell the caller of the dialog to sign out and reopen the new
            // database.
            KeepVaultForSignIn = clusterRemember;
            NewDatabasePath = target.GetActiveDatabaseDisplayName();
            DatabaseChanged = true;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Covers failures anywhere in the migration or the switch that are not handled above;
            // the finally block clears the cursor on every path.
            AppDialog.Show(DatabaseMigrationTarget.FailureText(ex),
                LocalizationService.T("Migrate Database"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Starts from the saved settings so every field the chosen mode does not touch keeps its saved
    /// value. For example, choosing PostgreSQL leaves DatabasePath as saved.
    /// </summary>
    bool TryBuildSelectedDatabaseSettings(out AppSettings settings, out string? profileDir)
    {
        settings = SettingsService.Load(out profileDir);
        string mode = SelectedDatabaseMode();
        string path = PathBox.Text.Trim();
        string connection = "";
        string cloudPortal = BraromexCloudPortalUrlBox.Text.Trim();
        // Each mode has its own precondition: a path for Local, a valid form for PostgreSQL, a
        // saved API token for BURSUcloud.
        if (mode == "Local" && string.IsNullOrEmpty(path))
        {
            AppDialog.Show(LocalizationService.T("Please select a database path."),
                          LocalizationService.T("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (mode == "PostgreSQL" && !TryPostgreSqlConnection(out connection))
            return false;
        if (mode == "BURSUcloud" && string.IsNullOrWhiteSpace(settings.GetBraromexCloudApiToken()))
        {
            AppDialog.Show(LocalizationService.T(
                "To use a BURSUcloud database, sign out and sign in to BURSUcloud on the login screen."),
                LocalizationService.T("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The mode string is stored as is; any mode other than PostgreSQL and BURSUcloud takes the
        // path branch below.
        settings.DatabaseMode = mode;
        if (mode == "PostgreSQL")
        {
            settings.SetPostgreSqlConnectionString(connection);
        }
        else if (mode == "BURSUcloud")
        {
            settings.BraromexCloudPortalUrl = cloudPortal;
            // The database identity changes only when a choice is staged; otherwise the saved id,
            // label and handle remain.
            if (_pendingCloudDatabase is { } pending)
            {
                settings.BraromexCloudDatabaseId = pending.Id;
                settings.BraromexCloudDatabaseLabel = pending.Label;
                settings.BraromexCloudDatabaseHandle = pending.LoginHandle;
            }
        }
        else
        {
            settings.DatabasePath = path;
        }
        return true;
    }

    /// <summary>
    /// Checks only the signed-in user's cached flag, without asking the database; EnsureAdminNow
    /// does the live check.
    /// </summary>
    static bool EnsureAdmin()
    {
        if (AuthService.CurrentUser?.IsAdmin == true)
            return true;

        AppDialog.Show(LocalizationService.T("Only an administrator can manage database import/export and master passwords."),
            LocalizationService.T("Permission denied"), MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Null when the caller still holds administrative rights on the database; otherwise the
    /// reason for the refusal.
    /// </summary>
    internal static string? AdministratorRefusalNow(DatabaseService? db, AppUser? caller)
    {
        // Only InvalidOperationException becomes a refusal text; any other exception escapes to
        // the caller.
        try
        {
            DatabaseMigrationTarget.RequireAdministratorNow(db, caller);
            return null;
        }
        catch (InvalidOperationException ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Live check against the open database, used right before a sensitive write.
    /// </summary>
    bool EnsureAdminNow()
    {
        string? refusal = AdministratorRefusalNow(_db, AuthService.CurrentUser);
        if (refusal == null)
            return true;
        AppDialog.Show(refusal, LocalizationService.T("Permission denied"),
            MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// 0 stands for "no signed-in user" in the AI key calls.
    /// </summary>
    int CurrentUserId => AuthService.CurrentUser?.Id ?? 0;

    /// <summary>
    /// A load failure shows an empty list without an error. Selection prefers the given id, then
    /// the active key, then the first key; an id that is not found leaves nothing selected.
    /// </summary>
    void RefreshAiKeys(int? select = null)
    {
        List<AiKey> keys;
        try
        {
            keys = _db.GetAiKeys(CurrentUserId);
        }
        catch
        {
            keys = [];
        }

        AiKeysList.ItemsSource = keys;
        AiKeysEmpty.Visibility = keys.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (select != null)
            AiKeysList.SelectedItem = keys.FirstOrDefault(k => k.Id == select.Value);
        else if (keys.Count > 0)
            AiKeysList.SelectedItem = keys.FirstOrDefault(k => k.IsActive) ?? keys[0];
        UpdateAiKeyButtonState();
    }

    /// <summary>
    /// The null-conditional covers calls made before the list control exists.
    /// </summary>
    AiKey? SelectedAiKey => AiKeysList?.SelectedItem as AiKey;

    void AiKeysList_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateAiKeyButtonState();

    void UpdateAiKeyButtonState()
    {
        // AiKeyActivateBtn being null is taken as the sign that the buttons have not been created
        // yet.
        if (AiKeyActivateBtn == null)
            return; // called from XAML before the tab is built
        AiKeyEditBtn.IsEnabled = SelectedAiKey != null;
        AiKeyDeleteBtn.IsEnabled = SelectedAiKey != null;
        // Activating is offered only for a key that is not already active.
        AiKeyActivateBtn.IsEnabled = SelectedAiKey is { IsActive: false };
    }

    /// <summary>
    /// After adding, the new key becomes active if the user had no active key, and it is selected
    /// in the refreshed list.
    /// </summary>
    void AiKeyAdd_Click(object sender, RoutedEventArgs e)
    {
        AiKeyDialog dialog = new(null) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result == null)
            return;

        try
        {
            AiKey saved = _db.UpsertAiKey(CurrentUserId, dialog.Result, dialog.PlainKey);
            if (!_db.HasActiveAiKey(CurrentUserId))
                _db.SetActiveAiKey(CurrentUserId, saved.Id);
            RefreshAiKeys(saved.Id);
        }
        catch (Exception ex)
        {
            // Save errors are shown as warnings and the list is left as it was.
            AppDialog.Show(ex.Message, LocalizationService.T("AI assistant"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Edits the selected key and keeps it selected after the list reloads.
    /// </summary>
    void AiKeyEdit_Click(object sender, RoutedEventArgs e)
    {
        AiKey? selected = SelectedAiKey;
        if (selected == null)
            return;

        AiKeyDialog dialog = new(selected) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result == null)
            return;

        try
        {
            _db.UpsertAiKey(CurrentUserId, dialog.Result, dialog.PlainKey);
            RefreshAiKeys(selected.Id);
        }
        catch (Exception ex)
        {
            AppDialog.Show(ex.Message, LocalizationService.T("AI assistant"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
