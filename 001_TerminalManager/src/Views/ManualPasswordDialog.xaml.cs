using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    /// <summary>
    /// Dialog for manually entering password when autosave is OFF.
    /// Username comes from DB, only password is requested.
    /// </summary>
    public partial class ManualPasswordDialog : Window
    {
        public string Password { get; private set; }
        /// <summary>
        /// Reads the checkbox live. It is forced false whenever saving is hidden or disabled, so
        /// callers see false then.
        /// </summary>
        public bool SaveToDatabase => SaveCheck.IsChecked == true;

        /// <summary>
        /// canSave false hides the save option entirely and wins over the policy. A policy that
        /// disallows saving only disables the box and shows its hint.
        /// </summary>
        public ManualPasswordDialog(string connectionName, string username, bool canSave = true, SecretEditorPolicy? secrets = null)
        {
            InitializeComponent();
            Icon = AppIcon.Default;

            Title = LocalizationService.T("Enter password for {0}", connectionName);
            TitleText.Text = LocalizationService.T("Enter password for {0}", connectionName);
            SubText.Text = LocalizationService.T("The password was not saved in the database.\nEnter it manually to connect.");
            UsernameBox.Text = username;
            OkButton.Content = LocalizationService.T("Connect");

            // A password that cannot be stored leaves only the connect-this-once case, where offering to
            // save would be a lie.
            if (!canSave)
            {
                SaveCheck.IsChecked = false;
                SaveCheck.Visibility = Visibility.Collapsed;
                SaveHint.Visibility = Visibility.Collapsed;
            }
            // Saving is not allowed by the secret policy: keep the option visible but disabled, with the reason.
            else if (secrets is not null && !secrets.Allowed)
            {
                SaveCheck.IsChecked = false;
                SaveCheck.IsEnabled = false;
                SaveHint.Text = LocalizationService.T(secrets.Hint);
            }

            // Focus waits for Loaded because controls cannot take focus before the window is
            // shown.
            Loaded += (_, _) => PasswordBox.Focus();
        }

        private void ShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            // Swap to the plain-text entry so the user can read or correct what they typed.
            PasswordText.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordText.Visibility = Visibility.Visible;
            PasswordText.Focus();
            PasswordText.CaretIndex = PasswordText.Text.Length;
        }

        private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            // Copy back before hiding, so the PasswordBox keeps edits made in plain text.
            PasswordBox.Password = PasswordText.Text;
            PasswordText.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Read whichever box is visible. The hidden one may hold text from before the last
            // toggle.
            var pw = ShowPasswordBtn.IsChecked == true ? PasswordText.Text : PasswordBox.Password;
            if (string.IsNullOrEmpty(pw))
            {
                AppDialog.Show(LocalizationService.T("Enter the password."), LocalizationService.T("Password required"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Password = pw;
            // Password is set only on this path, so it stays null after Cancel or closing the
            // window.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
