using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// Shows a recovery key once, right after it has been made. The key is the only other way back into
/// the vault, so the window refuses to close and the continue button stays off until the owner says
/// they have saved it.
/// </summary>
public partial class RecoveryKeyDialog : Window
{
    private readonly string _key;

    public RecoveryKeyDialog(string key)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _key = key;
        KeyText.Text = key;

        Loaded += (_, _) => CopyBtn.Focus();
        Closing += Refuse_Closing;
    }

    /// <summary>
    /// Shows the key. With a database, the key is marked pending first and confirmed only when the
    /// owner has closed the window with Continue; otherwise the pending mark stays.
    /// </summary>
    public static void ShowFor(Window owner, string key, DatabaseService db = null)
    {
        if (string.IsNullOrEmpty(key)) return;
        // Marked before the window opens, so a crash or kill while it shows leaves the key
        // pending.
        if (db != null) RecoveryKeyPending.Mark(db);
        var dialog = new RecoveryKeyDialog(key);
        // An owner that is not loaded cannot be set as Owner, so the window centres on the screen
        // instead.
        if (owner is { IsLoaded: true }) dialog.Owner = owner;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Confirmed only when Continue closed the window; DialogResult is true only from
        // Continue_Click.
        if (dialog.ShowDialog() == true && db != null) RecoveryKeyPending.ConfirmLast();
    }

    /// <summary>True once the owner has ticked the box — not an acknowledgement that the key was saved.</summary>
    internal bool MayClose => SavedCheck.IsChecked == true;

    private void Refuse_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Covers the title-bar close and Alt+F4 as well as code; ticking the box is the only way
        // out.
        if (!MayClose) e.Cancel = true;
    }

    private void SavedCheck_Changed(object sender, RoutedEventArgs e)
    {
        ContinueBtn.IsEnabled = MayClose;
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a click that arrives before the button is disabled again after unticking.
        if (!MayClose) return;
        DialogResult = true;
    }

    // --- actions on the key ---------------------------------------------------

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Status is shown only if the clipboard accepted the key.
        if (ClipboardHelper.SetSecret(_key))
            ShowStatus(LocalizationService.T("Copied"));
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = LocalizationService.T("Recovery key"),
            Filter = LocalizationService.T("Text file") + " (*.txt)|*.txt",
            DefaultExt = ".txt",
            AddExtension = true,
            FileName = "fennenex-recovery-key",
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // UTF-8 without a byte-order mark, one trailing newline, nothing else in the file.
            File.WriteAllText(dialog.FileName, _key + Environment.NewLine, new UTF8Encoding(false));
            ShowStatus(LocalizationService.T("Recovery key saved to {0}.", dialog.FileName));
        }
        catch (Exception ex)
        {
            AppDialog.Show(this,
                LocalizationService.T("Could not save the recovery key: {0}", ex.Message),
                LocalizationService.T("Recovery key"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }
}
