using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views
{
    /// <summary>
    /// Offers to set a master password for a database that has none yet.
    /// </summary>
    public partial class MasterPasswordOfferDialog : Window
    {
        /// <summary>True when the user chose to set the master password.</summary>
        public bool SetChosen { get; private set; }

        public MasterPasswordOfferDialog(MasterPasswordPromptKind kind,
                                         MasterPasswordPromptMode mode = MasterPasswordPromptMode.Cloud,
                                         int unprotected = 0)
        {
            // None means no prompt is due. Callers must filter it out before building the window.
            if (kind == MasterPasswordPromptKind.None)
            {
                throw new System.ArgumentOutOfRangeException(nameof(kind), "no window for None");
            }

            InitializeComponent();
            Icon = AppIcon.Default;

            // True for every kind except AskOwner. Only AskOwner shows AskOwnerText and hides the
            // why and forget texts.
            var asksOwner  = kind != MasterPasswordPromptKind.AskOwner;
            Title = LocalizationService.T("Master password");
            // A local file and a PostgreSQL database count as local. Every other mode gets the cloud
            // wording.
            bool local = mode == MasterPasswordPromptMode.Local || mode == MasterPasswordPromptMode.PostgreSql;
            NoVaultText.Text = local
                ? LocalizationService.T("This database has no master password yet, so passwords are not saved in it - you type them each time you connect.")
                : LocalizationService.T("This cloud database has no master password yet, so passwords are not saved in it - you type them each time you connect.");
            WhyText.Text = local
                ? LocalizationService.T("Set a master password to keep passwords saved and encrypted. It is created on this device - the database only ever holds encrypted data, never the password itself.")
                : LocalizationService.T("Set a master password to keep passwords saved and encrypted. It is created on this device - the server only ever receives encrypted data, never the password itself.");
            ForgetText.Text = local
                ? LocalizationService.T("Every stored password is encrypted with the master password. If it is forgotten, the recovery key opens the database.")
                : LocalizationService.T("The owner keeps the recovery key given when the master password is set. Without the master password and without that key, saved passwords cannot be recovered.");
            // A count of zero or below hides the line rather than showing "0 passwords".
            UnprotectedText.Text = unprotected > 0
                ? LocalizationService.N("{0} password in this database is stored without master-password protection.|{0} passwords in this database are stored without master-password protection.", unprotected)
                : "";
            UnprotectedText.Visibility = unprotected > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The text is always set, but it is shown only for OwnerOffline.
            OfflineText.Text = LocalizationService.T("Setting a master password needs a connection to the server. You will be asked again at your next sign-in.");
            AskOwnerText.Text = local
                ? LocalizationService.T("Only an administrator of this database can set the master password. Ask an administrator to set it.")
                : LocalizationService.T("Only the owner of this database can set the master password. Ask the owner to set it.");
            SkipLeftBtn.Content = LocalizationService.T("Skip");
            SetBtn.Content = LocalizationService.T("Set Master Password");
            CloseBtn.Content = LocalizationService.T(kind == MasterPasswordPromptKind.AskOwner ? "OK" : "Skip");

            // The owner can set it now; others get a single button, and an offline owner is told it
            // will be asked again later.
            WhyText.Visibility = asksOwner ? Visibility.Visible : Visibility.Collapsed;
            ForgetCallout.Visibility = asksOwner ? Visibility.Visible : Visibility.Collapsed;
            OfflineText.Visibility = kind == MasterPasswordPromptKind.OwnerOffline ? Visibility.Visible : Visibility.Collapsed;
            AskOwnerText.Visibility = asksOwner ? Visibility.Collapsed : Visibility.Visible;
            // Only Owner gets Skip and Set. Every other kind, OwnerOffline included, gets the
            // single CloseBtn.
            var setsPassword = kind == MasterPasswordPromptKind.Owner;
            SkipLeftBtn.Visibility = setsPassword ? Visibility.Visible : Visibility.Collapsed;
            SetBtn.Visibility = setsPassword ? Visibility.Visible : Visibility.Collapsed;
            CloseBtn.Visibility = setsPassword ? Visibility.Collapsed : Visibility.Visible;
            // In the two-button window Enter sets the password and Escape skips; otherwise the single
            // button answers both keys.
            SkipLeftBtn.IsCancel = setsPassword;
            SetBtn.IsDefault = setsPassword;
            CloseBtn.IsDefault = !setsPassword;
            CloseBtn.IsCancel = !setsPassword;

            // The cast gives the conditional a common type for the two buttons.
            var focus = setsPassword ? SetBtn : (Control)CloseBtn;
            Loaded += (_, _) => focus.Focus();
        }

        /// <summary>Shows the offer as an owned modal window with the wait cursor cleared.</summary>
        public static bool Ask(Window? owner,
                               MasterPasswordPromptKind kind,
                               MasterPasswordPromptMode mode = MasterPasswordPromptMode.Cloud,
                               int? unprotected = null)
        {
            // Clear any wait cursor so the dialog is usable. The finally restores it even when the
            // constructor throws, as it does for None.
            var saved = Mouse.OverrideCursor;
            Mouse.OverrideCursor = null;
            try
            {
                // A caller standing in the middle of a command can have no window at hand; the
                // last application window is the right owner for the warning then.
                owner ??= AppDialog.ActiveOwner();
                var dlg = new MasterPasswordOfferDialog(kind, mode, unprotected ?? 0);
                // With no owner, CenterOwner has nothing to centre on, so centre on the screen
                // instead.
                if (owner is not null) { dlg.Owner = owner; } else { dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen; }
                dlg.ShowDialog();
                // Only Set_Click makes this true. Escape, the close box, Skip and OK all return
                // false.
                return dlg.SetChosen;
            }
            finally { Mouse.OverrideCursor = saved; }
        }

        private void Set_Click(object sender, RoutedEventArgs e)
        {
            SetChosen = true;
            DialogResult = true;
            Close();
        }

        private void Skip_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
