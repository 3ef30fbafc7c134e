/*
 * A dialog that asks for a new password twice, checks it against length and policy rules from the
 * app settings, and returns it in NewPassword when DialogResult becomes true. Each field has a
 * masked box and a plain text box. The show toggles copy the value between the two, and Save reads
 * whichever one is visible. A nonzero minimumLength switches counting and validation to the
 * master-password rules.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    public partial class ChangePasswordDialog : Window
    {
        /// <summary>
        /// Settings are loaded once, when the dialog is built. MinimumPasswordLength from them
        /// drives the policy text, the length check in Save and the generated length.
        /// </summary>
        private readonly AppSettings _settings = SettingsService.Load();
        private readonly int _extraMinLength;        // floor applied on top of the global minimum

        // The password the user typed, if confirmed.
        public string NewPassword { get; private set; } = "";

        // `minimumLength` raises the required length above the global minimum; when set,
        // the master password rules are applied.
        public ChangePasswordDialog(string? subtitle = null, int minimumLength = 0)
        {
            InitializeComponent();
            Icon = AppIcon.Default;
            _extraMinLength = minimumLength;
            if (subtitle != null) SubText.Text = LocalizationService.T(subtitle);
            // The length shown is the larger of the global minimum and the caller's floor. For
            // example, a global minimum of 8 and a floor of 12 shows 12, the same bound Save
            // enforces.
            PolicyText.Text = LocalizationService.N(
                "Use at least {0} character, then confirm it below.|Use at least {0} characters, then confirm it below.",
                Math.Max(_settings.MinimumPasswordLength, _extraMinLength));
            Loaded += (_, _) => PasswordBox.Focus();
        }

        // Shows the masked input on the plain text box so the typed password is visible.
        private void ShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            // The value is copied before the visibility swap so the revealed box shows what was
            // typed. The Unchecked handler copies it back the other way.
            PasswordText.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordText.Visibility = Visibility.Visible;
            PasswordText.Focus();
            // Focus() leaves the caret at the start, so it is moved to the end to let typing
            // continue after the existing text.
            PasswordText.CaretIndex = PasswordText.Text.Length;
        }

        private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            PasswordBox.Password = PasswordText.Text;
            PasswordText.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
        }

        private void ShowConfirm_Checked(object sender, RoutedEventArgs e)
        {
            ConfirmPasswordText.Text = ConfirmPasswordBox.Password;
            ConfirmPasswordBox.Visibility = Visibility.Collapsed;
            ConfirmPasswordText.Visibility = Visibility.Visible;
            ConfirmPasswordText.Focus();
            ConfirmPasswordText.CaretIndex = ConfirmPasswordText.Text.Length;
        }

        private void ShowConfirm_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfirmPasswordBox.Password = ConfirmPasswordText.Text;
            ConfirmPasswordText.Visibility = Visibility.Collapsed;
            ConfirmPasswordBox.Visibility = Visibility.Visible;
            ConfirmPasswordBox.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The value comes from the visible control, because edits made while revealed exist
            // only in the text box until the toggle is unchecked.
            string newPassword = ShowPasswordBtn.IsChecked == true ? PasswordText.Text : PasswordBox.Password;
            string confirm = ShowConfirmBtn.IsChecked == true ? ConfirmPasswordText.Text : ConfirmPasswordBox.Password;

            if (string.IsNullOrEmpty(newPassword)) { ShowError("Enter a new password."); return; }
            int minLen = Math.Max(_settings.MinimumPasswordLength, _extraMinLength);
            // When a floor is set, length is measured by VaultService.MasterPasswordCharacterCount
            // instead of string length, so the two counts may differ for the same input.
            int count = _extraMinLength > 0 ? VaultService.MasterPasswordCharacterCount(newPassword) : newPassword.Length;
            if (count < minLen)
            {
                ShowError(_extraMinLength > 0
                    ? LocalizationService.N("The master password must be at least {0} character.|The master password must be at least {0} characters.", minLen)
                    : LocalizationService.N("Password must be at least {0} character.|Password must be at least {0} characters.", minLen));
                return;
            }
            // Checks run in order: empty, length, policy, then match. The first failure shows its
            // message and leaves the dialog open.
            string? problem = _extraMinLength > 0
                ? PasswordPolicyService.ValidateMasterPassword(newPassword, _settings)
                : PasswordPolicyService.Validate(newPassword, _settings);
            if (problem != null) { ShowError(problem); return; }
            if (newPassword != confirm) { ShowError("Passwords do not match."); return; }

            // NewPassword is set only after every check passes, and before DialogResult ends the
            // modal dialog.
            NewPassword = newPassword;
            DialogResult = true;
        }

        // Fills both fields with a random password and reveals it in both of them.
        private void Generate_Click(object sender, RoutedEventArgs e)
        {
            // The generated length is at least 16. A global minimum of 8 with no floor gives 16,
            // and a floor of 20 gives 20.
            string generated = PasswordGenerator.Generate(Math.Max(16, Math.Max(_settings.MinimumPasswordLength, _extraMinLength)));
            PasswordBox.Password = generated;
            PasswordText.Text = generated;
            ConfirmPasswordBox.Password = generated;
            ConfirmPasswordText.Text = generated;
            // Checking the toggles fires the Checked handlers, which copy the same generated value
            // again and reveal both fields.
            ShowPasswordBtn.IsChecked = true;
            ShowConfirmBtn.IsChecked = true;
            ErrorText.Visibility = Visibility.Collapsed;
        }
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
        /// <summary>
        /// Messages, including policy problems, go through LocalizationService.T before display.
        /// </summary>
        private void ShowError(string msg) { ErrorText.Text = LocalizationService.T(msg); ErrorText.Visibility = Visibility.Visible; }
    }
}
