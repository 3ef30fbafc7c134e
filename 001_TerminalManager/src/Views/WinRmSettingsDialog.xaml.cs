/*
 * Lets the user edit one connection's WinRM options and the terminal's right-click mode in a modal
 * window. The constructor fills the controls from a clone of the given options. Ok_Click checks
 * the three numeric boxes and, only if all pass, builds a new WinRmOptions into Result and closes
 * with true. Changing the transport shows or hides the certificate controls. Empty numeric boxes
 * stand for zero, and codepage 65001 is shown empty and stored back as 65001.
 */
using System;
using System.Linq;
using System.Windows;
using TerminalManager.Models;

namespace TerminalManager.Views;

public partial class WinRmSettingsDialog : Window
{
    /// <summary>
    /// Stays a default-constructed instance unless OK passes validation, so callers should read it
    /// only after the dialog returned true.
    /// </summary>
    public WinRmOptions Result { get; private set; } = new();

    /// <summary>
    /// What a right-click in this session's terminal does.
    /// </summary>
    public string RightClickMode { get; private set; } = "copy";

    public WinRmSettingsDialog(WinRmOptions current, string? rightClickMode = null)
    {
        // Must run first: Localize and the selection code below use named controls that it
        // creates.
        InitializeComponent();
        Icon = AppIcon.Default;
        Localize();

        var o = current.Clone();

        SelectByTag(TransportBox, o.UseTls ? "https" : "http");
        // Any shell other than "cmd", compared case-insensitively, is shown as PowerShell. On OK
        // the selected item's tag is saved in its place.
        SelectByTag(ShellBox, string.Equals(o.Shell, "cmd", StringComparison.OrdinalIgnoreCase) ? "cmd" : "powershell");

        IgnoreCertCheck.IsChecked = o.IgnoreCertErrors;
        NoProfileCheck.IsChecked = o.NoProfile;
        WorkingDirBox.Text = o.WorkingDirectory ?? "";

        // Zero or negative means "global default" and is shown empty. For example, a timeout of 0
        // shows as "", and OK turns "" back into 0.
        TimeoutBox.Text = o.OperationTimeoutSeconds > 0 ? o.OperationTimeoutSeconds.ToString() : "";
        EnvelopeBox.Text = o.MaxEnvelopeSizeKb > 0 ? o.MaxEnvelopeSizeKb.ToString() : "";
        // UTF-8 (65001) is shown empty because OK maps an empty codepage back to 65001. For
        // example, 437 shows "437" and 65001 shows "".
        CodepageBox.Text = o.Codepage > 0 && o.Codepage != 65001 ? o.Codepage.ToString() : "";

        // A null or blank mode becomes "copy". The loop matches tags exactly and case-sensitively,
        // unlike SelectByTag.
        RightClickMode = string.IsNullOrWhiteSpace(rightClickMode) ? "copy" : rightClickMode;
        foreach (System.Windows.Controls.ComboBoxItem it in RightClickModeBox.Items)
            if (it.Tag?.ToString() == RightClickMode) { RightClickModeBox.SelectedItem = it; break; }
        // No tag matched the mode, so the second item is selected.
        if (RightClickModeBox.SelectedItem == null) RightClickModeBox.SelectedIndex = 1;

        // Brings the certificate controls in line with the transport selected above.
        UpdateCertVisibility();
    }

    /// <summary>
    /// Sets every caption and hint from the English text passed through LocalizationService.T.
    /// </summary>
    private void Localize()
    {
        Title = Localization.LocalizationService.T("WinRM options");
        RightClickLabel.Text = Localization.LocalizationService.T("Right-click in terminal");
        RightClickPaste.Content = Localization.LocalizationService.T("Copy selection, paste on right-click");
        RightClickCopy.Content = Localization.LocalizationService.T("Copy if selected, otherwise paste (default)");
        RightClickMenu.Content = Localization.LocalizationService.T("Show a Copy/Paste context menu");
        TitleText.Text = Localization.LocalizationService.T("WinRM options");
        SubtitleText.Text = Localization.LocalizationService.T(
            "Per-connection settings for Windows Remote Management. Leave the timeouts empty to use the global defaults.");
        TransportLabel.Text = Localization.LocalizationService.T("Transport");
        TransportHint.Text = Localization.LocalizationService.T(
            "HTTP is encrypted too: the message body is sealed with the session key, so it cannot be read or altered in transit. What it has no certificate to confirm is WHICH server answered. HTTPS adds that, and is checked and remembered like an SSH host key. On a network you do not control, prefer HTTPS: without a certificate the login handshake itself can be captured and replayed to another service by whoever sits between.");
        IgnoreCertCheck.Content = Localization.LocalizationService.T("Proceed past certificate errors");
        IgnoreCertHint.Text = Localization.LocalizationService.T(
            "For a self-signed listener you have already checked yourself. It turns off the certificate check for this connection only. Every check: the server's identity is then not confirmed at all, and the policy in Settings does not apply here.");
        ShellLabel.Text = Localization.LocalizationService.T("Shell");
        ShellPowerShell.Content = Localization.LocalizationService.T("PowerShell");
        ShellCmd.Content = Localization.LocalizationService.T("Command Prompt (cmd)");
        ShellHint.Text = Localization.LocalizationService.T(
            "Which interpreter the session runs. It is started as a real interactive shell — its own prompt, its own state between commands.");
        NoProfileCheck.Content = Localization.LocalizationService.T("Do not load the user's profile");
        WorkingDirLabel.Text = Localization.LocalizationService.T("Start in (working directory)");
        TimeoutLabel.Text = Localization.LocalizationService.T("Poll timeout (seconds)");
        EnvelopeLabel.Text = Localization.LocalizationService.T("Response limit (KB)");
        TuningHint.Text = Localization.LocalizationService.T(
            "Leave empty to use the global WinRM defaults from Settings. The poll timeout is not a connection timeout: an idle session spends its whole life waiting in that poll.");
        CodepageLabel.Text = Localization.LocalizationService.T("Console codepage");
        CodepageHint.Text = Localization.LocalizationService.T("65001 is UTF-8 and is what you want. Anything else mangles non-ASCII output.");
        CancelBtn.Content = Localization.LocalizationService.T("Cancel");
        OkBtn.Content = Localization.LocalizationService.T("OK");
    }

    /// <summary>
    /// Matches tags case-insensitively and stops at the first hit. If nothing matches, it selects
    /// the first item rather than leaving the box empty.
    /// </summary>
    private static void SelectByTag(System.Windows.Controls.ComboBox box, string tag)
    {
        foreach (var it in box.Items.OfType<System.Windows.Controls.ComboBoxItem>())
        {
            if (string.Equals(it.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = it;
                return;
            }
        }
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the fallback when nothing is selected or the selected item has no tag.
    /// </summary>
    private static string TagOf(System.Windows.Controls.ComboBox box, string fallback)
        => (box.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? fallback;

    private void Transport_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => UpdateCertVisibility();

    /// <summary>
    /// The two certificate controls only mean anything to an encrypted
    /// connection, so they are not offered for plain HTTP at all. The hint
    /// has to move with the check box, or it ends up describing a control
    /// that is not on screen.
    /// </summary>
    private void UpdateCertVisibility()
    {
        // Covers calls made before these controls exist, such as a selection event raised while
        // the XAML is still loading.
        if (IgnoreCertCheck == null || IgnoreCertHint == null) return;
        var secure = TagOf(TransportBox, "http") == "https";
        IgnoreCertCheck.Visibility = secure ? Visibility.Visible : Visibility.Collapsed;
        IgnoreCertHint.Visibility = secure ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The three checks stop at the first failure and return with the window still open, so the
        // user can correct the value. For example, "4" fails the 5–3600 range.
        if (!TryParseOptional(TimeoutBox.Text, 5, 3600, out var timeout))
        {
            AppDialog.Show(
                Localization.LocalizationService.T("The poll timeout must be a whole number of seconds between 5 and 3600 (or empty)."),
                Localization.LocalizationService.T("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!TryParseOptional(EnvelopeBox.Text, 32, 8192, out var envelope))
        {
            AppDialog.Show(
                Localization.LocalizationService.T("The response limit must be a whole number of KB between 32 and 8192 (or empty)."),
                Localization.LocalizationService.T("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A typed 0 is rejected by the minimum of 1; only an empty box yields 0, which later
        // becomes 65001.
        if (!TryParseOptional(CodepageBox.Text, 1, 65535, out var codepage))
        {
            AppDialog.Show(
                Localization.LocalizationService.T("The codepage must be a whole number (or empty for UTF-8)."),
                Localization.LocalizationService.T("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The certificate flag is read from the check box even when it is hidden for HTTP. A blank
        // working directory is stored as an empty string, not null.
        Result = new WinRmOptions
        {
            UseTls = TagOf(TransportBox, "http") == "https",
            Shell = TagOf(ShellBox, "powershell"),
            IgnoreCertErrors = IgnoreCertCheck.IsChecked == true,
            NoProfile = NoProfileCheck.IsChecked == true,
            WorkingDirectory = WorkingDirBox.Text.Trim(),
            OperationTimeoutSeconds = timeout,
            MaxEnvelopeSizeKb = envelope,
            Codepage = codepage == 0 ? 65001 : codepage,
        };
        // The mode changes only on OK; Cancel leaves the value set in the constructor.
        RightClickMode = TagOf(RightClickModeBox, "copy");
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>Empty means "global default"; anything non-empty must be a number in range.</summary>
    private static bool TryParseOptional(string? text, int min, int max, out int value)
    {
        // Value is 0 both for empty text, which returns true, and for bad text, which returns
        // false. For example, " 120 " trims to 120 and returns true, while "abc" and "9000" with
        // max 8192 both return false.
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!int.TryParse(text.Trim(), out var n) || n < min || n > max) return false;
        value = n;
        return true;
    }

    /// <summary>
    /// Closes with false, and Result keeps its default instance.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
