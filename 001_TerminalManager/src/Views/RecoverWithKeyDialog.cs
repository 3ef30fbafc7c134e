using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// Recovery with a key: the owner enters a recovery key and a new master password.
/// A key that does not unlock this vault changes nothing.
/// </summary>
public partial class RecoverWithKeyDialog : Window
{
    private readonly DatabaseService _db;
    /// <summary>
    /// Read once when the dialog is made, so a change to the settings while it is open is not seen
    /// here.
    /// </summary>
    private readonly AppSettings _settings = SettingsService.Load();
    /// <summary>
    /// True while a recovery runs; it blocks a second click, Cancel and closing the window, since
    /// the vault is being rewritten.
    /// </summary>
    private bool _busy;

    public RecoverWithKeyDialog(DatabaseService db)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _db = db;
        PolicyText.Text = LocalizationService.N(
            "Use at least {0} character, then confirm it below.|Use at least {0} characters, then confirm it below.",
            MinimumLength);

        Loaded += (_, _) => KeyBox.Focus();
        Closing += (_, e) =>
        {
            if (_busy) e.Cancel = true;
        };
    }

    /// <summary>
    /// The floor is 12 even when the settings ask for less; a setting of 8 still gives 12, a
    /// setting of 16 gives 16.
    /// </summary>
    private int MinimumLength => Math.Max(_settings.MinimumPasswordLength, 12);

    /// <summary>Filled in when the recovery worked.</summary>
    internal string NewRecoveryKey { get; private set; }

    /// <summary>
    /// The new password has to pass here before it gets to the recovery: a mismatch and a knowingly
    /// weak password are different messages.
    /// </summary>
    internal static string CheckNewPassword(string password, string confirm, AppSettings settings)
    {
        // Checks run in a fixed order and the first failure is the one shown: empty, then length,
        // then the policy, and only then the match with the confirmation.
        if (string.IsNullOrEmpty(password)) return LocalizationService.T("Enter a new password.");
        // This must match MinimumLength so the policy text and the check agree.
        var minimum = Math.Max(settings.MinimumPasswordLength, 12);
        // Length is counted by VaultService, not by string.Length, so the count may differ from
        // the number of UTF-16 units.
        if (VaultService.MasterPasswordCharacterCount(password) < minimum)
            return LocalizationService.N(
                "The master password must be at least {0} character.|The master password must be at least {0} characters.",
                minimum);
        var problem = PasswordPolicyService.ValidateMasterPassword(password, settings);
        if (problem != null) return LocalizationService.T(problem);
        if (password != confirm) return LocalizationService.T("Passwords do not match.");
        return null;
    }

    private async void Use_Click(object sender, RoutedEventArgs e)
    {
        // Enter on the default button can arrive while a recovery is still running.
        if (_busy) return;

        var key = KeyBox.Text;
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowError(LocalizationService.T("That is not a valid recovery key. Check the characters."));
            KeyBox.Focus();
            return;
        }

        // Whichever box is showing holds the current text; the hidden one is only synced when the
        // toggle changes.
        var password = ShowPasswordBtn.IsChecked == true ? PasswordText.Text : PasswordBox.Password;
        var confirm = ShowConfirmBtn.IsChecked == true ? ConfirmPasswordText.Text : ConfirmPasswordBox.Password;
        var problem = CheckNewPassword(password, confirm, _settings);
        if (problem != null)
        {
            ShowError(problem);
            return;
        }

        // The recovery key can only re-wrap passwords it can still decrypt. An unreadable one is
        // deleted if the owner agrees, and the recovery then starts over.
        (string error, string newKey, UnreadableCloudAiKeyException unreadable) result;
        // Null on the first pass; after that it holds the unreadable key the owner agreed to
        // delete.
        UnreadableCloudAiKeyException deleteFirst = null;
        while (true)
        {
            // A copy for the lambda, so the closure sees this pass's value and not a later one.
            var dead = deleteFirst;
            SetBusy(true);
            try
            {
                // The recovery runs off the UI thread; Recover never throws, every failure comes
                // back in the tuple.
                result = await Task.Run(() => Recover(_db, key, password, dead));
            }
            finally
            {
                // In finally so the dialog is usable again even if the await fails.
                SetBusy(false);
            }

            // Loops only while each pass finds an unreadable key and the owner agrees to delete
            // it; a refusal leaves the loop with that pass's error.
            if (result.unreadable == null || !SecretMoveFlow.OwnerDeletes(this, result.unreadable, Title)) break;
            deleteFirst = result.unreadable;
        }
        if (result.error != null)
        {
            ShowError(result.error);
            return;
        }

        // Only set on success; the caller shows it once with RecoveryKeyDialog.
        NewRecoveryKey = result.newKey;
        DialogResult = true;
    }

    /// <summary>
    /// One recovery. <paramref name="deleteFirst"/> is the key the owner agreed to let go of — it is
    /// removed before the recovery reads the vault.
    /// </summary>
    internal static (string error, string newKey, UnreadableCloudAiKeyException unreadable) Recover(
        DatabaseService db, string key, string password, UnreadableCloudAiKeyException deleteFirst = null)
    {
        try
        {
            // Deleted before the recovery reads the vault, so the re-wrap no longer meets it.
            if (deleteFirst != null)
                VaultService.DeleteUnreadableCloudAiKey(db, deleteFirst.KeyId, deleteFirst.Stamp);
            var newKey = VaultService.RecoverWithKey(db, key, password);
            // Logged only after RecoverWithKey returned without throwing.
            MasterPasswordRecovery.LogRecovered();
            return (null, newKey, null);
        }
        catch (VaultRecoveryException vex)
        {
            return (LocalizationService.T(vex.Message), null, null);
        }
        catch (UnreadableCloudAiKeyException uex)
        {
            // Its message is passed on as is, not through T, and the exception goes back so the
            // caller can offer to delete it.
            return (uex.Message, null, uex);
        }
        catch (InvalidOperationException iox)
        {
            // The database or the system the vault sits on cannot be used.
            return (LocalizationService.T(iox.Message), null, null);
        }
        catch (NotSupportedException nex)
        {
            return (LocalizationService.T(nex.Message), null, null);
        }
        catch (Exception ex)
        {
            // A key that does not unlock this vault fails here, and so does a file that cannot be
            // read; which one it was goes in the log.
            AppLog.Write("vault", "the recovery with a recovery key failed: " + ex.GetType().Name);
            return (LocalizationService.T(ex.Message), null, null);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // Cancel is turned off as well, since the Closing handler would refuse anyway.
        UseBtn.IsEnabled = CancelBtn.IsEnabled = !busy;
        KeyBox.IsEnabled = PasswordBox.IsEnabled = PasswordText.IsEnabled = ConfirmPasswordBox.IsEnabled = ConfirmPasswordText.IsEnabled =
            ShowPasswordBtn.IsEnabled = ShowConfirmBtn.IsEnabled = !busy;
        // Cursor is app-wide; it must be cleared, which SetBusy(false) in finally does.
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    }

    // --- password visibility --------------------------------------------------

    private void ShowPassword_Checked(object sender, RoutedEventArgs e)
    {
        // Copy before the swap so the visible box starts with what was typed.
        PasswordText.Text = PasswordBox.Password;
        PasswordBox.Visibility = Visibility.Collapsed;
        PasswordText.Visibility = Visibility.Visible;
        PasswordText.Focus();
        // Caret at the end so typing continues after the existing text.
        PasswordText.CaretIndex = PasswordText.Text.Length;
    }

    private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
    {
        // Copy back so PasswordBox stays the value read when the toggle is off.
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

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        DialogResult = false;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
