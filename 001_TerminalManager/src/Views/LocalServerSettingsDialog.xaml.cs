/*
 * Edits the stored options of one local server kind. The constructor reads that kind's current
 * status from the manager and decides once whether the server is running. Localize then sets the
 * texts and shows only the controls that apply to the kind, and Fill loads the values. While the
 * server is running every input is locked and Save is disabled. Save_Click checks folder, port,
 * user and password in that order and stops at the first failure with a message. It then hands the
 * options and password to the manager, stores the clear-text warning choice, and closes with
 * DialogResult true.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.LocalServers;
using LocalServerManager = TerminalManager.Services.LocalServers.LocalServerManager;
using LocalServerState = TerminalManager.Services.LocalServers.LocalServerState;

namespace TerminalManager.Views;

public partial class LocalServerSettingsDialog : Window
{
    private readonly LocalServerManager _manager;
    private readonly LocalServerKind _kind;
    /// <summary>
    /// Captured once at construction and never refreshed, so the dialog keeps the mode it opened in
    /// even if the server starts or stops meanwhile.
    /// </summary>
    private readonly bool _running;

    public LocalServerSettingsDialog(LocalServerManager manager, LocalServerKind kind)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _manager = manager;
        _kind = kind;

        // First throws if the manager's list has no entry for this kind.
        var status = manager.List().First(s => s.Kind == kind);
        _running = status.State == LocalServerState.Running;
        Localize();
        Fill(status);
    }

    /// <summary>The texts. The file has no strings of its own.</summary>
    private void Localize()
    {
        string kind = LocalServerEventText.KindName(_kind);
        Title = LocalizationService.T("Server settings");
        TitleText.Text = LocalizationService.T("{0} server settings", kind);
        SubtitleText.Text = _running
            ? LocalizationService.T("Stop the server to change its settings")
            : LocalizationService.T("The changes apply the next time the server starts.");
        FolderLabel.Text = LocalizationService.T("Folder");
        BrowseBtn.Content = LocalizationService.T("Browse...");
        PortLabel.Text = LocalizationService.T("Port");
        InterfaceLabel.Text = LocalizationService.T("Network interface");
        WriteBox.Content = LocalizationService.T("Allow writing");
        WarnText.Text = LocalizationService.T("Warn before starting (traffic is not encrypted)");
        UserLabel.Text = LocalizationService.T("User");
        PasswordLabel.Text = LocalizationService.T("Password");
        PasswordHint.Text = LocalizationService.T(
            "Optional. Without one a new random password is made every time the server starts. It is never saved.");
        AnonymousText.Text = LocalizationService.T("Allow anonymous login (user anonymous, any password)");
        FingerprintLabel.Text = LocalizationService.T("Host key fingerprint");
        CopyFingerprintBtn.Content = LocalizationService.T("Copy");
        CancelBtn.Content = _running ? LocalizationService.T("Close") : LocalizationService.T("Cancel");
        SaveBtn.Content = LocalizationService.T("Save");

        // The controls for a different protocol are collapsed.
        WriteBox.Visibility = _kind == LocalServerKind.Http ? Visibility.Collapsed : Visibility.Visible;
        WarnBox.Visibility = LocalServerDefaults.IsClearText(_kind) ? Visibility.Visible : Visibility.Collapsed;
        LoginPanel.Visibility = LocalServerDefaults.HasLogin(_kind) ? Visibility.Visible : Visibility.Collapsed;
        AnonymousBox.Visibility = _kind == LocalServerKind.Ftp ? Visibility.Visible : Visibility.Collapsed;
        FingerprintPanel.Visibility = _kind == LocalServerKind.Sftp ? Visibility.Visible : Visibility.Collapsed;

        SaveBtn.IsEnabled = !_running;
        if (_running)
        {
            SaveBtn.ToolTip = LocalizationService.T("Stop the server to change its settings");
        }
    }

    private void Fill(LocalServerStatus status)
    {
        LocalServerOptions o = status.Options;
        FolderBox.Text = o.Folder;
        PortBox.Text = o.Port.ToString(CultureInfo.InvariantCulture);
        WriteBox.IsChecked = o.AllowWrite;
        // The box shows the inverse of the stored suppressed flag: checked means warn.
        WarnBox.IsChecked = !LocalServerClearTextDialog.IsSuppressed(SettingsService.Load(), _kind);
        UserBox.Text = o.User;
        AnonymousBox.IsChecked = o.AllowAnonymous;
        // A saved password is prefilled only while stopped; a running server's box stays empty.
        if (!_running && status.Password != null)
        {
            PasswordBox.Password = status.Password;
        }

        InterfaceBox.Items.Add(new ComboBoxItem { Content = LocalizationService.T("All interfaces"), Tag = "0.0.0.0" });
        foreach (string address in LocalAddresses.List())
        {
            InterfaceBox.Items.Add(new ComboBoxItem { Content = address, Tag = address });
        }
        // The stored BindAddress is matched against the item tags by plain string equality.
        ComboBoxItem? selected = InterfaceBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == o.BindAddress);
        if (selected == null)
        {
            // An address that is no longer attached to this machine stays selectable rather than
            // silently becoming "all".
            selected = new ComboBoxItem { Content = o.BindAddress, Tag = o.BindAddress };
            InterfaceBox.Items.Add(selected);
        }
        InterfaceBox.SelectedItem = selected;

        if (_kind == LocalServerKind.Sftp)
        {
            FingerprintBox.Text = FingerprintOf(status);
        }
        if (_running)
        {
            // PasswordText is locked as well so the revealed copy cannot be edited either. The
            // fingerprint copy button and Cancel stay usable.
            foreach (Control c in new Control[] { FolderBox, PortBox, UserBox, PasswordBox, PasswordText, InterfaceBox,
                WriteBox, WarnBox, AnonymousBox, BrowseBtn, ShowPasswordBtn })
            {
                c.IsEnabled = false;
            }
        }
    }

    private static string FingerprintOf(LocalServerStatus status)
    {
        // The running server's own fingerprint is preferred; otherwise the default key file is
        // read through LoadOrCreatePem.
        if (!string.IsNullOrEmpty(status.Fingerprint))
        {
            return status.Fingerprint;
        }
        try
        {
            return SftpHostKey.Fingerprint(SftpHostKey.LoadOrCreatePem(SftpHostKey.DefaultFile));
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and "-" stands in the box.
            AppLog.Write("LocalServers", "The SFTP host key could not be read for the settings (" + ex.GetType().Name + ").");
            return "-";
        }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = LocalizationService.T("Folder to share")
        };
        string current = FolderBox.Text.Trim();
        // The picker starts in the typed folder only if it exists; otherwise it opens in its own
        // default.
        if (current.Length > 0 && System.IO.Directory.Exists(current))
        {
            dialog.InitialDirectory = current;
        }
        if (dialog.ShowDialog(this) == true)
        {
            FolderBox.Text = dialog.FolderName;
        }
    }

    // The password field has no reveal-password button of its own; the toggle button swaps a
    // PasswordBox for a TextBox with the same text, so what is being typed can be checked.
    private void ShowPassword_Checked(object sender, RoutedEventArgs e)
    {
        // The two controls are synced only when toggling, so Save reads whichever one is currently
        // shown.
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

    private void CopyFingerprint_Click(object sender, RoutedEventArgs e)
    {
        string text = FingerprintBox.Text;
        // A length above 1 excludes the "-" placeholder; a real fingerprint is always longer.
        if (text != null && text.Length > 1) // not the "-" placeholder
        {
            ClipboardHelper.SetText(text, true);
        }
    }

    /// <summary>
    /// A password of 1..7 characters. Empty is an accepted answer: it is how "make a random one
    /// every start" is worded, so it never counts as too short.
    /// </summary>
    internal static bool IsPasswordTooShort(string password)
    {
        int length = password.Length;
        // E.g. if the minimum is 8, "abc" (3) is too short and "abcdefgh" (8) is not. "" returns
        // false whatever the minimum.
        return length > 0 && length < LocalServerDefaults.MinPasswordLength;
    }

    private void Fail(string message)
    {
        // The message stays until the next failure overwrites it; a successful save closes the
        // window.
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string folder = FolderBox.Text.Trim();
        // IsPathFullyQualified rejects relative forms such as "share" or the drive-relative
        // "C:share". Whether the folder exists is not checked here.
        if (folder.Length == 0 || !System.IO.Path.IsPathFullyQualified(folder))
        {
            Fail(LocalizationService.T("Enter the full path of a folder."));
            return;
        }
        // NumberStyles.None refuses signs, inner spaces and group separators, so "+21" or "1,000"
        // fail. 0 and 65536 are out of range.
        if (!int.TryParse(PortBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port < 1 || port > 65535)
        {
            Fail(LocalizationService.T("The port must be a number from 1 to 65535."));
            return;
        }
        // The protocol's no-login servers ignore the stored user, so an empty box is not an error.
        string user = LocalServerDefaults.HasLogin(_kind) ? UserBox.Text.Trim() : LocalServerOptions.Default(_kind).User;
        if (LocalServerDefaults.HasLogin(_kind) && user.Length == 0)
        {
            Fail(LocalizationService.T("Enter a user name."));
            return;
        }
        // With no selection the server binds to all interfaces.
        string bind = (InterfaceBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "0.0.0.0";
        bool write = _kind != LocalServerKind.Http && WriteBox.IsChecked == true;
        string password = ShowPasswordBtn.IsChecked == true ? PasswordText.Text : PasswordBox.Password;
        if (LocalServerDefaults.HasLogin(_kind) && IsPasswordTooShort(password))
        {
            Fail(LocalizationService.T("The password must be at least 8 characters long."));
            return;
        }

        try
        {
            // Anonymous login is stored only for Ftp, whatever state the hidden box on other kinds
            // is in.
            _manager.Configure(new LocalServerOptions(_kind, folder, port, bind, write, user,
                _kind == LocalServerKind.Ftp && AnonymousBox.IsChecked == true));
            if (LocalServerDefaults.HasLogin(_kind))
            {
                // An empty password clears the stored one, which the hint describes as a new
                // random password at each start.
                if (password.Length > 0)
                {
                    _manager.SetPassword(_kind, password);
                }
                else
                {
                    _manager.ClearPassword(_kind);
                }
            }
        }
        catch (InvalidOperationException)
        {
            Fail(LocalizationService.T("Stop the server to change its settings"));
            return;
        }
        catch (ArgumentException)
        {
            Fail(LocalizationService.T("Enter the full path of a folder."));
            return;
        }

        if (LocalServerDefaults.IsClearText(_kind))
        {
            bool suppress = WarnBox.IsChecked != true;
            // The settings are written only when the choice differs from the stored one. If
            // TryUpdate fails the dialog stays open even though the server options were already
            // applied above.
            if (LocalServerClearTextDialog.IsSuppressed(SettingsService.Load(), _kind) != suppress
                && !SettingsWrite.TryUpdate(s => LocalServerClearTextDialog.SetSuppressed(s, _kind, suppress)))
            {
                return; // the message about the Settings file is already on its way
            }
        }
        // DialogResult is true only after every step has succeeded.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel applies nothing; all the changes are made in Save_Click.
        DialogResult = false;
        Close();
    }
}
