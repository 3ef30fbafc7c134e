/*
 * Implements the settings window's save path. Save_Click loads the settings file, then validates
 * and applies the admin-only database and password-policy choices. It then copies every other
 * control into the same loaded object, and TrySave writes it once at the end. A database switch
 * has its own sequence: the user confirms leaving (with the open-session count and unsaved
 * editors), a rollback snapshot is captured, a PostgreSQL vault may be opened first, and legacy
 * master-password metadata is moved into the current database before the vault fields are cleared.
 * Only after a successful write does the window set DatabaseChanged, KeepVaultForSignIn,
 * CloudDatabaseChanged and NewDatabasePath for its caller and close. Handlers for AI keys,
 * snippets and Cancel sit alongside.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Globalization;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Controls;
using MenuItem = System.Windows.Controls.MenuItem;

namespace TerminalManager.Views;

public partial class SettingsWindow : Window
{
    private void AiKeyActivate_Click(object sender, RoutedEventArgs e)
    {
        // An already active key is left alone so no needless write happens; after activation the
        // list is refreshed with the activated key's id passed in.
        AiKey? key = SelectedAiKey;
        if (key == null || key.IsActive) return;
        _db.SetActiveAiKey(CurrentUserId, key.Id);
        RefreshAiKeys(key.Id);
    }

    private void AiKeyDelete_Click(object sender, RoutedEventArgs e)
    {
        AiKey? key = SelectedAiKey;
        if (key == null) return;
        // Any answer other than Yes leaves the key in place; after deletion the list is refreshed
        // with no id.
        if (AppDialog.Show(LocalizationService.T("Delete the key \"{0}\"?", key.DisplayLabel),
                LocalizationService.T("Confirm"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes) return;

        _db.DeleteAiKey(CurrentUserId, key.Id);
        RefreshAiKeys();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Every setting below is a write to settings.json, so it asks first.
        if (!SettingsAreWritable()) return;

        // The snapshot of what was read is handed to TrySave at the end together with the edited
        // settings.
        var s = SettingsService.Load(out string settingsLoadSnapshot);
        // A missing signed-in user counts as non-admin, which skips the whole database and
        // password block and leaves AiAutoRunReadOnly untouched.
        bool isAdmin = AuthService.CurrentUser?.IsAdmin ?? false;

        // Both flags are set only by OpenPostgreSqlVaultBeforeSwitch, so they stay false for Local
        // and BURSUcloud and for saves without a switch.
        bool keepVaultForSignIn = false;
        bool leftVaultOpen = false;
        // Capture is called only once a switch is confirmed, and Restore is called on the failures
        // below; the using disposes it whenever the method leaves.
        using var rollback = new VaultSwitchRollback();
        if (isAdmin)
        {
            string mode = SelectedDatabaseMode();
            string path = PathBox.Text.Trim();
            string? postgreSqlConnectionString = null;
            string cloudPortalUrl = BraromexCloudPortalUrlBox.Text.Trim();
            // Each mode has its own precondition, and a failure returns before anything is
            // written: Local needs a path, PostgreSQL needs a connection test that yields the
            // connection string, and BURSUcloud needs a stored API token.
            if (mode == "Local" && string.IsNullOrEmpty(path))
            {
                AppDialog.Show(LocalizationService.T("Please select a database path."), LocalizationService.T("Validation"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (mode == "PostgreSQL" && !TryPostgreSqlConnection(out postgreSqlConnectionString))
                return;
            if (mode == "BURSUcloud" && string.IsNullOrWhiteSpace(s.GetBraromexCloudApiToken()))
            {
                AppDialog.Show(LocalizationService.T("To use a BURSUcloud database, sign out and sign in to BURSUcloud on the login screen."),
                    LocalizationService.T("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the chosen mode's fields are overwritten, and the other modes keep their loaded
            // values. The cloud database id, label and handle change only when a pending cloud
            // database was picked.
            s.DatabaseMode = mode;
            if (mode == "PostgreSQL")
                s.SetPostgreSqlConnectionString(postgreSqlConnectionString!);
            else if (mode == "BURSUcloud")
            {
                s.BraromexCloudPortalUrl = cloudPortalUrl;
                if (_pendingCloudDatabase != null)
                {
                    s.BraromexCloudDatabaseId = _pendingCloudDatabase.Id;
                    s.BraromexCloudDatabaseLabel = _pendingCloudDatabase.Label;
                    s.BraromexCloudDatabaseHandle = _pendingCloudDatabase.LoginHandle;
                }
            }
            else
                s.DatabasePath = path;

            // Text that is not a number, or falls outside the floor and ceiling, aborts the entire
            // save; the fields already set on s are discarded because nothing has been written
            // yet.
            if (!int.TryParse(MinPasswordLengthBox.Text.Trim(), out var minimumPasswordLength) || minimumPasswordLength is < SettingsService.MinPasswordLengthFloor or > SettingsService.MinPasswordLengthCeiling)
            {
                AppDialog.Show(LocalizationService.T("Minimum password length must be between {0} and {1}.", SettingsService.MinPasswordLengthFloor, SettingsService.MinPasswordLengthCeiling), LocalizationService.T("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            s.MinimumPasswordLength = minimumPasswordLength;
            s.PasswordRequireLowercase = RequireLowercaseCheck.IsChecked == true;
            s.PasswordRequireUppercase = RequireUppercaseCheck.IsChecked == true;
            s.PasswordRequireDigit = RequireDigitCheck.IsChecked == true;
            s.PasswordRequireSpecial = RequireSpecialCheck.IsChecked == true;

            // A request to create a new local database counts as a change even when mode, path and
            // cloud id all match the original signature.
            DatabaseChanged = _createNewLocalDatabaseRequested || DatabaseSignature(s) != _originalDatabaseSignature;
            if (DatabaseChanged)
            {
                // The cloud wording leaves out the sign-out sentence; declining resets
                // DatabaseChanged so the caller sees no switch.
                if (!ConfirmLeavingDatabase(s.IsBraromexCloudMode
                        ? LocalizationService.T("Switch to this database?\n{0}", s.GetActiveDatabaseDisplayName())
                        : LocalizationService.T("Switch to this database?\n{0}\n\nYou'll be signed out and asked to sign in to it.", s.GetActiveDatabaseDisplayName())))
                {
                    DatabaseChanged = false;
                    return;
                }

                // The snapshot is taken before any vault or metadata step, so that Restore can
                // undo them if a later step fails.
                rollback.Capture();
                // Only a PostgreSQL target opens its vault before the switch; the out flags decide
                // below whether the vault stays unlocked for sign-in.
                if (DatabaseChanged && mode == "PostgreSQL" && !OpenPostgreSqlVaultBeforeSwitch(s, false, out leftVaultOpen, out keepVaultForSignIn))
                {
                    rollback.Restore();
                    DatabaseChanged = false;
                    return;
                }
                if (DatabaseChanged)
                {
                    // TryPreserveLegacyVaultMetadata rethrows after logging, so a failed move
                    // restores the snapshot and aborts the switch with the error shown.
                    try { TryPreserveLegacyVaultMetadata(); }
                    catch (Exception ex)
                    {
                        rollback.Restore();
                        DatabaseChanged = false;
                        AppDialog.Show(LocalizationService.T("Could not save: {0}", ex.Message),
                            LocalizationService.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                // The vault stays unlocked only when it is kept for sign-in. The master-password
                // fields are cleared so the target database does not inherit the previous one's
                // salt, verifier, KDF or remembered key.
                if (!keepVaultForSignIn) VaultService.Lock();
                s.MasterPasswordEnabled = false;
                s.MasterSalt = null;
                s.MasterVerifier = null;
                s.MasterKdf = null;
                s.RememberedVaultKey = null;
                // The display path is passed only when the vault is kept. The current database
                // path and username are recorded alongside, taken before the switch takes effect.
                VaultService.RecordSwitchRememberWish(s, keepVaultForSignIn && leftVaultOpen,
                    keepVaultForSignIn ? DatabaseMigrationTarget.DisplayPath(s) : null,
                    _db.DatabasePath, AuthService.CurrentUser?.Username);
                // Group collapse states and orderings belong to the database being left.
                ClearDatabaseUiState(s); // per-database state
                // A failure here shows the error and returns before the settings are written.
                try { PrepareNewLocalDatabaseIfRequested(s); }
                catch (Exception ex)
                {
                    AppDialog.Show(LocalizationService.T("Could not create the new database:\n{0}", ex.Message),
                        LocalizationService.T("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
        }

        // Everything from here applies to admins and non-admins alike.
        s.ThemeMode = SelectedTheme();
        s.LanguageCode = SelectedLanguage();
        s.ClipboardClearSeconds = SelectedClipboardClearSeconds();
        s.LoggingEnabled = EnableLogsCheck.IsChecked == true;
        s.LogSessionOutput = LogSessionCheck.IsChecked == true;
        string requestedLogDir = LogPathBox.Text.Trim();
        // A blank entry, or one equal to the default directory ignoring case, is stored as null,
        // so the default is kept as no override.
        s.LogDirectory = string.IsNullOrWhiteSpace(requestedLogDir)
            || string.Equals(requestedLogDir, AppLog.DefaultDirectory, StringComparison.OrdinalIgnoreCase)
            ? null : requestedLogDir;
        // Logging is reconfigured at once, before the settings write is known to succeed.
        AppLog.Configure(s.LoggingEnabled, s.LogDirectory);
        if (isAdmin) s.AiAutoRunReadOnly = AiAutoRunCheck.IsChecked == true;
        s.AiAssistantEnabled = AiEnabledCheck.IsChecked == true;
        s.AiShellIntegrationEnabled = AiShellIntegrationCheck.IsChecked == true;
        // With no selection or no string tag, reasoning effort falls back to "high".
        s.AiDeepSeekReasoningEffort = (AiDeepSeekThinkingBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "high";
        // An empty or missing tag saves "classic".
        s.TerminalScheme = TagOfCombo(TermSchemeBox) is { Length: > 0 } scheme ? scheme : "classic";
        // "(default)" saves no override — the xterm font stack is in charge.
        string fontChoice = TermFontBox.SelectedItem as string ?? DefaultFontLabel;
        s.TerminalFontFamily = fontChoice.Equals(DefaultFontLabel, StringComparison.OrdinalIgnoreCase) ? ""
            : fontChoice;
        // A tag that is not a number, or a size of zero or less, saves 14.
        s.TerminalFontSize = int.TryParse(TagOfCombo(TermFontSizeBox), out int fontSize) && fontSize > 0
            ? fontSize : 14;
        s.TerminalHighlightKeywords = TermHighlightCheck.IsChecked == true;
        s.RestoreLastSessionOnStartup = RestoreSessionCheck.IsChecked == true;
        s.ShowWelcomeTab = ShowWelcomeCheck.IsChecked == true;
        s.SessionTabsOnLeft = SessionTabsOnLeftCheck.IsChecked == true;
        s.ShowConnectionMarks = ShowConnectionMarksCheck.IsChecked == true;
        s.AutoUpdateCheckEnabled = AutoUpdateCheck.IsChecked == true;
        s.ProblemReportsEnabled = ProblemReportsCheck.IsChecked == true;
        s.HotkeysEnabled = HotkeysCheck.IsChecked == true;
        s.SftpAutoOpen = SftpAutoOpenCheck.IsChecked == true;
        s.SftpFollowShellCwd = SftpFollowCwdCheck.IsChecked == true;
        s.DetectServerOs = DetectServerOsCheck.IsChecked == true;
        // Parsed values are clamped, so 0 becomes 1 and 100 becomes 60; unparseable text keeps the
        // stored rate.
        if (int.TryParse(VncMaxUpdateRateBox.Text.Trim(), out int vncRate))
            s.VncMaxUpdateRate = Math.Clamp(vncRate, 1, 60);
        s.VncHideLocalCursor = VncHideCursorCheck.IsChecked == true;
        s.VncShareDesktop = VncShareDesktopCheck.IsChecked == true;
        // One handshake timeout for every VNC flavor: only values of 1–120 s are taken.
        if (int.TryParse(VncTimeoutBox.Text.Trim(), out int vncTimeout) && vncTimeout > 0 && vncTimeout <= 120)
            s.VncConnectTimeoutSeconds = vncTimeout;
        s.VncScalingQuality = (VncScalingBox.SelectedItem as ComboBoxItem)?.Tag as string == "crisp" ? "crisp" : "smooth";
        s.VncPreferredEncoding = AppSettings.NormalizeVncEncoding(TagOfCombo(VncEncodingBox));
        s.VncEncryption = AppSettings.NormalizeVncEncryption(TagOfCombo(VncEncryptionBox));
        s.SshHostKeyPolicy = (HostKeyPolicyBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "tofu";
        s.TlsCertificatePolicy = (TlsPolicyBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "tofu";
        s.RdpCertificatePolicy = TagOfCombo(RdpCertPolicyBox);
        // The tag is parsed with the invariant culture; values outside 3–30 s keep the stored
        // timeout instead of being clamped.
        if (int.TryParse(TagOfCombo(RdpProbeTimeoutBox), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int rdpProbeTimeout)
            && rdpProbeTimeout is >= 3 and <= 30)
            s.RdpProbeTimeoutSeconds = rdpProbeTimeout;
        s.VncCertificatePolicy = TagOfCombo(VncCertPolicyBox);
        s.WinRmCertificatePolicy = TagOfCombo(WinRmCertPolicyBox);
        s.WinRmDefaultShell = (WinRmShellBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "powershell";
        s.WinRmUseTlsByDefault = WinRmUseTlsCheck.IsChecked == true;
        s.WinRmNoProfile = WinRmNoProfileCheck.IsChecked == true;
        // Like the other numeric boxes, out-of-range or non-numeric input here silently keeps the
        // stored value: timeout 5–3600 s, envelope 32–8192 KB, codepage 1–65535.
        if (int.TryParse(WinRmTimeoutBox.Text.Trim(), out int winrmTimeout)
            && winrmTimeout >= 5 && winrmTimeout <= 3600)
            s.WinRmOperationTimeoutSeconds = winrmTimeout;
        if (int.TryParse(WinRmEnvelopeBox.Text.Trim(), out int winrmEnvelope)
            && winrmEnvelope >= 32 && winrmEnvelope <= 8192)
            s.WinRmMaxEnvelopeSizeKb = winrmEnvelope;
        if (int.TryParse(WinRmCodepageBox.Text.Trim(), out int winrmCp)
            && winrmCp > 0 && winrmCp <= 65535)
            s.WinRmCodepage = winrmCp;
        // A keep-alive of 0 is accepted, while the connect timeout must be at least 1; both are
        // capped at 86400 s, one day.
        if (int.TryParse(GlobalKeepAliveBox.Text.Trim(), out int keepAlive)
            && keepAlive is >= 0 and <= 86400)
            s.SshKeepAliveSeconds = keepAlive;
        if (int.TryParse(GlobalTimeoutBox.Text.Trim(), out int connTimeout)
            && connTimeout is > 0 and <= 86400)
            s.SshConnectTimeoutSeconds = connTimeout;
        string ttype = TerminalTypeBox.Text.Trim();
        // A blank terminal type saves "xterm-256color".
        s.SshTerminalType = string.IsNullOrWhiteSpace(ttype) ? "xterm-256color" : ttype;

        // RDP client preferences
        var rdp = s.RdpDefaults ?? new RdpOptions();
        // With no engine selected, the fallback depends on whether RenlaNiaControl is available.
        rdp.Engine = (RdpEngineBox.SelectedItem as ComboBoxItem)?.Tag as string
            ?? (RenlaNiaControl.IsAvailable ? "renlania" : "activex");
        // A color-depth tag that is missing or not numeric saves 32.
        rdp.ColorDepth = int.TryParse((RdpColorDepthBox.SelectedItem as ComboBoxItem)?.Tag as string,
            out var rdpDepth) ? rdpDepth : 32;
        rdp.ConnectionQuality = (RdpQualityBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";
        rdp.AudioMode = (RdpAudioBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "local";
        rdp.RedirectClipboard = RdpClipboardCheck.IsChecked == true;
        rdp.HiDpiScaling = RdpHiDpiCheck.IsChecked == true;
        rdp.RedirectDrives = RdpDrivesCheck.IsChecked == true;
        rdp.RedirectPrinters = RdpPrintersCheck.IsChecked == true;
        rdp.EnableGfx = RdpGfxCheck.IsChecked == true;
        rdp.RemoteFx = RdpRemoteFxCheck.IsChecked == true;
        rdp.RedirectSmartcards = RdpSmartcardCheck.IsChecked == true;
        s.RdpDefaults = rdp;

        // Apple Remote Desktop preferences
        s.ArdCertificatePolicy = TagOfCombo(ArdCertPolicyBox);
        s.ArdScreenMode = (ArdScreenModeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "private";
        s.ArdVideoCodec = (ArdCodecBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "h264";
        s.ArdAudio = ArdAudioCheck.IsChecked == true;
        s.ArdHiDpiScaling = ArdHiDpiCheck.IsChecked == true;
        // A non-numeric refresh tag becomes 60 before normalization. The bitrate resolver receives
        // the stored value as its fallback.
        s.ArdRefreshRate = ArdOptions.NormalizeRefreshRate(
            int.TryParse(TagOfCombo(ArdRefreshBox), out var ardRefresh) ? ardRefresh : 60);
        s.ArdMaxBitrateMbps = ArdOptions.ResolveMaxBitrateMbps(
            ArdBitrateCheck.IsChecked == true, ArdBitrateBox.Text, s.ArdMaxBitrateMbps);

        bool settingsSaved;
        try
        {
            // TrySave also receives rollback.Restore to call itself. If it throws instead, the
            // snapshot is restored here and the exception continues upward.
            settingsSaved = SettingsWriteFailures.TrySave(s, settingsLoadSnapshot, "Settings", rollback.Restore);
        }
        catch
        {
            rollback.Restore();
            throw;
        }
        // When the write fails the window stays open and none of the result properties change.
        if (!settingsSaved)
            return;
        // KeepVaultForSignIn requires a switch, a vault kept for sign-in and a vault actually left
        // open.
        KeepVaultForSignIn = DatabaseChanged && keepVaultForSignIn && leftVaultOpen;
        CloudDatabaseChanged = DatabaseChanged && s.IsBraromexCloudMode;

        // Theme and language take effect only after the write succeeded; the language is reset
        // only when it differs from the current one.
        ThemeManager.Apply(s.ThemeMode);
        if (!LocalizationService.Instance.IsCurrent(s.LanguageCode))
            LocalizationService.Instance.SetLanguage(s.LanguageCode);
        NewDatabasePath = s.GetActiveDatabaseDisplayName();
        DialogResult = true;
        Close();
    }

    /// Text shown when a database switch could not be saved; an unreadable settings file
    /// is reported in its own words.
    public static string SwitchSaveFailureText(Exception ex) =>
        ex is SettingsUnreadableException u ? SettingsUnreadable.Text(u) : LocalizationService.T("Could not save: {0}", ex.Message);

    /// Any settings row below is a write too, and settings.json unreadable may not be one of them.
    private bool SettingsAreWritable()
    {
        // When the file is unreadable, the refusal is logged and the user is notified, and false
        // stops the caller before anything is written.
        try { SettingsService.ThrowIfUnreadable(); return true; }
        catch (SettingsUnreadableException u)
        {
            AppLog.Write("settings", "the Settings window refused a change: settings.json could not be read this session");
            SettingsWrite.Notice(SettingsUnreadable.Text(u), LocalizationService.T("Settings"));
            return false;
        }
    }

    /// The leaving-the-database confirmation, with the count of sessions that would be closed folded in.
    public static string LeavingDatabaseQuestion(string question, int openSessions) =>
        openSessions > 0
            ? question + "\n\n" + LocalizationService.T("Open sessions ({0}) will be closed.", openSessions)
            : question;

    /// Leaving a database closes the sessions opened from it — said before, like the unsaved work.
    private bool ConfirmLeavingDatabase(string question, string? title = null)
    {
        // A missing session counter counts as 0. After a Yes, UnsavedEditors still gets the final
        // say and can stop the switch.
        if (AppDialog.Show(LeavingDatabaseQuestion(question, _openSessionCount?.Invoke() ?? 0),
                title ?? LocalizationService.T("Database"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return false;
        return UnsavedEditors.AgreeBeforeSwitch(this);
    }

    /// <summary>
    /// The fields are joined with "|", and in PostgreSQL mode the connection's role is added, so
    /// changing only the user on the same server still counts as a database change.
    /// </summary>
    internal static string DatabaseSignature(AppSettings settings)
        => settings.IsPostgreSqlMode
            ? string.Join("|", settings.DatabaseMode, settings.GetActiveDatabaseDisplayName(),
                settings.BraromexCloudDatabaseId.ToString(), PostgreSqlRole(settings))
            : string.Join("|", settings.DatabaseMode, settings.GetActiveDatabaseDisplayName(),
                settings.BraromexCloudDatabaseId.ToString());

    private static string PostgreSqlRole(AppSettings settings)
    {
        // A connection string that cannot be parsed, or is missing, yields an empty role rather
        // than an error.
        try { return new PostgreSqlExecutor(settings.GetPostgreSqlConnectionString() ?? "").Username; }
        catch { return ""; }
    }

    private void PrepareNewLocalDatabaseIfRequested(AppSettings settings)
    {
        // Acts only when a new database was requested, Local mode is chosen, and the chosen path
        // matches the requested one.
        if (!_createNewLocalDatabaseRequested
            || !settings.DatabaseMode.Equals("Local", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(_createNewLocalDatabasePath)
            || !SamePath(settings.DatabasePath, _createNewLocalDatabasePath))
            return;

        // Any existing file at the path is deleted first. The DatabaseService instance is
        // discarded, and only its constructor's work is wanted.
        string path = Path.GetFullPath(settings.DatabasePath!);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path)) File.Delete(path);
        _ = new DatabaseService(settings);
    }

    /// <summary>
    /// Moves master-password metadata from settings.json into the current database. Cloud mode, or
    /// a missing salt or verifier, means there is nothing to move. Any error is logged and passed
    /// on so that the switch stops.
    /// </summary>
    private static void TryPreserveLegacyVaultMetadata()
    {
        try
        {
            // Settings are read again from the file, so the metadata comes from the settings as
            // they were before this save.
            var currentSettings = SettingsService.Load();
            if (currentSettings.IsCloudMode || string.IsNullOrWhiteSpace(currentSettings.MasterSalt) ||
                string.IsNullOrWhiteSpace(currentSettings.MasterVerifier)) return;
            VaultService.MigrateLegacyMetadataToDatabase(DatabaseService.OpenForSetupDecision(currentSettings));
        }
        catch
        {
            AppLog.Write("settings", "moving the master-password metadata into the current database did not complete");
            throw;
        }
    }

    private static void ClearDatabaseUiState(AppSettings settings)
    {
        settings.CollapsedGroups.Clear();
        settings.CollapsedCredentialGroups.Clear();
        settings.ClientGroupOrder.Clear();
        settings.CredentialGroupOrder.Clear();
    }

    /// <summary>
    /// Paths are compared as full paths with trailing separators trimmed, ignoring case, so
    /// "C:\Data\" equals "c:\data"; if GetFullPath throws, the raw strings are compared ignoring
    /// case.
    /// </summary>
    private static bool SamePath(string? left, string? right)
    {
        try
        {
            return string.Equals(Path.GetFullPath(left ?? "")
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(right ?? "")
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }

    private void OpenSnippets_Click(object sender, RoutedEventArgs e)
    {
        // The snippets window is modal and owned by this window, and it shares the same database
        // service.
        new SnippetsWindow(_db) { Owner = this }.ShowDialog();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel backs out, so any preview is undone before closing.
        RevertPreview();
        // A false DialogResult tells the caller nothing was saved.
        DialogResult = false;
        Close();
    }
}
