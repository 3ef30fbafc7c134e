/*
 * Asks for the master password and unlocks the stored passwords with it. The constructor sets up
 * the recovery link and, if the remembered key was retired, shows a changed-password notice before
 * the first try. The Unlock button and Enter both call TryUnlock, which passes the typed text to
 * VaultService.Unlock. On success it ends the person lock and closes with DialogResult true. On
 * failure it shows either the throttle wait or an attempt-based error, then clears the input. The
 * recovery-key link can also close the dialog as unlocked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    /// <summary>
    /// Asks for the master password that unlocks the stored passwords.
    /// </summary>
    public partial class MasterPasswordPromptDialog : Window
    {
        /// <summary>
        /// Counts failed unlock tries in this dialog instance only; from the third failure the "Try
        /// again" hint is dropped.
        /// </summary>
        private int _attempts;

        /// <summary>
        /// Without a database, the changed notice is checked against the database named in the
        /// saved settings.
        /// </summary>
        public MasterPasswordPromptDialog() : this(null) { }

        public MasterPasswordPromptDialog(DatabaseService? db)
        {
            InitializeComponent();
            Icon = AppIcon.Default;

            // Which recovery offer appears depends on the signed-in user and on whether cloud mode
            // is set.
            MasterPasswordRecovery.Apply(ForgotLink, AskAdminText, MasterPasswordRecovery.OfferFor(AuthService.CurrentUser, SettingsService.Load().IsBraromexCloudMode));

            // Tell the user up front when the remembered master password no longer matches.
            var notice = db is not null ? ChangedNotice(db) : ChangedNotice();
            if (notice is not null)
            {
                ErrorText.Text = notice;
                ErrorText.Visibility = Visibility.Visible;
            }

            Loaded += (_, _) => PasswordBox.Focus();
        }

        /// <summary>"The master password of this database was changed", or null when the remembered
        /// key of the configured database was not retired.</summary>
        internal static string? ChangedNotice()
        {
            // This cheap global check runs first, so settings are loaded only when some remembered
            // key was retired.
            if (!VaultService.AnyRememberedKeyRetired) return null;
            string identity;
            // Any failure while loading settings or building the identity just suppresses the
            // notice; the dialog still opens.
            try { identity = IdentityOf(SettingsService.Load()); } catch { return null; }
            if (!VaultService.RememberedKeyRetiredFor(identity)) return null;
            return LocalizationService.T("The master password of this database was changed. Enter the new one.");
        }

        /// <summary>The same notice for the given database.</summary>
        internal static string? ChangedNotice(DatabaseService db)
        {
            if (!VaultService.RememberedKeyRetiredFor(db)) return null;
            return LocalizationService.T("The master password of this database was changed. Enter the new one.");
        }

        /// <summary>
        /// A PAM gateway gives null, a cloud database gives "bursucloud:" plus its id (id 42 gives
        /// "bursucloud:42"), and anything else gives its display path.
        /// </summary>
        private static string? IdentityOf(AppSettings s) =>
            s.IsPamGatewayMode ? null : s.IsBraromexCloudMode ? $"bursucloud:{s.BraromexCloudDatabaseId}" : DatabaseMigrationTarget.DisplayPath(s);

        /// <summary>
        /// Runs the recovery-key flow; a successful recovery closes the prompt as unlocked.
        /// </summary>
        private void Forgot_Click(object sender, RoutedEventArgs e)
        {
            DatabaseService newDb;
            // A new connection is built from the current settings; if building it throws, its
            // message is shown as a warning and the dialog stays open.
            try { newDb = new DatabaseService(SettingsService.Load()); }
            catch (Exception ex)
            {
                AppDialog.Show(this, LocalizationService.T(ex.Message), LocalizationService.T("Recovery key"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Setting DialogResult closes the modal window, so a successful recovery counts as
            // unlocked.
            if (MasterPasswordRecovery.Run(this, newDb))
                DialogResult = true;
        }

        private void Unlock_Click(object sender, RoutedEventArgs e) => TryUnlock();

        private void PasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            // Marking Enter handled keeps the key press from being processed any further after the
            // unlock.
            e.Handled = true;
            TryUnlock();
        }

        private void ShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            PasswordText.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordText.Visibility = Visibility.Visible;
            PasswordText.Focus();
            PasswordText.CaretIndex = PasswordText.Text.Length;
        }

        private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            PasswordBox.Password = PasswordText.Text;
            PasswordText.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
        }

        /// <summary>
        /// Reads whichever input is visible, because the two are only synced when the toggle
        /// changes.
        /// </summary>
        private string CurrentPassword() =>
            ShowPasswordBtn.IsChecked == true ? PasswordText.Text : PasswordBox.Password;

        private void TryUnlock()
        {
            // Hides the last error before the new attempt.
            ErrorText.Visibility = Visibility.Collapsed;
            bool ok;
            try { ok = VaultService.Unlock(CurrentPassword(), RememberCheck.IsChecked == true); }
            catch (VaultKdfUnsupportedException ex)
            {
                // A key this build cannot read is not a wrong password: show the reason instead.
                ErrorText.Text = ex.Message;
                ErrorText.Visibility = Visibility.Visible;
                return;
            }
            if (ok)
            {
                // An unchecked box passes true.
                VaultPersonLock.End(rememberUnticked: RememberCheck.IsChecked != true);
                DialogResult = true;
                return;
            }

            _attempts++;
            // A positive wait replaces the attempt-based text. A 5-second wait shows "Try again in
            // 5 seconds."
            var wait = VaultService.UnlockThrottleSeconds();
            ErrorText.Text = wait > 0
                ? LocalizationService.N("Too many attempts. Try again in {0} second.|Too many attempts. Try again in {0} seconds.", wait)
                : _attempts >= 3 ? "Incorrect master password." : "Incorrect master password. Try again.";
            ErrorText.Visibility = Visibility.Visible;

            // Both inputs are cleared, so the hidden one cannot bring back the wrong password when
            // the toggle is switched.
            PasswordBox.Clear();
            PasswordText.Clear();
            if (ShowPasswordBtn.IsChecked == true)
            {
                PasswordText.Focus();
            }
            else
            {
                PasswordBox.Focus();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
