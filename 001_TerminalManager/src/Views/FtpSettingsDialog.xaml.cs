/*
 * Edits a working copy of a connection's FTP options in a modal dialog. The constructor fills the
 * encryption combo and the passive and certificate checkboxes from Result, and OK copies the
 * controls back into Result before closing with DialogResult true. The plaintext-warning checkbox
 * works differently: it reads and writes the global settings store rather than Result, so it
 * applies to every connection even if the caller discards Result.
 */
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

public partial class FtpSettingsDialog : Window
{
    public FtpOptions Result { get; private set; }

    public FtpSettingsDialog(FtpOptions options, string? type = null)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        // All later edits go to the object returned by Clone, not to the options argument itself.
        Result = options.Clone();
        Localize();
        // Reflects what the session will actually attempt for this connection type.
        SelectByTag(TlsBox, FtpOptions.EffectiveTlsMode(Result.TlsMode, port: 0, type: type));
        PassiveBox.IsChecked = Result.Passive;
        IgnoreCertBox.IsChecked = Result.IgnoreCertErrors;
        // The box is the inverse of the stored suppression flag, so checked means the warning is
        // shown.
        WarnPlaintextBox.IsChecked = !SettingsService.Load().FtpPlaintextWarningSuppressed;
    }

    private void Localize()
    {
        Title = LocalizationService.T("FTP options");
        TitleText.Text = LocalizationService.T("FTP options");
        SubtitleText.Text = LocalizationService.T("Encryption and transfer mode for this FTP connection.");
        TlsLabel.Text = LocalizationService.T("Encryption");
        TlsNone.Content = LocalizationService.T("Plain FTP (no encryption)");
        TlsExplicit.Content = LocalizationService.T("FTPS - Explicit (AUTH TLS)");
        TlsImplicit.Content = LocalizationService.T("FTPS - Implicit");
        PlainWarning.Text = LocalizationService.T("Plain FTP sends credentials and data unencrypted. Use FTPS whenever the server supports it.");
        PassiveBox.Content = LocalizationService.T("Passive mode (PASV)");
        IgnoreCertBox.Content = LocalizationService.T("Ask to trust an invalid certificate instead of refusing (FTPS)");
        WarnPlaintextText.Text = LocalizationService.T("Warn before sending a saved password over plain FTP (all connections)");
        CancelBtn.Content = LocalizationService.T("Cancel");
        OkBtn.Content = LocalizationService.T("OK");
    }

    private static void SelectByTag(ComboBox box, string tag)
    {
        foreach (ComboBoxItem item in box.Items)
        {
            if (item.Tag?.ToString() == tag) { box.SelectedItem = item; return; }
        }
        // When no tag matches, an item that is already selected (for example by the markup) is
        // kept; otherwise the first item is chosen.
        if (box.SelectedItem == null) box.SelectedIndex = 0;
    }

    private static string TagOf(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // An empty or missing tag on the selected item is stored as "none".
        Result.TlsMode = TagOf(TlsBox)?.Length > 0 ? TagOf(TlsBox)! : "none";
        Result.Passive = PassiveBox.IsChecked == true;
        Result.IgnoreCertErrors = IgnoreCertBox.IsChecked == true;

        // Persist the warning checkbox immediately - it is global (not per-session), so the
        // user's choice applies to every connection, not just this one.
        bool suppress = WarnPlaintextBox.IsChecked != true;
        bool stored = SettingsService.Load().FtpPlaintextWarningSuppressed;
        // The setting is written only when the choice differs from the stored value. If TryUpdate
        // returns false, the dialog stays open with no DialogResult, and the lambda passed to it
        // sets the checkbox back to the stored state. By that point Result has already been
        // overwritten from the controls.
        if (stored != suppress && !SettingsWrite.TryUpdate(s => s.FtpPlaintextWarningSuppressed = suppress,
                "Settings", () => WarnPlaintextBox.IsChecked = !stored))
            return;

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
