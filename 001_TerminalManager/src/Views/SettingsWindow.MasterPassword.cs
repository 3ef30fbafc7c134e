using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>One row was clicked inside the AI-keys list (fired by its inner button).
        /// Select it, so "the selected key" only ever means the key the user actually chose,
        /// then run the normal Activate button with its usual checks. A click that is not on
        /// a row (empty list, between rows) does nothing.</summary>
        private void AiKeyRow_Activate(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not AiKey key) return;
            AiKeysList.SelectedItem = key;
            AiKeyActivate_Click(sender, e);
        }

        public string? NewDatabasePath { get; private set; }
        public bool DatabaseChanged { get; private set; }
        public bool KeepVaultForSignIn { get; private set; }
        public bool CloudDatabaseChanged { get; private set; }
        public bool VaultStateChanged { get; private set; }
        public bool ConnectionsChanged { get; private set; }

        /// <summary>
        /// PAM gateway mode: hide every tab and section whose content is app-wide (security,
        /// databases, remote access, the AI key) rather than disabling the window.
        /// </summary>
        private void ApplyPamSettings(AppSettings settings)
        {
            if (!settings.IsPamGatewayMode) return;
            SecurityTab.Visibility = Visibility.Collapsed;
            DataTab.Visibility = Visibility.Collapsed;
            AiTab.Visibility = Visibility.Collapsed;
            RdpTab.Visibility = Visibility.Collapsed;
            VncTab.Visibility = Visibility.Collapsed;
            WinRmTab.Visibility = Visibility.Collapsed;
            ArdTab.Visibility = Visibility.Collapsed;
            // A gateway user cannot switch databases either, so the whole
            // "Database mode" heading group goes too, not just the picker.
            DatabaseModeHeading.Visibility = Visibility.Collapsed;
            DatabaseModeSection.Visibility = Visibility.Collapsed;
            SshSecurityHeader.Visibility = Visibility.Collapsed;
            SshTrustCard.Visibility = Visibility.Collapsed;
            SftpAutoOpenRow.Visibility = Visibility.Collapsed;
            SftpFollowCwdRow.Visibility = Visibility.Collapsed;
            StartupHeading.Visibility = Visibility.Collapsed;
            StartupCard.Visibility = Visibility.Collapsed;
            ProblemReportsTitle.Visibility = Visibility.Collapsed;
            ProblemReportsCard.Visibility = Visibility.Collapsed;
            LogSessionRow.Visibility = Visibility.Collapsed;
            DatabaseModeAdminHint.Visibility = Visibility.Collapsed;

            // Same treatment for Snippets: collapse the heading, the hint line and the card.
            SnippetsSettingsTitle.Visibility = Visibility.Collapsed;
            SnippetsSettingsHint.Visibility = Visibility.Collapsed;
            SnippetsSettingsCard.Visibility = Visibility.Collapsed;
        }

        private void ApplyCloudProviderBadge(string provider)
        {
            // Maps each sign-in provider key to its badge. The comparison is exact and
            // case-sensitive, so a provider string must match these keys exactly or no badge
            // lights up.
            var providerBadges = new System.Collections.Generic.Dictionary<string, System.Windows.Controls.Border>
            {
                ["google"] = BraromexCloudGoogleBadge,
                ["microsoft"] = BraromexCloudMicrosoftBadge,
                ["apple"] = BraromexCloudAppleBadge,
                ["github"] = BraromexCloudGitHubBadge,
            };
            // Exactly one provider badge stays visible, and only when the provider matches a key.
            // Any other value, including an empty one, leaves all four collapsed.
            foreach (var (key, badge) in providerBadges)
                badge.Visibility = key == provider ? Visibility.Visible : Visibility.Collapsed;
            // The password badge is the fallback. It shows for any provider not in the map, so an
            // unknown or empty provider still shows one badge rather than none.
            BraromexCloudPasswordBadge.Visibility = providerBadges.ContainsKey(provider)
                ? Visibility.Collapsed : Visibility.Visible;
            // The account card refreshes together with the badge.
            _cloudProviderName = ProviderName(provider);
            RefreshAccountDetail();
        }

        private async Task RefreshCloudProviderAsync()
        {
            // Background revalidation of the cached sign-in method: ask the server once and
            // re-tint the badge with the effective provider.
            var s = SettingsService.Load();
            // The token and the mode are read from a fresh settings load, not from window state,
            // so the check reflects what is saved now.
            string? token = s.GetBraromexCloudApiToken();
            // There is nothing to ask the server about unless the database is in cloud mode and a
            // token exists.
            if (s.DatabaseMode != "BURSUcloud" || string.IsNullOrWhiteSpace(token)) return;
            // The server call is skipped when the cached provider is already final. This keeps the
            // request to the cases that need it.
            if (!CloudSessionProvider.NeedsServerLookup(s.BraromexCloudAuthProvider)) return;
            try
            {
                var account = new BraromexCloudAccountClient(s.BraromexCloudPortalUrl, token);
                // The cached value is kept next to the server answer so that Effective can choose
                // between them. The server value does not simply overwrite it.
                string cached = s.BraromexCloudAuthProvider;
                string serverValue = await account.GetAuthProviderAsync();
                string provider = CloudSessionProvider.Effective(cached, serverValue);
                ApplyCloudProviderBadge(provider);
                // This runs inside the Update callback against the settings as they are at write
                // time. The lookup check is repeated there, so a provider set elsewhere since the
                // load is not overwritten.
                SettingsService.Update(s =>
                {
                    // Persist only if the stored value still needs a server lookup.
                    if (CloudSessionProvider.NeedsServerLookup(s.BraromexCloudAuthProvider))
                        s.BraromexCloudAuthProvider = provider;
                });
            }
            catch { }
        }

        private async Task AutoLoadBraromexCloudDatabasesAsync()
        {
            try
            {
                await RefreshBraromexCloudDatabasesAsync();
                // An empty hint clears an earlier "not found" or error message once databases do
                // load.
                BraromexCloudDatabaseHint.Text = BraromexCloudDatabaseBox.Items.Count == 0
                    ? TerminalManager.Localization.LocalizationService.T("No BURSUcloud databases were found for this account.")
                    : "";
            }
            catch (Exception ex)
            {
                // A load error becomes hint text instead of a dialog, so opening settings never
                // blocks on the cloud.
                BraromexCloudDatabaseHint.Text = TerminalManager.Localization.LocalizationService.T("Could not load your databases: {0}", new object[] { ex.Message });
            }
        }

        private bool VaultEnabledForCurrentDb()
        {
            // An error reading the vault state is treated as "vault off". Every caller then shows
            // the off state instead of failing.
            try { return VaultService.IsEnabledFor(_db); } catch { return false; }
        }

        public void SelectSecurityTab()
        {
            // In gateway mode these tabs are collapsed. Selecting them is skipped so a hidden tab
            // can never be opened from outside.
            if (SecurityTab.Visibility == Visibility.Visible)
                SettingsTabs.SelectedItem = SecurityTab;
        }

        public void SelectAiTab()
        {
            if (AiTab.Visibility == Visibility.Visible)
                SettingsTabs.SelectedItem = AiTab;
        }

        private void RefreshMasterPwdStatus()
        {
            bool enabled  = VaultEnabledForCurrentDb();
            bool unlocked = VaultService.IsUnlocked;
            // "Locked" means the vault is on but not unlocked. An off vault is never locked, so
            // the unlock panel stays hidden for it.
            bool locked   = enabled && !unlocked;
            bool isAdmin  = AuthService.CurrentUser?.IsAdmin ?? false;

            MasterPwdStatus.Text = !enabled
                ? TerminalManager.Localization.LocalizationService.T("Master password: off")
                : unlocked ? TerminalManager.Localization.LocalizationService.T("Master password: unlocked")
                           : TerminalManager.Localization.LocalizationService.T("Master password: locked");

            // The badge pulls its colour from the shared state palette: grey when off, amber
            // while locked, green once unlocked.
            string pillBg, pillFg;
            // These are resource keys, not brushes. SetResourceReference re-resolves them when the
            // theme changes, so the pill follows a theme switch without a refresh.
            if (!enabled)       { pillBg = "Brush.Hover";          pillFg = "Brush.TextMuted"; }
            else if (!unlocked) { pillBg = "Brush.WarningTonalBg"; pillFg = "Brush.WarningTonalFg"; }
            else                { pillBg = "Brush.SuccessTonalBg"; pillFg = "Brush.Success"; }
            MasterPwdPill.SetResourceReference(Border.BackgroundProperty, pillBg);
            MasterPwdStatus.SetResourceReference(TextBlock.ForegroundProperty, pillFg);

            // The description has four cases: cloud with the vault on, cloud with it off, shared,
            // and local with it on or off. IsBraromexCloud is tested before IsCloud, so the cloud
            // text wins for a database that is both.
            MasterPwdManageDesc.Text = _db.IsBraromexCloud
                ? enabled
                    ? TerminalManager.Localization.LocalizationService.T("Cloud databases keep master-password vaults portable across your devices.")
                    : TerminalManager.Localization.LocalizationService.T("This cloud database has no master password yet. Set one to encrypt every stored password. It is created on this device - the server only ever receives encrypted data, never the password itself.")
                : _db.IsCloud
                    ? TerminalManager.Localization.LocalizationService.T("On a shared database the master password is required: every saved password is encrypted with it.")
                    : enabled
                    ? TerminalManager.Localization.LocalizationService.T("Every stored password is encrypted with the master password. If it is forgotten, the recovery key opens the database.")
                    : TerminalManager.Localization.LocalizationService.T("This database has no master password yet, so passwords are not saved in it - you type them each time you connect.");

            // The unlock panel only shows when there is actually something to unlock.
            UnlockVaultPanel.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            // The password box is cleared whenever the panel hides, for example after a successful
            // unlock or when the vault is off.
            if (!locked)
                UnlockPasswordBox.Clear();   // never leave a locked database's password lying in a control

            MasterPasswordRecovery.Apply(UnlockForgotLink, UnlockAskAdminText,
                MasterPasswordRecovery.OfferFor(AuthService.CurrentUser, _db.IsBraromexCloud));

            RefreshRecoveryKeyRow(enabled, isAdmin);

            // Set and Change never show together. Set shows only while the vault is off, and
            // Change only while it is on.
            MasterPwdBtn.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
            // Set can be visible but disabled. The user then sees the action exists but is not
            // theirs to take.
            MasterPwdBtn.IsEnabled  = MasterPasswordSetup.MaySet(AuthService.CurrentUser, _db.IsBraromexCloud);

            // The owner hint appears where the Set button would otherwise just be absent.
            bool offerHint = MasterPasswordSetup.OffersOwnerHint(
                AuthService.CurrentUser, _db.IsBraromexCloud, enabled);
            DatabaseOwnerHint.Text = TerminalManager.Localization.LocalizationService.T(MasterPasswordSetup.OwnerHintText(_db.IsBraromexCloud));
            DatabaseOwnerHint.Visibility = offerHint ? Visibility.Visible : Visibility.Collapsed;

            // The admin hint and the owner hint are mutually exclusive, so at most one explanation
            // appears below the buttons.
            DatabaseAdminHint.Visibility = isAdmin || offerHint
                ? Visibility.Collapsed : Visibility.Visible;

            ChangeMasterPwdBtn.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            ChangeMasterPwdBtn.IsEnabled  = MayChangeMasterPassword(isAdmin);
        }

        /// <summary>
        /// Whether the signed-in user may change the master password or recovery key. On a
        /// cloud database only its owner may; elsewhere the admin flag decides.
        /// </summary>
        private bool MayChangeMasterPassword(bool isAdmin)
        {
            // Outside cloud databases, the admin flag passed in decides.
            if (!_db.IsBraromexCloud) return isAdmin;     // see the comment above
            // On a cloud database the admin flag is ignored, and ownership, through MaySet,
            // decides instead.
            return MasterPasswordSetup.MaySet(AuthService.CurrentUser, cloud: true);
        }

        /// <summary>
        /// The recovery-key row shows while the vault is on; on a cloud database only to the
        /// user who may change the master password. Only that user may issue a new key.
        /// </summary>
        private void RefreshRecoveryKeyRow(bool vaultOn, bool isAdmin)
        {
            bool owner = MayChangeMasterPassword(isAdmin);
            bool show = vaultOn && (!_db.IsBraromexCloud || owner);

            // A default status is kept if reading fails. The row then still renders, and Available
            // is false on it, so the button stays disabled.
            VaultService.RecoveryKeyStatus status = default;
            if (show)
                try { status = VaultService.RecoveryKeyState(_db); }
                catch (Exception ex)
                {
                    AppLog.Write("vault", "the recovery key's state could not be read: " + ex.Message);
                }

            RecoveryKeyPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // When the row is hidden, the status text and button are left as they are. They are
            // never visible in that state.
            if (!show) return;

            RecoveryKeyStatus.Text = MasterPasswordRecovery.RowText(status);
            // A new key needs both permission and a usable status. Owner alone is not enough.
            RecoveryKeyBtn.IsEnabled = owner && status.Available;
        }

        private bool EnsureMayChangeMasterPassword()
        {
            if (!_db.IsBraromexCloud) return EnsureAdmin();
            // isAdmin is false here on purpose. On a cloud database only ownership counts, so
            // admin rights cannot grant this.
            if (MayChangeMasterPassword(isAdmin: false)) return true;

            AppDialog.Show(
                TerminalManager.Localization.LocalizationService.T("Only the owner of this database can change its master password or recovery key."),
                TerminalManager.Localization.LocalizationService.T("Permission denied"), MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        private void RecoveryKey_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureMayChangeMasterPassword()) return;

            // The vault may have been turned off since the window was drawn. Refreshing shows the
            // real state instead of issuing a key for nothing.
            if (!VaultEnabledForCurrentDb())
            {
                RefreshMasterPwdStatus();
                return;
            }

            string? issued = null;
            // The callback captures the issued key so it can be shown after the issue window
            // closes successfully.
            var dlg = MasterPasswordRecovery.IssueWindow(_db, key => issued = key);
            dlg.Owner = this;
            // A cancelled issue shows nothing and leaves the status untouched.
            if (dlg.ShowDialog() != true) return;

            RecoveryKeyDialog.ShowFor(this, issued, _db);
            RefreshMasterPwdStatus();
        }

        private void UnlockForgot_Click(object sender, RoutedEventArgs e)
        {
            // Recovery can unlock or re-key the vault, so both the status and the "remember" panel
            // are recomputed afterwards.
            if (!MasterPasswordRecovery.Run(this, _db)) return;
            VaultStateChanged = true;
            RefreshMasterPwdStatus();
            RefreshRememberMasterState();
        }

        private void UnlockPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            UnlockPasswordPlaceholder.Visibility = UnlockPasswordBox.Password.Length == 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UnlockPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Enter is marked handled so it does not also reach a default button. Then it acts
            // like clicking Unlock.
            e.Handled = true;
            UnlockVault_Click(sender, e);
        }

        private void UnlockVault_Click(object sender, RoutedEventArgs e)
        {
            string password = UnlockPasswordBox.Password;
            // An empty password never reaches the vault, so it neither counts as a wrong attempt
            // nor triggers the throttle.
            if (string.IsNullOrEmpty(password))
            {
                UnlockPasswordBox.Focus();
                return;
            }

            bool unlocked;
            try
            {
                // remember is false: unlocking here never opts this computer in. That is done
                // separately through the Remember button.
                unlocked = VaultService.Unlock(_db, password, rememberOnThisComputer: false);
                if (!unlocked)
                {
                    // Too many wrong attempts: say how long to wait instead of "incorrect".
                    int waitSeconds = VaultService.UnlockThrottleSeconds(_db);
                    // A wait of zero means the attempt was just wrong. It falls through to the
                    // generic "incorrect" message below.
                    if (waitSeconds > 0)
                    {
                        AppDialog.Show(
                            TerminalManager.Localization.LocalizationService.N("Too many attempts. Try again in {0} second.|Too many attempts. Try again in {0} seconds.", waitSeconds),
                            TerminalManager.Localization.LocalizationService.T("Unlock vault"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        // While throttled the box is not cleared or reselected, so the user can
                        // retry the same entry once the wait ends.
                        return;
                    }
                }
            }
            catch (VaultKdfUnsupportedException ex)
            {
                AppDialog.Show(ex.Message, TerminalManager.Localization.LocalizationService.T("Unlock vault"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!unlocked)
            {
                AppDialog.Show(TerminalManager.Localization.LocalizationService.T("Incorrect master password."),
                    TerminalManager.Localization.LocalizationService.T("Unlock vault"), MessageBoxButton.OK, MessageBoxImage.Warning);
                UnlockPasswordBox.SelectAll();
                UnlockPasswordBox.Focus();
                return;
            }

            // A successful typed unlock ends the lockout sequence before the state is refreshed;
            // this unlock never remembers, so a key a person's lock left on disk is erased.
            VaultPersonLock.End(rememberUnticked: true);
            VaultStateChanged = true;
            RefreshMasterPwdStatus();
            RefreshRememberMasterState();
        }

        private void ResetEngineChoice_Click(object sender, RoutedEventArgs e)
        {
            int cleared = 0;
            int skipped = 0;
            try
            {
                // The counters are passed by ref so that partial progress stays visible to the
                // catch block if a later row fails.
                ForgetEngineChoices(_db, _canEditRow, ref cleared, ref skipped);
                // Connections are flagged as changed only when a row was actually written. Skipped
                // rows alone do not cause a reload.
                if (cleared > 0) ConnectionsChanged = true;
            }
            catch (Exception ex)
            {
                // Rows cleared before the failure stay cleared, so the list still reloads.
                if (cleared > 0) ConnectionsChanged = true;
                AppLog.Write("rdp", $"reset engine choice: stopped after {cleared} connection(s): {ex.Message}");
                AppDialog.Show(
                    TerminalManager.Localization.LocalizationService.T("Could not clear every connection: {0}\n\n{1} were cleared.", new object[] { ex.Message, cleared }),
                    TerminalManager.Localization.LocalizationService.T("Settings"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string message = cleared == 0
                ? TerminalManager.Localization.LocalizationService.T("No connection had a remembered RDP engine, so the chooser already appears for each one.")
                : TerminalManager.Localization.LocalizationService.N("Cleared the remembered RDP engine on {0} connection. The chooser will appear again for it.|Cleared the remembered RDP engine on {0} connections. The chooser will appear again for each of them.", cleared);
            // The skipped count is appended to either message, including the "nothing to clear"
            // one. Rows the user cannot edit are reported, not hidden.
            if (skipped > 0)
                message += Environment.NewLine + Environment.NewLine
                    + TerminalManager.Localization.LocalizationService.T("{0} left unchanged — no edit access.", new object[] { skipped });
            AppDialog.Show(message,
                TerminalManager.Localization.LocalizationService.T("Settings"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Clears the remembered RDP engine on every RDP connection the user may edit, counting
        /// the cleared rows and the ones skipped for lack of edit access.
        /// </summary>
        internal static void ForgetEngineChoices(DatabaseService db, Func<Client, bool> canEditRow,
                                                 ref int cleared, ref int skipped)
        {
            foreach (var client in db.GetAll())
            {
                // Only RDP rows are touched. The type match ignores case, so "RDP" and "rdp" both
                // count.
                if (!string.Equals(client.Type, "rdp", StringComparison.OrdinalIgnoreCase)) continue;
                // Rows with no RDP settings, or with no remembered choice, are neither cleared nor
                // counted as skipped.
                if (client.Rdp is not { EngineChoiceMade: true }) continue;

                // Edit access is checked only for rows that would actually change. Rows without a
                // remembered choice never count as skipped.
                if (!canEditRow(client))
                {
                    skipped++;
                    continue;
                }
                client.Rdp.EngineChoiceMade = false;
                // Each row is saved one at a time. An exception part way through leaves the
                // earlier rows saved and cleared already counted.
                db.Update(client, false);
                cleared++;
            }
        }

        private void OnVaultCreated(DatabaseService db)
        {
            // This can be raised from another thread, so the work is posted to the UI thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The event can arrive after the window has closed. Touching its controls then is
                // skipped.
                if (!IsLoaded) return;
                VaultStateChanged = true;
                RefreshMasterPwdStatus();
                RefreshRememberMasterState();
            }));
        }

        private void SetMasterPwd_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureMaySetMasterPassword()) return;

            if (VaultEnabledForCurrentDb())
            {
                // The button is hidden while the vault is on, so a stale click can still get
                // here - handle it as "nothing to set" and refresh from what is there now.
                RefreshMasterPwdStatus();
                return;
            }
            // VaultStateChanged is set only when setup completes. The status is refreshed either
            // way, because a cancel may still follow a partial change.
            if (MasterPasswordSetup.Run(this, _db))
                VaultStateChanged = true;
            RefreshMasterPwdStatus();
            RefreshRememberMasterState();
        }

        /// <summary>
        /// On a cloud database only its owner may set the master password; on a local
        /// database the admin check decides.
        /// </summary>
        private bool EnsureMaySetMasterPassword()
        {
            if (!_db.IsBraromexCloud) return EnsureAdmin();

            if (MasterPasswordSetup.MaySet(AuthService.CurrentUser, cloud: true)) return true;

            AppDialog.Show(
                TerminalManager.Localization.LocalizationService.T("Only the owner of this database can set the master password. Ask the owner to set it."),
                TerminalManager.Localization.LocalizationService.T("Permission denied"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// Changing the password re-keys the database, so it is refused while changes are
        /// still waiting to sync. Refused before the prompts so nobody types a new password
        /// into a change that is about to be thrown away.
        /// </summary>
        private void ChangeMasterPwd_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureMayChangeMasterPassword()) return;
            // A stale click after the vault was turned off does nothing.
            if (!VaultEnabledForCurrentDb()) return;

            // The sync check comes before any prompt, so a refusal costs the user no typing.
            try { VaultService.AssertNothingWaitingToSync(_db); }
            catch (InvalidOperationException ex)
            {
                AppDialog.Show(ex.Message, TerminalManager.Localization.LocalizationService.T("Change Master Password"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Step 1: verify the current master password.
            var verify = new DatabasePasswordDialog(
                TerminalManager.Localization.LocalizationService.T("Enter master password"),
                TerminalManager.Localization.LocalizationService.T("Enter your current master password to continue."),
                TerminalManager.Localization.LocalizationService.T("Continue")) { Owner = this };
            if (verify.ShowDialog() != true) return;
            string current;
            // The current password is checked before the new one is asked for. A wrong or
            // unsupported current password stops the change with nothing re-keyed.
            try { current = verify.Password; bool ok = VaultService.VerifyMasterPassword(_db, current); if (!ok) { AppDialog.Show(TerminalManager.Localization.LocalizationService.T("Current master password is incorrect."), TerminalManager.Localization.LocalizationService.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error); return; } }
            catch (VaultKdfUnsupportedException ex) { AppDialog.Show(ex.Message, TerminalManager.Localization.LocalizationService.T("Error"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Step 2: collect new password and recovery option.
            var change = new ChangePasswordDialog(MasterPasswordSetup.Subtitle(_db.IsBraromexCloud), 12)
                { Owner = this, Title = TerminalManager.Localization.LocalizationService.T("Change Master Password") };
            if (change.ShowDialog() != true) return;

            try
            {
                string newPassword = change.NewPassword;
                // The re-key runs behind a wait overlay.
                var issued = SecretMoveFlow.RekeyBehindWait(this, _db,
                    TerminalManager.Localization.LocalizationService.T(
                        "Change Master Password"),
                    () => VaultService.ChangeMasterPassword(_db, current, newPassword));
                VaultStateChanged = true;
                // Show the newly issued recovery key.
                RecoveryKeyDialog.ShowFor(this, issued, _db);
                AppDialog.Show(TerminalManager.Localization.LocalizationService.T("Master password changed."),
                    TerminalManager.Localization.LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (DeadAiKeyKeptException) { /* advised in its dialog */ }
            catch (Exception ex) { AppDialog.Show(TerminalManager.Localization.LocalizationService.T("Could not change master password: {0}", new object[] { TerminalManager.Localization.LocalizationService.T(ex.Message) }),
                TerminalManager.Localization.LocalizationService.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error); }
            // These run after success, failure and the handled exception alike, so the panel
            // reflects what the re-key actually left behind.
            RefreshMasterPwdStatus();
            RefreshRememberMasterState();
        }

        /// <summary>
        /// Recomputes "remember on this computer" from the vault's own state, independently from
        /// the unlock panel (which is about getting in, not about staying in).
        /// </summary>
        private void RefreshRememberMasterState()
            => RefreshRememberMasterState(VaultEnabledForCurrentDb());

        /// <param name="vaultEnabled">Whether the vault is on for this window's database.</param>
        private void RefreshRememberMasterState(bool vaultEnabled)
        {
            // The remember panel depends only on whether the vault is on, not on lock state. A
            // locked vault still shows it, so "Forget" stays reachable.
            RememberMasterPanel.Visibility = vaultEnabled ? Visibility.Visible : Visibility.Collapsed;
            if (!vaultEnabled) return;

            bool remembered = VaultService.IsRememberedOnThisComputer;
            RememberMasterStatus.Text = remembered
                ? TerminalManager.Localization.LocalizationService.T("Saved on this computer - the master password is not asked at startup.")
                : TerminalManager.Localization.LocalizationService.T("The master password is asked every time the app starts.");
            RememberMasterBtn.Content = remembered
                ? TerminalManager.Localization.LocalizationService.T("Update remembered key...")
                : TerminalManager.Localization.LocalizationService.T("Remember master password...");

            // Saving needs the key in memory, so Remember is disabled while locked. The click
            // handler still covers locked vaults if the button is reached.
            RememberMasterBtn.IsEnabled = VaultService.IsUnlocked;
            // Forget is enabled only while something is actually saved.
            ForgetMasterBtn.IsEnabled   = remembered;
        }

        private void RememberMaster_Click(object sender, RoutedEventArgs e)
        {
            // The panel is hidden while the vault is off, so a stale click can still get here.
            // Say so rather than walking the user through a password prompt that has nothing
            // to check it against.
            if (!VaultEnabledForCurrentDb())
            {
                AppDialog.Show(
                    TerminalManager.Localization.LocalizationService.T("This database has no master password to remember."),
                    TerminalManager.Localization.LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshRememberMasterState(false);
                return;
            }

            if (VaultService.IsUnlocked)
            {
                // The usual case: already unlocked, just opt this computer in. No password is
                // asked again—the key already in memory is the one that gets saved.
                if (!VaultService.RememberCurrentKey())
                {
                    AppDialog.Show(TerminalManager.Localization.LocalizationService.T("Could not save the master password on this computer."),
                        TerminalManager.Localization.LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                VaultStateChanged = true;
            }
            else
            {
                var dlg = new DatabasePasswordDialog(
                    TerminalManager.Localization.LocalizationService.T("Remember master password"),
                    TerminalManager.Localization.LocalizationService.T("Enter the master password to save it on this computer."),
                    TerminalManager.Localization.LocalizationService.T("Save")) { Owner = this };
                if (dlg.ShowDialog() != true) return;

                bool unlocked;
                // remember is false here as well. Saving goes through RememberCurrentKey below, so
                // a save failure is reported separately from a wrong password.
                try { unlocked = VaultService.Unlock(_db, dlg.Password, rememberOnThisComputer: false); }
                catch (VaultKdfUnsupportedException ex)
                {
                    AppDialog.Show(ex.Message, TerminalManager.Localization.LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!unlocked)
                {
                    AppDialog.Show(TerminalManager.Localization.LocalizationService.T("Incorrect master password."),
                        TerminalManager.Localization.LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A successful typed unlock ends the lockout sequence on this machine.
                // Then remember.
                VaultPersonLock.End(rememberUnticked: false);
                // The vault is now unlocked even if the save below fails, so the state is flagged
                // as changed before the save is tried.
                VaultStateChanged = true;

                // Encrypt with exactly what was just verified. Nothing is asked a second time,
                // so there is nothing left to enter incorrectly.
                if (!VaultService.RememberCurrentKey(_db))
                {
                    AppDialog.Show(TerminalManager.Localization.LocalizationService.T("Could not save the master password on this computer."),
                        TerminalManager.Localization.LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The vault stays unlocked after a failed save. The status is refreshed so the
                    // pill shows it.
                    RefreshMasterPwdStatus();
                    RefreshRememberMasterState();
                    return;
                }
            }

            AppDialog.Show(TerminalManager.Localization.LocalizationService.T("The unlocked vault key was saved on this computer."),
                TerminalManager.Localization.LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshMasterPwdStatus();
            RefreshRememberMasterState();
        }

        private void ForgetMaster_Click(object sender, RoutedEventArgs e)
        {
            // TryNotice reports a failed write itself. The panel is still refreshed so its buttons
            // match whatever was left on disk.
            if (!SettingsWriteFailures.TryNotice(VaultService.Forget, "Security"))
            {
                RefreshRememberMasterState();
                return;
            }
            AppDialog.Show(
                TerminalManager.Localization.LocalizationService.T("This computer will ask for the master password again next time."),
                TerminalManager.Localization.LocalizationService.T("Security"), MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshRememberMasterState();
        }

        private void SelectThemeItem(string mode)
        {
            foreach (ComboBoxItem item in ThemeBox.Items)
            {
                if (item.Tag as string == mode) { ThemeBox.SelectedItem = item; return; }
            }
            // An unknown mode falls back to the first item instead of leaving nothing selected.
            ThemeBox.SelectedIndex = 0;
        }

        /// <summary>
        /// "System" is used when nothing is selected or the item has no tag.
        /// </summary>
        private string SelectedTheme() => (ThemeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "System";

        private void SelectLanguageItem(string code)
        {
            // Lazily build the list on first use.
            if (LanguageBox.Items.Count == 0)
            {
                // The language list is built once. Later calls only reselect.
                foreach (var lang in TerminalManager.Localization.UiLanguages.All)
                {
                    LanguageBox.Items.Add(new System.Windows.Controls.ComboBoxItem
                    {
                        Content = lang.DisplayName, Tag = lang.Code
                    });
                }
            }

            foreach (ComboBoxItem item in LanguageBox.Items)
            {
                // Language codes are matched exactly, unlike the host-key policy below, which
                // ignores case.
                if (item.Tag as string == code) { LanguageBox.SelectedItem = item; return; }
            }
            // An unknown code selects the first language. SelectedLanguage then returns that
            // item's tag rather than "en".
            LanguageBox.SelectedIndex = 0;
        }

        private string SelectedLanguage() => (LanguageBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "en";

        private void SelectHostKeyPolicy(string policy)
        {
            foreach (ComboBoxItem item in HostKeyPolicyBox.Items)
            {
                // The host-key policy is matched without regard to case, so stored values with
                // different casing still select their item.
                if (string.Equals(item.Tag as string, policy, StringComparison.OrdinalIgnoreCase)) { HostKeyPolicyBox.SelectedItem = item; return; }
            }
            HostKeyPolicyBox.SelectedIndex = 0;
        }

        private void SelectTlsPolicy(string policy) => SelectPolicy(TlsPolicyBox, policy);
    }
}
