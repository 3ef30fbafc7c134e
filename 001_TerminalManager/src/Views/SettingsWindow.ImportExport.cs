using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    public partial class SettingsWindow : System.Windows.Window
    {
        /// <summary>
        /// Picks the policy entry whose Tag matches, falling back to the
        /// first item.
        /// </summary>
        private static void SelectPolicy(System.Windows.Controls.ComboBox box, string policy)
        {
            // A null policy becomes an empty string, which matches only an item whose Tag is
            // empty; otherwise the first item is selected.
            policy = policy?.Trim() ?? "";
            foreach (ComboBoxItem item in box.Items)
            {
                if (string.Equals(item.Tag as string, policy, StringComparison.OrdinalIgnoreCase))
                {
                    box.SelectedItem = item;
                    return;
                }
            }
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Stored bitrate -> the textbox. A value without a usable cap shows
        /// the 20 Mbps default.
        /// </summary>
        private static string ArdBitrateText(double? stored)
            => ArdOptions.NormalizeMaxBitrateMbps(stored)
                .GetValueOrDefault(20d)
                .ToString("0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Greys out the bitrate entry with its checkbox. The value stays
        /// in the box while it's off, so flipping the box back on restores
        /// it without anyone retyping a cap.
        /// </summary>
        private void ArdBitrateCheck_Changed(object sender, RoutedEventArgs e) => ShowArdBitrateState();

        private void ShowArdBitrateState()
        {
            // Called from a checkbox event that can fire while the window is still being built,
            // before the bitrate fields exist.
            if (ArdBitrateFields == null) return;
            var on = ArdBitrateCheck.IsChecked == true;
            ArdBitrateFields.IsEnabled = on;
            ArdBitrateFields.Opacity = on ? 1.0 : 0.45;
        }

        private static string TagOfCombo(System.Windows.Controls.ComboBox box)
            => (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

        private void PopulateClipboardClear(int current)
        {
            ClipboardClearCombo.Items.Clear();
            var selected = 0;
            for (int i = 0; i < ClipboardClearChoices.Length; i++)
            {
                var seconds = ClipboardClearChoices[i];
                ClipboardClearCombo.Items.Add(new ComboBoxItem
                {
                    Content = seconds == 0
                        ? LocalizationService.T("Never (keep it in the clipboard)")
                        : LocalizationService.N("{0} second|{0} seconds", seconds),
                    Tag = seconds.ToString(CultureInfo.InvariantCulture)
                });
                if (seconds == current) selected = i;
            }
            // A stored value not in the list, such as a hand-edited number, falls back to the 20
            // second entry instead of silently selecting "Never" at index 0.
            if (!ClipboardClearChoices.Contains(current))
                selected = Array.IndexOf(ClipboardClearChoices, 20);
            ClipboardClearCombo.SelectedIndex = selected;
        }

        private int SelectedClipboardClearSeconds()
        {
            var tag = (ClipboardClearCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            // A missing or unparsable tag gives 20 seconds, the same default
            // PopulateClipboardClear uses for unknown values.
            return int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n : 20;
        }

        /// <summary>
        /// Lists the font families installed on this machine. Common
        /// terminal fonts come at the top, then every other installed
        /// family alphabetically below so the user can still pick exotic ones.
        /// </summary>
        private void PopulateTerminalFonts()
        {
            var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fam in Fonts.SystemFontFamilies)
            {
                var nameText = fam.Source;
                if (!string.IsNullOrWhiteSpace(nameText)) installed.Add(nameText);
            }

            var curated = new List<string>();
            foreach (var c in new[] {
                "Cascadia Mono", "Cascadia Code", "Consolas", "JetBrains Mono",
                "JetBrains Mono NL", "Fira Code", "Fira Mono", "Source Code Pro",
                "Hack", "Inconsolata", "IBM Plex Mono", "Roboto Mono", "Ubuntu Mono",
                "DejaVu Sans Mono", "Courier New", "Lucida Console", "Cascadia Code PL",
                "Cascadia Mono PL"
            })
            {
                // Curated fonts that are not installed are left out, so the list never offers a
                // font that cannot be rendered.
                if (installed.Contains(c)) curated.Add(c);
            }

            // Installed families not already in the curated list follow it, sorted without regard
            // to case; the curated order itself is kept.
            foreach (var name in installed
                .Where(n => !curated.Any(c => string.Equals(c, n, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                if (!curated.Contains(name, StringComparer.OrdinalIgnoreCase)) curated.Add(name);
            }

            TermFontBox.Items.Clear();
            // The default label always comes first, even when no fonts are found.
            TermFontBox.Items.Add(DefaultFontLabel);
            foreach (var name in curated) TermFontBox.Items.Add(name);
        }

        private static void SelectComboByTag(System.Windows.Controls.ComboBox box, string tag)
        {
            foreach (ComboBoxItem c in box.Items)
            {
                if (string.Equals(c.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    box.SelectedItem = c;
                    return;
                }
            }
            // Unlike SelectPolicy, an unmatched tag keeps any current selection and falls back to
            // the first item only when nothing is selected.
            if (box.SelectedItem == null) box.SelectedIndex = 0;
        }

        /// <summary>
        /// Clears every remembered SSH host key, so each server has to be
        /// verified again on the next connection.
        /// </summary>
        private void ForgetKnownHosts_Click(object sender, RoutedEventArgs e)
        {
            if (AppDialog.Show(LocalizationService.T("Forget all remembered SSH host keys? You will be asked to verify each server again on the next connection."),
                    LocalizationService.T("Trusted hosts"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            KnownHostsService.ForgetAllSsh();
            // The trusted counts are refreshed before the confirmation appears, so the window
            // already shows the emptied store.
            RefreshTrustedCounts();
            AppDialog.Show(LocalizationService.T("All trusted SSH host keys have been forgotten."),
                LocalizationService.T("Trusted hosts"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Clears every remembered RDP certificate fingerprint, so the next
        /// RDP connect prompts the user to approve each host's certificate.
        /// </summary>
        private void ForgetRdpHosts_Click(object sender, RoutedEventArgs e)
        {
            if (AppDialog.Show(LocalizationService.T("Forget all remembered RDP certificates? You will be asked to verify each server again on the next connection."),
                    LocalizationService.T("Trusted certificates"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            KnownHostsService.ForgetAllRdp();
            RefreshTrustedCounts();
            AppDialog.Show(LocalizationService.T("All trusted RDP certificates have been forgotten."),
                LocalizationService.T("Trusted certificates"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Clears every remembered VNC cert fingerprint, so the next
        /// VNC+TLS connect prompts to approve each host's certificate.
        /// </summary>
        private void ForgetVncHosts_Click(object sender, RoutedEventArgs e)
        {
            if (AppDialog.Show(LocalizationService.T("Forget all remembered VNC certificates? You will be asked to verify each server again on the next connection."),
                    LocalizationService.T("Trusted certificates"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            KnownHostsService.ForgetAllVnc();
            RefreshTrustedCounts();
            AppDialog.Show(LocalizationService.T("All trusted VNC certificates have been forgotten."),
                LocalizationService.T("Trusted certificates"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Forgets every machine key accepted for ARD, so the next connection
        /// to each Mac is trusted afresh.
        /// </summary>
        private void ForgetArdHosts_Click(object sender, RoutedEventArgs e)
        {
            if (AppDialog.Show(LocalizationService.T("Forget all remembered Macs? Each one will ask to be trusted again on the next connection."),
                    LocalizationService.T("Trusted Macs"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            KnownHostsService.ForgetAllArd();
            RefreshTrustedCounts();
            AppDialog.Show(LocalizationService.T("All trusted Macs have been forgotten."),
                LocalizationService.T("Trusted Macs"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Forgets every machine key accepted for WinRM, so managing a
        /// server again asks before trusting it.
        /// </summary>
        private void ForgetWinRmHosts_Click(object sender, RoutedEventArgs e)
        {
            if (AppDialog.Show(LocalizationService.T("Forget all remembered WinRM certificates? You will be asked to verify each server again on the next connection."),
                    LocalizationService.T("Trusted certificates"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            KnownHostsService.ForgetAllWinRm();
            RefreshTrustedCounts();
            AppDialog.Show(LocalizationService.T("All trusted WinRM certificates have been forgotten."),
                LocalizationService.T("Trusted certificates"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Erases the browser's data directory. Closed web tabs defer the
        /// clear to their next start, so this works whether or not a
        /// browser is currently open.
        /// </summary>
        private async void ClearWebData_Click(object sender, RoutedEventArgs e)
        {
            if (AppDialog.Show(
                    LocalizationService.T("Clear the browsing data of all web tabs? You will be signed out of the websites you use in them."),
                    LocalizationService.T("Web browser"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            ClearWebDataBtn.IsEnabled = false;
            // The button is re-enabled in finally, so a failed clear does not leave it disabled.
            try { await WebBrowserData.ClearAllAsync(); }
            finally { ClearWebDataBtn.IsEnabled = true; }
            AppDialog.Show(LocalizationService.T("Browsing data cleared. Web tabs that are closed now are cleared when they open."),
                LocalizationService.T("Web browser"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ForgetWebPermissions_Click(object sender, RoutedEventArgs e)
        {
            if (AppDialog.Show(
                    LocalizationService.T("Forget every answer given to websites about the camera, microphone, location, notifications and clipboard?"),
                    LocalizationService.T("Web browser"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            WebPermissionStore.ForgetAll();
            AppDialog.Show(LocalizationService.T("Site permissions forgotten. Websites will ask again."),
                LocalizationService.T("Web browser"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void ForgetWebCerts_Click(object sender, RoutedEventArgs e)
        {
            if (AppDialog.Show(
                    LocalizationService.T("Forget all certificates accepted for web connections? You will be asked to verify each site again."),
                    LocalizationService.T("Trusted certificates"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            WebCertPinService.ForgetAll();
            // Failures while clearing the browser's certificate exceptions are ignored; the pins
            // in WebCertPinService are already forgotten.
            try { await WebBrowserData.ForgetCertificateExceptionsAsync(); } catch { }
            AppDialog.Show(LocalizationService.T("Trusted web certificates forgotten."),
                LocalizationService.T("Trusted certificates"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Clears every remembered FTPS certificate fingerprint, so the next
        /// FTPS connect asks to approve each server's certificate afresh.
        /// </summary>
        private void ForgetFtpsHosts_Click(object sender, RoutedEventArgs e)
        {
            if (AppDialog.Show(LocalizationService.T("Forget all pinned FTPS certificates? You will be asked to verify each server again on the next connection."),
                    LocalizationService.T("Trusted certificates"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            KnownHostsService.ForgetAllFtps();
            RefreshTrustedCounts();
            AppDialog.Show(LocalizationService.T("All pinned FTPS certificates have been forgotten."),
                LocalizationService.T("Trusted certificates"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void SelectDatabaseMode(string mode)
        {
            foreach (ComboBoxItem item in DatabaseModeBox.Items)
            {
                // This comparison is exact and case-sensitive, unlike SelectComboByTag.
                if ((item.Tag as string) == mode)
                {
                    DatabaseModeBox.SelectedItem = item;
                    return;
                }
            }
            DatabaseModeBox.SelectedIndex = 0;
        }

        private string SelectedDatabaseMode()
            => (DatabaseModeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Local";

        private void DatabaseModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes raised while the window is still being built are ignored; panels
            // are updated once the stored mode has been selected.
            if (!IsLoaded) return;
            UpdateDatabaseModePanels();
        }

        private void UpdateDatabaseModePanels()
        {
            var mode = SelectedDatabaseMode();
            var isPostgreSql = mode == "PostgreSQL";
            var isBraromexCloud = mode == "BURSUcloud";
            var isPam = mode == "PamGateway";
            // Any mode tag other than the three named ones, including an empty tag, shows the
            // local panel.
            var isLocal = !(isPostgreSql || isBraromexCloud || isPam);
            LocalDatabasePanel.Visibility = isLocal ? Visibility.Visible : Visibility.Collapsed;
            PostgreSqlDatabasePanel.Visibility = isPostgreSql ? Visibility.Visible : Visibility.Collapsed;
            BraromexCloudDatabasePanel.Visibility = isBraromexCloud ? Visibility.Visible : Visibility.Collapsed;
            PamGatewayPanel.Visibility = isPam ? Visibility.Visible : Visibility.Collapsed;
            // The migrate panel follows the database in use when the window opened, not the mode
            // currently picked in the combo.
            MigrateDatabasePanel.Visibility = _usingLocalDatabase ? Visibility.Visible : Visibility.Collapsed;
            MigrateDatabaseSeparator.Visibility = _usingLocalDatabase ? Visibility.Visible : Visibility.Collapsed;
            // With nobody signed in, import, export and migrate are all disabled.
            ImportDatabaseBtn.IsEnabled = AuthService.CurrentUser?.IsAdmin ?? false;
            ExportDatabaseBtn.IsEnabled = AuthService.CurrentUser?.IsAdmin ?? false;
            MigrateDatabaseBtn.IsEnabled = AuthService.CurrentUser?.IsAdmin ?? false;
        }

        private void RdpEngineBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RdpGfxCheck == null) return; // fires while InitializeComponent builds the window
            UpdateRdpEngineFeatureState();
        }

        /// <summary>
        /// The per-channel checkboxes apply only to the native RenlaNia
        /// engine. With the Microsoft ActiveX engine selected they're greyed
        /// out and explain why, rather than being a set of switches that
        /// silently do nothing.
        /// </summary>
        private void UpdateRdpEngineFeatureState()
        {
            // An empty or unknown engine tag counts as native, so the channel checkboxes stay
            // enabled.
            var native = TagOfCombo(RdpEngineBox) != "activex";
            var explanation = native
                ? null
                : LocalizationService.T("Not used by the Microsoft RDP engine - applies only to the native RenlaNia engine.");
            // The tooltip is cleared to null for the native engine so the explanation disappears
            // when switching back.
            foreach (var box in new[] { RdpGfxCheck, RdpRemoteFxCheck, RdpSmartcardCheck })
            {
                box.IsEnabled = native;
                box.ToolTip = explanation;
            }
        }

        /// <summary>
        /// Checks the release feed right now, on explicit request.
        /// </summary>
        private async void CheckUpdatesNow_Click(object sender, RoutedEventArgs e)
        {
            CheckUpdatesNowBtn.IsEnabled = false;
            CheckUpdatesNowBtn.Content = LocalizationService.T("Checking...");
            UpdateCheckResult.Visibility = Visibility.Collapsed;
            // Earlier results, including any hyperlink, are removed before the new check starts.
            UpdateCheckResult.Inlines.Clear();
            try
            {
                var outcome = await UpdateService.CheckDetailedAsync(true);
                var info = outcome.Update;
                if (info == null)
                {
                    UpdateCheckResult.Text = outcome.Failed
                        ? LocalizationService.T("Could not check for updates. Try again later.")
                        : LocalizationService.T("You're on the latest version ({0}).",
                            UpdateService.CurrentVersion()?.ToString() ?? "");
                }
                else
                {
                    var link = new System.Windows.Documents.Hyperlink(
                        new System.Windows.Documents.Run(
                            LocalizationService.T("New version {0} - download", info.Version)));
                    // The answer is noted on the owning main window only if it is a MainWindow;
                    // otherwise it is skipped.
                    link.Click += (_, _) =>
                    {
                        new UpdateAvailableDialog(info) { Owner = this }.ShowDialog();
                        (Owner as MainWindow)?.NoteUpdateAnswered(info.Version);
                    };
                    UpdateCheckResult.Inlines.Add(link);
                }
                UpdateCheckResult.Visibility = Visibility.Visible;
            }
            finally
            {
                // The button and version line are restored in finally, so a check that throws
                // still leaves the window usable.
                CheckUpdatesNowBtn.Content = LocalizationService.T("Check now");
                CheckUpdatesNowBtn.IsEnabled = true;
                RefreshVersionLine();
            }
        }

        private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Fires during InitializeComponent while populating the box --
            // skip until the window is loaded so we don't preview a value
            // before the combo's actual selection has been set.
            if (!IsLoaded) return;
            ThemeManager.Apply(SelectedTheme());
        }

        private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded) return;
            LocalizationService.Instance.SetLanguage(SelectedLanguage(), applyOpenWindows: true);
            // "Never" and every second count is a translated label, so the
            // combo has to be rebuilt when the language changes or it keeps
            // showing the old one.
            PopulateClipboardClear(SelectedClipboardClearSeconds());
        }

        protected override void OnClosed(EventArgs e)
        {
            // If DialogResult is true the preview was accepted, otherwise
            // roll back to the values captured at open.
            if (!DialogResult.GetValueOrDefault())
                RevertPreview();
            base.OnClosed(e);
        }

        private void RevertPreview()
        {
            ThemeManager.Apply(_originalTheme);
            // The language is reset only if it actually changed, because resetting it refreshes
            // every open window.
            if (!LocalizationService.Instance.IsCurrent(_originalLanguage))
                LocalizationService.Instance.SetLanguage(_originalLanguage, applyOpenWindows: true);
        }

        /// <summary>
        /// Imports and exports of data are handed to the callbacks the
        /// window was given.
        /// </summary>
        private void ImportData_Click(object sender, RoutedEventArgs e)
            => _onImport();

        private void ExportData_Click(object sender, RoutedEventArgs e)
            => _onExport(ExportDataBtn);

        /// <summary>
        /// The database window's import: swaps which database file the app
        /// uses. Sessions live entirely in that file, so adopting a foreign
        /// one - including one that was exported from another computer - is
        /// the import.
        /// </summary>
        private void ImportDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdmin()) return;
            // Cloud databases take the snapshot route and are checked for admin rights a second
            // time, right before the replace.
            if (_db.IsCloud)
            {
                // A cloud database is replaced from one of its saved
                // versions rather than from a file.
                if (!EnsureAdminNow()) return;
                ImportDatabaseSnapshot_Click(sender, e);
                return;
            }
            // Local: adopt a database file that already exists on this computer.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = LocalizationService.T("Import database"),
                Filter = LocalizationService.T("SQLite database") + "|*.db|"
                    + LocalizationService.T("All files") + "|*.*",
                RestoreDirectory = true
            };
            if (dlg.ShowDialog() != true) return;
            // Checked after the file is chosen but before any confirmation, so a read-only
            // settings store stops the switch before the user is signed out.
            if (!SettingsAreWritable()) return;
            if (!ConfirmLeavingDatabase(
                    LocalizationService.T("Switch to this database?\n{0}\n\nYou'll be signed out and asked to sign in to it.", dlg.FileName),
                    LocalizationService.T("Import Database"))) return;

            // The rollback is created before any database is opened or settings written, so every
            // early return below still passes through the finally that disposes it.
            var rollback = new VaultSwitchRollback();
            try
            {
                // Before any write: the records and vault key wishes saved on
                // a refusal below could otherwise never be undone.
                rollback.Capture();
                DatabaseService importedDb;
                try { importedDb = DatabaseService.OpenFileForSetupDecision(dlg.FileName); }
                catch (Exception ex)
                {
                    AppDialog.Show(LocalizationService.T("Could not open database:\n{0}", ex.Message),
                        LocalizationService.T("Import Database"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                var remember = false;
                // Only a vault-protected file asks for its master password; an unprotected one
                // locks the current vault instead, so no unlocked key from the old database
                // carries over to the new one.
                if (VaultService.IsEnabledFor(importedDb))
                {
                    var unlock = new DatabasePasswordDialog(
                        LocalizationService.T("Import database"),
                        LocalizationService.T("Enter the master password for the database you are importing."),
                        LocalizationService.T("Import"),
                        requireConfirm: false, showRemember: false) { Owner = this };
                    if (!unlock.ShowDialog().GetValueOrDefault()) return;
                    remember = unlock.RememberOnThisComputer;
                    bool ok;
                    try { ok = VaultService.Unlock(importedDb, unlock.Password); }
                    catch (VaultKdfUnsupportedException ex)
                    {
                        AppDialog.Show(ex.Message, LocalizationService.T("Import Database"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    if (!ok)
                    {
                        // A failed unlock may be throttled; the wait is reported instead of
                        // "incorrect password" so the user knows retrying now will not help.
                        var throttle = VaultService.UnlockThrottleSeconds(importedDb);
                        if (throttle > 0)
                        {
                            AppDialog.Show(
                                LocalizationService.N(
                                    "Too many attempts. Try again in {0} second.|Too many attempts. Try again in {0} seconds.",
                                    throttle),
                                LocalizationService.T("Import Database"),
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                    }
                    // Reached only when the password was wrong and no throttle is active; the open
                    // database stays in use and nothing has been written yet.
                    if (!ok)
                    {
                        // Keep the open database - the import is simply not
                        // completed until the user has proved they own it.
                        AppDialog.Show(LocalizationService.T("Incorrect master password."),
                            LocalizationService.T("Import Database"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
                else VaultService.Lock();
                // Persist the new path so the next startup opens the
                // imported file; a failed write restores the captured state.
                if (!SettingsWrite.TryUpdate(settings =>
                {
                    settings.DatabaseMode = "Local";
                    settings.DatabasePath = dlg.FileName;
                    // The key and the path always describe the same file.
                    settings.RememberedVaultKey = null;
                    // The remember wish is recorded inside the same settings update as the new
                    // path, so both land or neither does.
                    VaultService.RecordSwitchRememberWish(
                        settings, remember, importedDb.DatabasePath,
                        _db.DatabasePath, AuthService.CurrentUser?.Username);
                }, "Settings", rollback.Restore))
                {
                    return;
                }
                // These results are read by the caller after the dialog closes; DialogResult true
                // also keeps OnClosed from reverting the theme and language preview.
                NewDatabasePath = dlg.FileName;
                KeepVaultForSignIn = remember;
                DatabaseChanged = true;
                DialogResult = true;
                Close();
            }
            finally { rollback?.Dispose(); }
        }

        /// <summary>
        /// Exports the current database under a master password of the
        /// user's choosing, so another computer can open it.
        /// </summary>
        private void ExportDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureAdmin()) return;
            // Admin rights are checked twice before the save dialog and once more after the
            // password dialog, since the session can end while either dialog is open.
            if (!EnsureAdminNow()) return;
            if (_db.IsCloud)
            {
                // The live cloud library is already central; export a
                // snapshot of it instead.
                ExportDatabaseSnapshot();
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = LocalizationService.T("Export portable database"),
                Filter = LocalizationService.T("SQLite database") + "|*.db",
                FileName = "data-export.db",
                RestoreDirectory = true
            };

            if (dlg.ShowDialog() != true) return;

            var password = new DatabasePasswordDialog(
                LocalizationService.T("Export database"),
                LocalizationService.T("Choose the master password that will protect the exported database."),
                LocalizationService.T("Export"),
                requireConfirm: true, showRemember: true) { Owner = this };
            // Cancelling the password dialog abandons the export; nothing has been written to the
            // chosen file yet.
            if (!password.ShowDialog().GetValueOrDefault()) return;

            // Checked once more after the dialog, for a session that ended
            // while it was open.
            if (!EnsureAdminNow()) return;

            try
            {
                // One transactional export means the portable database, its
                // FileVault state, and the exporter's remember setting agree.
                VaultService.ExportPortableCopy(
                    _db, dlg.FileName, password.Password, password.RememberOnThisComputer);
                AppDialog.Show(LocalizationService.T("Database exported. Use this master password when importing it on another computer."),
                    LocalizationService.T("Export Database"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The exception text is passed through translation as well, so known messages can
                // appear in the chosen language; unknown ones show as they are.
                AppDialog.Show(
                    LocalizationService.T("Could not export database:\n{0}",
                        LocalizationService.T(ex.Message)),
                    LocalizationService.T("Export Database"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
