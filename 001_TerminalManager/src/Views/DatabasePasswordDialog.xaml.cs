using System;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

public partial class DatabasePasswordDialog : Window
{
    private readonly bool _confirmPassword;
    private readonly bool _validatePolicy;
    // Set => the "Forgot password?" link is wired to that database.
    private readonly DatabaseService? _recoveryFor;
    private readonly bool _showRecover;

    /// <summary>True after a successful reset: retry the database the dialog was opened for.</summary>
    public bool Recovered { get; private set; }

    public string Password { get; private set; }
    // Returns null on success, or a user-facing message that shows in the dialog itself.
    public Func<string, string, string>? Accept { get; init; }
    public bool RememberOnThisComputer =>
        RememberCheck.IsChecked == true;

    public DatabaseService? RecoveryFor
    {
        get => _recoveryFor;
        init
        {
            _recoveryFor = value;
            // Applied in the init accessor because the link and admin text already exist after
            // InitializeComponent; a null database hides both.
            MasterPasswordRecovery.Apply(ForgotLink, AskAdminText,
                value == null || !_showRecover
                    ? MasterPasswordRecovery.Offer.None
                    : MasterPasswordRecovery.OfferFor(AuthService.CurrentUser, value.IsBraromexCloud));
        }
    }

    public bool OffersRemember
    {
        get => RememberCheck.Visibility == Visibility.Visible;
        init
        {
            var v = value ? Visibility.Visible : Visibility.Collapsed;
            RememberCheck.Visibility = v;
            RememberHint.Visibility = v;
            // Hiding the option also clears it, so RememberOnThisComputer cannot report true for a
            // checkbox the user never saw.
            if (!value) RememberCheck.IsChecked = false;
        }
    }

    private void Forgot_Click(object sender, RoutedEventArgs e)
    {
        // Recovery is refused while Accept runs, and a cancelled or failed recovery leaves the
        // dialog open with Recovered false.
        if (_busy || _recoveryFor == null) return;
        if (!MasterPasswordRecovery.Run(this, _recoveryFor)) return;
        Recovered = true;
        DialogResult = true;
    }

    private readonly AppSettings _settings = SettingsService.Load();

    /// <param name="requireConfirm">A new password is being chosen: it is typed twice.</param>
    /// <param name="validatePolicy">Whether the password must meet the master-password policy; by default when a new one is chosen.</param>
    /// <param name="focusRemember">The "Remember on this computer" box takes the first focus instead of the password box.</param>
    /// <param name="showRemember">Whether the "Remember on this computer" box is offered.</param>
    /// <param name="showRecover">Whether the "Forgot password?" offer may show once <see cref="RecoveryFor"/> is set.</param>
    public DatabasePasswordDialog(string title, string subtitle, string okText,
        bool requireConfirm = false, bool? validatePolicy = null, bool rememberChecked = false,
        bool focusRemember = false, bool showRemember = true, bool showRecover = true)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _confirmPassword = requireConfirm;
        _validatePolicy = validatePolicy ?? requireConfirm;
        _showRecover = showRecover;
        Title = LocalizationService.T(title);
        TitleText.Text = LocalizationService.T(title);
        SubText.Text = LocalizationService.T(subtitle);
        OkButton.Content = LocalizationService.T(okText);
        ConfirmPanel.Visibility = requireConfirm ? Visibility.Visible : Visibility.Collapsed;
        RememberCheck.IsChecked = rememberChecked;
        OffersRemember = showRemember;
        // Window.Loaded, NOT the control's: with Show() the dialog materializes its
        // template a moment after its OWN Loaded event, so focusing from PasswordBox.Loaded
        // silently no-ops there while still stealing focus later — after the user is typing.
        Loaded += (_, _) =>
        {
            if (focusRemember && OffersRemember) RememberCheck.Focus();
            else PasswordBox.Focus();
        };
        // Alt+F4 / the system close while busy: keep this dialog and its work alive.
        Closing += (_, e) =>
        {
            if (_busy) e.Cancel = true;
        };
    }

    private void ShowPassword_Checked(object sender, RoutedEventArgs e)
    {
        // The visible TextBox and the PasswordBox are kept in step only at toggle time;
        // CurrentPassword picks whichever one the toggle says is live.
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

    private string CurrentPassword()
    {
        // Reads whichever box is shown, because edits made while the password is visible are not
        // copied back until the toggle is unchecked.
        return ShowPasswordBtn.IsChecked == true ? PasswordText.Text : PasswordBox.Password;
    }

    private string CurrentConfirm()
    {
        return ShowConfirmBtn.IsChecked == true ? ConfirmPasswordText.Text : ConfirmPasswordBox.Password;
    }

    // The caller's work can block for seconds. Running it inline froze the UI and let the
    // dialog be closed out from under it; busy state keeps the dialog open and alive until
    // the work returns.
    private bool _busy;

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The busy check also covers Enter re-firing the default button, since IsDefault still
        // reacts while the button is disabled only through this guard.
        if (_busy) return; // Enter re-firing the default button mid-work
        string password = CurrentPassword();
        if (string.IsNullOrEmpty(password))
        {
            ShowError("Enter the master password.");
            return;
        }
        if (_validatePolicy)
        {
            var policyError = PasswordPolicyService.ValidateMasterPassword(password, _settings);
            if (policyError != null) { ShowError(policyError); return; }
        }

        if (_confirmPassword && password != CurrentConfirm())
        {
            ShowError("Passwords do not match.");
            return;
        }

        if (Accept != null)
        {
            // Without a confirm box the caller gets an empty repeat, never null.
            var repeat = _confirmPassword ? CurrentConfirm() : "";
            string? error;
            // Busy is set before the await and cleared in finally, so a throwing Accept still
            // unlocks the dialog and restores the cursor; the exception then escapes this async
            // void handler.
            SetBusy(true);
            // Accept runs on a pool thread, so it must not touch WPF controls; the password and
            // repeat strings are read here on the UI thread and passed in.
            try { error = await RunAcceptAsync(Accept, password, repeat); }
            finally { SetBusy(false); }
            if (error != null)
            {
                ShowError(error);
                // On a rejected password every box is emptied, both the masked and the visible
                // copy, so the next attempt starts from blank input.
                PasswordBox.Clear();
                PasswordText.Clear();
                ConfirmPasswordBox.Clear();
                ConfirmPasswordText.Clear();
                if (ShowPasswordBtn.IsChecked == true) PasswordText.Focus();
                else PasswordBox.Focus();
                return;
            }
        }

        // Password is set only on success; after Cancel or recovery it keeps its unset value.
        Password = password;
        DialogResult = true;
    }

    // Runs the caller's work off the UI thread.
    internal static Task<string?> RunAcceptAsync(Func<string, string, string?> accept,
        string password, string repeat) => Task.Run(() => accept(password, repeat));

    private void SetBusy(bool busy)
    {
        _busy = busy;
        OkButton.IsEnabled = !busy;
        CancelButton.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        PasswordText.IsEnabled = !busy;
        ConfirmPasswordBox.IsEnabled = !busy;
        ConfirmPasswordText.IsEnabled = !busy;
        ShowPasswordBtn.IsEnabled = !busy;
        ShowConfirmBtn.IsEnabled = !busy;
        RememberCheck.IsEnabled = !busy;
        // OverrideCursor is application-wide, so it must be reset to null on every exit path,
        // which the finally in Ok_Click does.
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = LocalizationService.T(message);
        ErrorText.Visibility = Visibility.Visible;
    }
}
