/*
 * Edits a copy of an AppleRD connection's options in a modal sheet and writes the controls back
 * into that copy only when OK is pressed. The constructor clones the incoming options, loads each
 * control from normalized values, wires the screen-mode radios to keep the HiDPI box in step, then
 * localizes the text. Ok_Click reads every control back into the clone and sets DialogResult true,
 * while Cancel sets it false so callers ignore Result.
 */
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;

namespace TerminalManager.Views
{
    /// <summary>
    /// Options sheet for an AppleRD connection.
    /// </summary>
    public partial class ArdSettingsDialog : Window
    {
        /// <summary>The (possibly edited) options; meaningful only when DialogResult is true.</summary>
        public ArdOptions Result { get; private set; }

        public ArdSettingsDialog(ArdOptions options)
        {
            InitializeComponent();
            Icon = AppIcon.Default;
            // Working on a clone leaves the caller's options untouched when the sheet is
            // cancelled; Ok_Click changes only this copy.
            Result = options.Clone();

            // The Mac's screen while connected: dark and private, or lit and mirrored.
            PrivateRadio.IsChecked = ArdOptions.NormalizeScreenMode(Result.ScreenMode) != "mirror";
            // Both radios come from the same normalized mode, so exactly one is checked; any mode
            // other than "mirror" shows as private.
            MirrorRadio.IsChecked = ArdOptions.NormalizeScreenMode(Result.ScreenMode) == "mirror";
            // Checked for every codec except "hevc", which matches Ok_Click writing "h264" when
            // checked and "hevc" otherwise.
            GpuDecodeBox.IsChecked = ArdOptions.NormalizeVideoCodec(Result.VideoCodec) != "hevc";
            AudioBox.IsChecked = Result.Audio;
            AcceptClipboardBox.IsChecked = Result.AcceptClipboard;
            SendClipboardBox.IsChecked = Result.SendClipboard;
            HiDpiBox.IsChecked = Result.HiDpiScaling;
            // Formatting with the invariant culture makes the rate comparable with the string Tags
            // of the RefreshBox items; if no Tag matches, nothing is selected.
            var normalizedRefresh = ArdOptions.NormalizeRefreshRate(Result.RefreshRate).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            foreach (var item in RefreshBox.Items)
            {
                if (item is ComboBoxItem combo && combo.Tag as string == normalizedRefresh)
                    RefreshBox.SelectedItem = combo;
            }
            var optionsBitrate = ArdOptions.NormalizeMaxBitrateMbps(Result.MaxBitrateMbps);
            // A null limit means unlimited: the box is unchecked and the field still shows 20 as a
            // starting value. A normalized 35.4 would show as "35" through the "0" format.
            BitrateBox.IsChecked = optionsBitrate != null;
            BitrateValueBox.Text = (optionsBitrate ?? 20d)
                .ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            // Called explicitly because the bitrate events do not fire for values set here.
            ShowBitrateState();
            // The handlers are attached after the radios are set, so ShowHiDpiState is called once
            // explicitly below.
            PrivateRadio.Checked += (_, _) => ShowHiDpiState();
            MirrorRadio.Checked += (_, _) => ShowHiDpiState();
            ShowHiDpiState();
            Localize();
        }

        private void Localize()
        {
            Title = LocalizationService.T("AppleRD options");
            TitleText.Text = LocalizationService.T("AppleRD options");
            SubtitleText.Text = LocalizationService.T("Screen mode, video codec, audio and clipboard for this Mac connection.");
            ModeHeader.Text = LocalizationService.T("Mac's screen while connected");
            PrivateText.Text = LocalizationService.T("Goes dark — private session; the Mac renders sharp at this window's size");
            MirrorText.Text = LocalizationService.T("Stays on — mirror what is on the Mac's screen right now");
            ModeHint.Text = LocalizationService.T("Sharp and stay-lit are the same Apple switch and cannot be combined.");
            AppleSiliconNote.Text = LocalizationService.T("Screen darkening works only on a Mac with Apple silicon.");
            GpuDecodeBox.Content = LocalizationService.T("GPU decode — H.264 4:2:0 (uncheck for HEVC 4:4:4)");
            AudioBox.Content = LocalizationService.T("Sound — play the Mac's system audio here");
            AcceptClipboardBox.Content = LocalizationService.T("Accept clipboard from the server");
            SendClipboardBox.Content = LocalizationService.T("Send clipboard to the server");
            HiDpiBox.Content = LocalizationService.T("Mac interface at this screen's scale (Retina / HiDPI)");
            RefreshLabel.Text = LocalizationService.T("Refresh rate");
            Refresh60.Content = LocalizationService.T("60 Hz");
            Refresh30.Content = LocalizationService.T("30 Hz - fewer frames, less traffic");
            BitrateBox.Content = LocalizationService.T("Limit the video bitrate to");
            BitrateUnit.Text = LocalizationService.T("Mbit/s");
            CancelBtn.Content = LocalizationService.T("Cancel");
            OkBtn.Content = LocalizationService.T("OK");
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Result.ScreenMode = PrivateRadio.IsChecked == true ? "private" : "mirror";
            Result.VideoCodec = GpuDecodeBox.IsChecked == true ? "h264" : "hevc";
            Result.Audio = AudioBox.IsChecked == true;
            Result.AcceptClipboard = AcceptClipboardBox.IsChecked == true;
            Result.SendClipboard = SendClipboardBox.IsChecked == true;
            Result.HiDpiScaling = HiDpiBox.IsChecked == true;
            Result.RefreshRate = ArdOptions.NormalizeRefreshRate(
                (RefreshBox.SelectedItem as ComboBoxItem)?.Tag as string is { } rate && int.TryParse(rate, out var parsed)
                    ? parsed : 60);
            // The previous limit is passed along with the checkbox and the typed text, so
            // ResolveMaxBitrateMbps can fall back on it.
            Result.MaxBitrateMbps = ArdOptions.ResolveMaxBitrateMbps(BitrateBox.IsChecked == true, BitrateValueBox.Text, Result.MaxBitrateMbps);
            DialogResult = true;
            Close();
        }

        private void Bitrate_Changed(object sender, RoutedEventArgs e) => ShowBitrateState();

        private void ShowBitrateState()
        {
            // The check covers the handler firing while InitializeComponent is still building the
            // controls and BitrateFields is not yet assigned.
            if (BitrateFields == null) return;
            var limited = BitrateBox.IsChecked == true;
            BitrateFields.IsEnabled = limited;
            BitrateFields.Opacity = limited ? 1 : 0.45;
        }

        private void ShowHiDpiState()
        {
            // HiDPI scaling is offered only in private mode; in mirror mode the box is disabled
            // and dimmed, but its checked state is kept and Ok_Click still saves it.
            var privateMode = PrivateRadio.IsChecked == true;
            HiDpiBox.IsEnabled = privateMode;
            HiDpiBox.Opacity = privateMode ? 1 : 0.45;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
