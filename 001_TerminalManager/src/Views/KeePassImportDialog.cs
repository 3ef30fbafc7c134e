using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.KeePass;
using TerminalManager.Services.VaultImport;

using Microsoft.Win32;

namespace TerminalManager.Views;
/// <summary>
/// Dialog for importing a password-manager database: prompts for the master password (or
/// choosing a key file, KeyFile/CompositeKey/KeyFileOrProvider — KeePass 2.x).
/// Runs the work in the background and returns the
/// <see cref="ImportService.ImportResult"/> in <see cref="Result"/>.
/// The KeePass and Bitwarden/1Password flows share this dialog; what differs between them —
/// whether a secret is needed, whether a key file is allowed, how the file is read and how
/// an unreadable file is described — is what the constructor below varies.
/// </summary>
public partial class KeePassImportDialog : Window
{
    /// <summary>
    /// Full path of the file being imported; also the starting folder offered when browsing for a
    /// key file.
    /// </summary>
    private readonly string _path;
    private readonly bool _needsSecret;
    private readonly bool _allowsKeyFile;
    private readonly ImportService.Source _source;
    /// <summary>
    /// Reads the file given the password, the key file path (null when none), the rule for entries
    /// without a protocol and a cancellation token. It runs on the thread pool, so it must not
    /// touch the window's controls.
    /// </summary>
    private readonly Func<string, string?, KeePassBareHostRule, CancellationToken, ImportService.ImportResult> _read;
    private string? _keyFilePath;
    /// <summary>
    /// True from the moment a read starts until Ok's finally; while set, the Import button is
    /// disabled and closing is turned into a cancellation request.
    /// </summary>
    private bool _busy;
    private CancellationTokenSource? _reading;
    /// <summary>
    /// Set when Cancel, Escape or the close button is used during a read; Ok's finally then closes
    /// with DialogResult false, and the dialog never reports success.
    /// </summary>
    private bool _closeRequested;

    /// <summary>Result of the import, only if the dialog was completed with Import.</summary>
    public ImportService.ImportResult? Result { get; private set; }

    /// <param name="format">The KeePass format detected for the file.</param>
    internal KeePassImportDialog(string path, KeePassFormat format)
        : this(path, ImportService.Source.KeePass,
            LocalizationService.T("Import from KeePass"),
            KeePassImport.NeedsSecret(format)
                ? LocalizationService.T("Enter the password or choose the key file that opens this database.")
                : LocalizationService.T("Choose how entries without a protocol are imported."),
            KeePassImport.NeedsSecret(format),
            allowsKeyFile: true,
            (password, keyFile, rule, cancellation) =>
                ImportService.ImportKeePass(path, password, keyFile, rule, cancellation))
    {
    }

    /// <param name="needsSecret">Whether a password (or key file) is asked for.</param>
    /// <param name="allowsKeyFile">Whether the key file row is shown.</param>
    internal KeePassImportDialog(string path, ImportService.Source source, string title,
        string subtitle, bool needsSecret, bool allowsKeyFile,
        Func<string, string?, KeePassBareHostRule, CancellationToken, ImportService.ImportResult> read)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _path = path;
        _needsSecret = needsSecret;
        _allowsKeyFile = allowsKeyFile;
        _source = source;
        _read = read;

        Title = title;
        TitleText.Text = title;
        SubText.Text = subtitle;
        SecretPanel.Visibility = _needsSecret ? Visibility.Visible : Visibility.Collapsed;
        KeyFilePanel.Visibility = _allowsKeyFile ? Visibility.Visible : Visibility.Collapsed;

        // Focus goes to the first thing the user must act on: the password when a secret is
        // needed, otherwise Import, so Enter confirms at once.
        Loaded += (_, _) => (_needsSecret ? (Control)PasswordBox : OkButton).Focus();
        Closing += (_, e) =>
        {
            // While reading the database, Escape (and the close button) must not leave the
            // window and abandon the work in the background. The cancellation stops the work
            // at its next checkpoint and Ok's finally closes the window.
            if (_busy)
            {
                // Setting e.Cancel keeps the window open until the read returns; the finally block
                // in Ok_Click does the actual close.
                _closeRequested = true;
                _reading?.Cancel();
                e.Cancel = true;
            }
        };
    }

    // ---------------- Password show/mask toggle ----------------

    private void ShowPassword_Checked(object sender, RoutedEventArgs e)
    {
        // Copy from the invisible PasswordBox (readable in both states) into the TextBox
        PasswordText.Text = PasswordBox.Password;
        PasswordBox.Visibility = Visibility.Collapsed;
        PasswordText.Visibility = Visibility.Visible;
        PasswordText.Focus();
        PasswordText.CaretIndex = PasswordText.Text.Length;
    }

    private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
    {
        // Copy back from the TextBox into the PasswordBox
        PasswordBox.Password = PasswordText.Text;
        PasswordText.Visibility = Visibility.Collapsed;
        PasswordBox.Visibility = Visibility.Visible;
        PasswordBox.Focus();
    }

    /// <summary>What entries without a protocol are imported as, from the radio buttons.</summary>
    private KeePassBareHostRule BareHostRule => RdpRadio.IsChecked == true
        ? KeePassBareHostRule.Rdp
        : CredentialRadio.IsChecked == true ? KeePassBareHostRule.CredentialOnly : KeePassBareHostRule.Ssh;

    /// <summary>
    /// While the password is shown the TextBox holds the current text, otherwise the
    /// PasswordBox does, so read the field that is visible.
    /// </summary>
    private string CurrentPassword() => ShowPasswordBtn.IsChecked == true
        ? PasswordText.Text
        : PasswordBox.Password;

    // ---------------- Browse for the key file ----------------

    private void KeyFileBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = LocalizationService.T("Key file"),
            Filter = LocalizationService.T("Key files") + " (*.keyx;*.key)|*.keyx;*.key|" + LocalizationService.T("All files") + "|*.*",
            RestoreDirectory = true,
            InitialDirectory = Path.GetDirectoryName(_path)
        };
        if (dlg.ShowDialog(this) != true) return;
        _keyFilePath = dlg.FileName;
        KeyFileBox.Text = dlg.FileName;
        KeyFileClearBtn.IsEnabled = true;
        HideError();
    }

    private void KeyFileClear_Click(object sender, RoutedEventArgs e)
    {
        _keyFilePath = null;
        KeyFileBox.Text = "";
        KeyFileClearBtn.IsEnabled = false;
    }

    // ---------------- Import with progress indeterminate ----------------

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        // When no secret is needed the read gets an empty password, never null, so the delegate
        // always sees a string.
        var password = _needsSecret ? CurrentPassword() : "";
        // An empty password is allowed if a key file is chosen, since a database may be opened by
        // the key file alone.
        if (_needsSecret && string.IsNullOrEmpty(password) && _keyFilePath is null)
        {
            ShowError(_allowsKeyFile
                ? LocalizationService.T("Enter the password or choose a key file.")
                : LocalizationService.T("Enter the export password."));
            return;
        }

        var keyFile = _keyFilePath;
        var rule = BareHostRule;
        // The source is disposed when Ok_Click returns; _reading is cleared in the finally first,
        // so Cancel never reaches a disposed source.
        using var cts = new CancellationTokenSource();
        _reading = cts;

        SetBusy(true);
        try
        {
            // Read on the thread pool so the window stays responsive
            var read = _read;
            var token = cts.Token;
            Result = await Task.Run(() => read(password, keyFile, rule, token));
        }
        catch (OperationCanceledException)
        {
            // Closed while importing: the read was abandoned and there is nothing to show
            // in an already-closing window.
            return;
        }
        catch (Exception ex) when (ex is KeePassWrongKeyException or VaultWrongPasswordException)
        {
            // Keep the dialog open for another attempt (the typical flow: try password →
            // wrong → try key file → ok). KeePass wrong key and vault wrong password are the
            // same situation to the user, so they come to the same message and the same
            // behaviour.
            ShowError(ex is KeePassException kpe ? Describe(kpe) : Describe((VaultImportException)ex, _source));
            // Both fields are cleared because either one may hold the text, depending on the show
            // toggle.
            PasswordBox.Clear();
            PasswordText.Clear();
            (ShowPasswordBtn.IsChecked == true ? (Control)PasswordText : PasswordBox).Focus();
            return;
        }
        catch (KeePassException ex)
        {
            ShowError(Describe(ex));
            return;
        }
        catch (VaultImportException ex)
        {
            // Any other failure the vault import reports.
            ShowError(Describe(ex, _source));
            return;
        }
        catch (Exception ex)
        {
            ShowError(LocalizationService.T("Error reading file:\n{0}", ex.Message));
            return;
        }
        finally
        {
            // Runs on every exit, including the early returns in the catch blocks, so the controls
            // and the wait cursor are always restored.
            SetBusy(false);
            _reading = null;
            if (_closeRequested)
            {
                // Close was asked for during the read: whatever it found is not wanted.
                DialogResult = false;
                // DialogResult false is set before Close so ShowDialog returns false and Result is
                // not taken as an answer.
                Close();
            }
        }

        // Reached only after a successful read. DialogResult true closes the window, so it is
        // skipped when a close was already requested and performed in the finally.
        if (!_closeRequested) DialogResult = true;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        OkButton.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        PasswordText.IsEnabled = !busy;
        ShowPasswordBtn.IsEnabled = !busy;
        KeyFileBrowseBtn.IsEnabled = !busy;
        // Clear stays off after a read when no key file is chosen; enabling it just from !busy
        // would offer clearing nothing.
        KeyFileClearBtn.IsEnabled = !busy && _keyFilePath is not null;
        RdpRadio.IsEnabled = CredentialRadio.IsEnabled = SshRadio.IsEnabled = !busy;
        // The override applies to the whole application; passing null restores normal cursors,
        // which is why the finally always calls SetBusy(false).
        Mouse.OverrideCursor = busy ? Cursors.Wait : null;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // While reading, ask the read to stop instead of closing; Ok's finally closes the
        // window once the read has returned.
        if (_busy)
        {
            // Same handling as the Closing handler: IsCancel makes Escape press this button, and
            // both paths must wait for the read to return.
            _closeRequested = true;
            _reading?.Cancel();
            return;
        }

        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorText.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Turns a KeePass read failure into a message that says what the user can do about it.
    /// </summary>
    internal static string Describe(KeePassException exception) => exception switch
    {
        KeePassWrongKeyException => LocalizationService.T("Wrong password or key file."),
        KeePassUnsupportedException u => LocalizationService.T(
            "This database uses a cipher or key derivation FenneNex cannot read ({0}). Open it in KeePass, change the cipher to AES or ChaCha20 and save.", u.What),
        KeePassKdfLimitsException => LocalizationService.T(
            "The database's key derivation settings are outside what FenneNex will run."),
        _ => LocalizationService.T("Not a KeePass file, or a version FenneNex does not know.")
    };

    /// <summary>The same, for Bitwarden and 1Password: a wrong password, an export restricted
    /// to the account that made it, something this version cannot read, or a file that is not
    /// such an export at all.</summary>
    internal static string Describe(VaultImportException exception, ImportService.Source source) => exception switch
    {
        VaultWrongPasswordException => LocalizationService.T("Wrong password."),
        VaultUnsupportedException { AccountRestricted: true } =>
            LocalizationService.T("This Bitwarden export is restricted to the account that made it. Export it again as password-protected or unencrypted."),
        VaultUnsupportedException u => LocalizationService.T("This export cannot be read ({0}).", u.What),
        _ => source == ImportService.Source.OnePassword
            ? LocalizationService.T("Not a 1Password export.")
            : LocalizationService.T("Not a Bitwarden export.")
    };
}
