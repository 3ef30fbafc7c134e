/*
 * Shows and edits the VNC options of one connection. The constructor puts a clone of the given
 * options into Result, fills each control from it, and sets the plaintext-warning box from the
 * global settings. Ok_Click reads the controls back into Result, clamping or normalising each
 * value, and writes the warning preference through SettingsWrite only when it has changed.
 * SelectByTag and TagOf convert between combo boxes and string values by way of each item's Tag.
 * Cancel closes with DialogResult false and writes nothing back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Models;

namespace TerminalManager.Views;

/// <summary>Dialog for per-connection VNC options: display scaling, input behaviour, encodings.
/// Edits a copy of the supplied <see cref="VncOptions"/> and returns it via <see cref="Result"/>.</summary>
public partial class VncSettingsDialog : Window
{
    /// <summary>
    /// Callers should read this only after ShowDialog returns true. Ok_Click fills it before the
    /// settings write, and that write can keep the dialog open.
    /// </summary>
    public VncOptions Result { get; private set; }

    public VncSettingsDialog(VncOptions options)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        // Result is assigned before the controls are filled, because every line that follows reads
        // from it.
        Result = options.Clone();
        // Localize sets only captions and item contents, not selections or Tags, so the selection
        // by Tag that follows is not affected.
        Localize();

        FitCheck.IsChecked = Result.FitToWindow;
        // If the stored string matches no item's Tag, SelectByTag falls back as it describes. For
        // example, an unknown quality value shows the first item when nothing else is selected.
        SelectByTag(ScalingBox, Result.ScalingQuality);
        // Numbers are shown as text. Ok_Click parses them back and keeps the old value if the text
        // does not parse.
        RateBox.Text = Result.MaxUpdateRate.ToString();
        RemoteResizeCheck.IsChecked = Result.RemoteResize;

        ViewOnlyCheck.IsChecked = Result.ViewOnly;
        HideCursorCheck.IsChecked = Result.HideLocalCursor;
        EmulateMiddleCheck.IsChecked = Result.EmulateMiddleButton;
        ClipboardCheck.IsChecked = Result.AcceptClipboard;
        ClipboardSendCheck.IsChecked = Result.SendClipboard;

        SelectByTag(EncodingBox, Result.PreferredEncoding);
        TimeoutBox.Text = Result.ConnectTimeoutSeconds.ToString();
        ShareCheck.IsChecked = Result.ShareDesktop;
        SelectByTag(EncryptionBox, Result.Encryption);

        // "Warn before a plaintext send" is a global app preference; it edits the same
        // setting, not a per-connection copy.
        WarnPlaintextBox.IsChecked =
            !Services.SettingsService.Load().VncPlaintextWarningSuppressed;
    }

    private void Localize()
    {
        Title = Localization.LocalizationService.T("VNC options");
        TitleText.Text = Localization.LocalizationService.T("VNC options");
        SubtitleText.Text = Localization.LocalizationService.T("Display, input and compression for this VNC connection.");
        DisplayHeader.Text = Localization.LocalizationService.T("Display");
        FitCheck.Content = Localization.LocalizationService.T("Fit the remote desktop to the window");
        ScalingLabel.Text = Localization.LocalizationService.T("Scaling quality");
        ScalingSmooth.Content = Localization.LocalizationService.T("Smooth (nicer)");
        ScalingCrisp.Content = Localization.LocalizationService.T("Crisp (sharp pixels)");
        RateLabel.Text = Localization.LocalizationService.T("Max update rate (fps)");
        RemoteResizeCheck.Content = Localization.LocalizationService.T("Resize the remote desktop to match the window");
        RemoteResizeHint.Text = Localization.LocalizationService.T("Changes the server's real resolution as you resize the window. Needs a server that supports it (TigerVNC, x11vnc -randr); ignored otherwise.");
        InputHeader.Text = Localization.LocalizationService.T("Input");
        ViewOnlyCheck.Content = Localization.LocalizationService.T("View only (don't send mouse/keyboard)");
        HideCursorCheck.Content = Localization.LocalizationService.T("Hide the local mouse cursor over the remote screen");
        EmulateMiddleCheck.Content = Localization.LocalizationService.T("Emulate middle button (press left + right together)");
        ClipboardCheck.Content = Localization.LocalizationService.T("Accept clipboard from the server");
        ClipboardSendCheck.Content = Localization.LocalizationService.T("Send clipboard to the server");
        ConnHeader.Text = Localization.LocalizationService.T("Connection");
        EncodingLabel.Text = Localization.LocalizationService.T("Preferred encoding");
        EncAuto.Content = Localization.LocalizationService.T("Auto (ZRLE)");
        EncTight.Content = Localization.LocalizationService.T("Tight (JPEG, best on slow links)");
        EncRaw.Content = Localization.LocalizationService.T("Raw (uncompressed)");
        TimeoutLabel.Text = Localization.LocalizationService.T("Connect timeout (seconds)");
        ShareCheck.Content = Localization.LocalizationService.T("Share desktop (don't disconnect other viewers)");
        SecurityHeader.Text = Localization.LocalizationService.T("Security");
        EncryptionLabel.Text = Localization.LocalizationService.T("Encryption");
        EncOff.Content = Localization.LocalizationService.T("Off (no encryption)");
        EncPrefer.Content = Localization.LocalizationService.T("Prefer TLS (VeNCrypt)");
        EncRequire.Content = Localization.LocalizationService.T("Require TLS (VeNCrypt)");
        EncryptionHint.Text = Localization.LocalizationService.T("Encrypts the session with VeNCrypt (TLS/X.509). The server's certificate is shown for you to verify the first time, like SSH host keys. Needs a server that offers VeNCrypt with X.509 certificates (e.g. TigerVNC configured with X509 security).");
        TruncationHint.Text = Localization.LocalizationService.T("VNC uses only the first 8 characters of the password — anything longer is ignored.");
        WarnPlaintextText.Text = Localization.LocalizationService.T("Warn before sending the password over an unencrypted VNC connection (all connections)");
        CancelBtn.Content = Localization.LocalizationService.T("Cancel");
        OkBtn.Content = Localization.LocalizationService.T("OK");
    }

    /// <summary>Selects the combo item whose Tag matches, falling back to the first item.</summary>
    private static void SelectByTag(ComboBox box, string tag)
    {
        foreach (var item in box.Items)
        {
            // Tags are compared as strings, so a Tag of any type matches through its ToString.
            // Items that are not ComboBoxItem are skipped. A null tag matches the first item that
            // has no Tag.
            if (item is ComboBoxItem cbi && cbi.Tag?.ToString() == tag)
            {
                box.SelectedItem = cbi;
                return;
            }
        }
        // The fallback applies only when nothing is selected yet, so a selection that already
        // exists stays when no Tag matches.
        if (box.SelectedItem == null) box.SelectedIndex = 0;
    }

    /// <summary>Returns the Tag of the currently selected combo item as a string.</summary>
    private static string TagOf(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

    /// <summary>
    /// Copies the control state into Result field by field, then updates the global warning
    /// setting. DialogResult is set only if that update succeeds or is not needed.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result.FitToWindow = FitCheck.IsChecked == true;
        // Any tag other than "crisp", including the empty string when nothing is selected, is
        // stored as "smooth".
        Result.ScalingQuality = TagOf(ScalingBox) == "crisp" ? "crisp" : "smooth";

        // Text that does not parse keeps the previous rate. Parsed values are clamped, so 0
        // becomes 1 and 144 becomes 60.
        if (int.TryParse(RateBox.Text.Trim(), out int rate)) Result.MaxUpdateRate = Math.Clamp(rate, 1, 60);
        Result.RemoteResize = RemoteResizeCheck.IsChecked == true;

        Result.ViewOnly = ViewOnlyCheck.IsChecked == true;
        Result.HideLocalCursor = HideCursorCheck.IsChecked == true;
        Result.EmulateMiddleButton = EmulateMiddleCheck.IsChecked == true;
        Result.AcceptClipboard = ClipboardCheck.IsChecked == true;
        Result.SendClipboard = ClipboardSendCheck.IsChecked == true;

        var enc = TagOf(EncodingBox);
        // Only the listed encoding names are kept. Any other tag, including an empty one, is
        // stored as "auto".
        Result.PreferredEncoding = enc is "tight" or "zrle" or "zlib" or "hextile" or "raw" ? enc : "auto";

        // A timeout outside 1–120 is ignored, not clamped. For example, 0 or 300 keeps the
        // previous value, while 30 is stored.
        if (int.TryParse(TimeoutBox.Text.Trim(), out int timeout) && timeout > 0 && timeout <= 120)
            Result.ConnectTimeoutSeconds = timeout;
        Result.ShareDesktop = ShareCheck.IsChecked == true;
        var encryption = TagOf(EncryptionBox);
        // Unknown or empty tags are stored as "off", so encryption is turned on only by an exact
        // "prefer" or "require".
        Result.Encryption = encryption is "prefer" or "require" ? encryption : "off";

        var warn = WarnPlaintextBox.IsChecked == true; // checked = warn = NOT suppressed
        bool suppress = !warn;
        // The stored value is read again here, not reused from the constructor, so the comparison
        // uses the settings as they are now.
        bool stored = Services.SettingsService.Load().VncPlaintextWarningSuppressed;
        // The write is tried only when the checkbox differs from storage. The putBack action
        // passed along sets the checkbox back to the stored state.
        if (stored != suppress &&
            !Services.SettingsWrite.TryUpdate(s => s.VncPlaintextWarningSuppressed = suppress,
                "Settings", putBack: () => WarnPlaintextBox.IsChecked = !stored))
        {
            // The dialog stays open without a DialogResult. Result already holds the edited values
            // at this point.
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Nothing from the controls is copied into Result on this path.
        DialogResult = false;
        Close();
    }
}
