/*
 * Edits a copy of RDP connection options in a modal WPF window. The constructor clones the
 * incoming options into Result, translates every label, and fills each combo box and check box
 * from that copy. Combo boxes are matched by their item Tag strings. Two handlers on the engine
 * picker enable or grey out the controls that only the RenlaNia engine supports. Ok_Click reads
 * every control back into Result, using a default wherever a tag is missing or cannot be parsed.
 * It clears EngineChoiceMade only when the engine really changed. Both Ok_Click and Cancel_Click
 * set DialogResult before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Models;
using TerminalManager.Localization;

namespace TerminalManager.Views;

public partial class RdpSettingsDialog : Window
{
    /// <summary>
    /// Starts as the object returned by options.Clone(), so edits made here never go through the
    /// caller's reference; Ok_Click overwrites every field the dialog shows.
    /// </summary>
    public RdpOptions Result { get; private set; }

    /// <summary>
    /// linkAgentChosen affects only the gateway box and its note. InitializeComponent must run
    /// first because every later step reads named controls, and Localize runs before selection so
    /// the items already have their translated text.
    /// </summary>
    public RdpSettingsDialog(RdpOptions options, bool linkAgentChosen = false)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        // Cloning happens before the engine check below, so the forced "activex" value is written
        // into Result.
        Result = options.Clone();
        Localize();

        // Engine picker: if the RenlaNia control isn't available, the primary
        // choice isn't shown and the dialog opens on the built-in one instead.
        if (!TerminalManager.Controls.RenlaNiaControl.IsAvailable)
        {
            EngineHeader.Visibility = Visibility.Collapsed;
            EngineBox.Visibility = Visibility.Collapsed;
            Result.Engine = "activex";
        }
        SelectByTag(EngineBox, Result.Engine);
        // Captured after the forced switch to "activex" and after SelectByTag's fallback, so
        // neither counts as a user change. For example, a stored "auto" matches no tag, the first
        // item "renlania" gets selected, and that becomes the baseline.
        _engineShown = TagOf(EngineBox);

        // Display
        SelectByTag(ColorDepthBox, Result.ColorDepth.ToString());
        // A stored ConnectionQuality that matches no item tag falls back to whatever item is
        // already selected, or to the first item.
        SelectByTag(QualityBox, Result.ConnectionQuality);

        // Audio
        SelectByTag(AudioBox, Result.AudioMode);

        // Security
        SelectByTag(AuthLevelBox, Result.AuthLevel.ToString());
        AdminSessionCheck.IsChecked = Result.AdminSession;

        // Display / resources
        MultimonCheck.IsChecked = Result.UseMultimon;
        HiDpiCheck.IsChecked = Result.HiDpiScaling;
        // The engine selection was set before this subscription, so the direct call right after it
        // brings the multimon box into line with the starting engine.
        EngineBox.SelectionChanged += (_, _) => UpdateMultimonAvailability();
        UpdateMultimonAvailability();
        ClipboardCheck.IsChecked = Result.RedirectClipboard;
        DrivesCheck.IsChecked = Result.RedirectDrives;
        PrintersCheck.IsChecked = Result.RedirectPrinters;
        MicrophoneCheck.IsChecked = Result.CaptureAudio;

        // RenlaNia engine features
        GfxCheck.IsChecked = Result.EnableGfx;
        RemoteFxCheck.IsChecked = Result.RemoteFx;
        SmartcardCheck.IsChecked = Result.RedirectSmartcards;
        DomainBox.Text = Result.Domain ?? "";
        GatewayBox.Text = Result.GatewayHost ?? "";
        // This runs after GatewayBox.Text is filled, so a stored gateway stays visible even when
        // the box is disabled.
        ApplyLinkRoute(GatewayBox, GatewayLinkNote, linkAgentChosen);
        EngineBox.SelectionChanged += (_, _) => UpdateNativeFeatureAvailability();
        // Also needed at startup, for the same reason as UpdateMultimonAvailability:
        // SelectionChanged fired before this handler was attached.
        UpdateNativeFeatureAvailability();
    }

    /// <summary>
    /// A connection routed through a BURSUlink agent cannot also use an RD Gateway, so the
    /// gateway box is greyed out and a note explains why.
    /// </summary>
    public static void ApplyLinkRoute(System.Windows.Controls.TextBox gatewayBox, System.Windows.Controls.TextBlock note, bool agentChosen)
    {
        // Disabling the box does not clear its text, so Ok_Click still saves whatever gateway host
        // it holds.
        gatewayBox.IsEnabled = !agentChosen;
        note.Text = agentChosen ? TerminalManager.Localization.LocalizationService.T(
            "A connection that goes through a BURSUlink agent cannot also use an RD Gateway.") : "";
        note.Visibility = agentChosen ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The engine the dialog opened on — so only an actual engine change clears EngineChoiceMade.</summary>
    private string _engineShown = "auto";

    /// <summary>
    /// Compares the engine tag exactly and case-sensitively with "renlania". Disabled boxes keep
    /// their checked state, and Ok_Click stores it unchanged.
    /// </summary>
    private void UpdateNativeFeatureAvailability()
    {
        bool native = TagOf(EngineBox) == "renlania";
        foreach (var cb in new[] { GfxCheck, RemoteFxCheck, SmartcardCheck })
        { cb.IsEnabled = native; cb.Opacity = native ? 1 : 0.5; }
        AdvancedHeader.Opacity = native ? 1 : 0.5;
    }

    private void Localize()
    {
        Title = LocalizationService.T("RDP options");
        TitleText.Text = LocalizationService.T("RDP options");
        SubtitleText.Text = LocalizationService.T("Display, performance, local resources and security for this RDP connection.");
        EngineHeader.Text = LocalizationService.T("RDP engine");
        EngineActiveX.Content = LocalizationService.T("Microsoft RDP (built-in) - alternative");
        EngineRenlaNia.Content = LocalizationService.T("RenlaNia (primary engine)");
        DisplayHeader.Text = LocalizationService.T("Display");
        ColorDepthLabel.Text = LocalizationService.T("Colour depth");
        QualityLabel.Text = LocalizationService.T("Connection quality");
        MultimonCheck.Content = LocalizationService.T("Use all monitors (multimon)");
        HiDpiCheck.Content = LocalizationService.T("Sharp picture on Retina / HiDPI screens");
        ResourcesHeader.Text = LocalizationService.T("Local resources");
        ClipboardCheck.Content = LocalizationService.T("Clipboard");
        DrivesCheck.Content = LocalizationService.T("Local drives");
        PrintersCheck.Content = LocalizationService.T("Printers");
        MicrophoneCheck.Content = LocalizationService.T("Microphone (audio capture)");
        AudioLabel.Text = LocalizationService.T("Remote audio");
        AudioLocal.Content = LocalizationService.T("Play on this computer");
        AudioRemote.Content = LocalizationService.T("Play on remote computer");
        AudioNone.Content = LocalizationService.T("Do not play");
        AdvancedHeader.Text = LocalizationService.T("Engine features (RenlaNia)");
        GfxCheck.Content = LocalizationService.T("Hardware graphics (GFX / H.264)");
        RemoteFxCheck.Content = LocalizationService.T("RemoteFX");
        SmartcardCheck.Content = LocalizationService.T("Smart-card redirection");
        SecurityHeader.Text = LocalizationService.T("Security");
        AuthLevelLabel.Text = LocalizationService.T("Server authentication");
        AuthWarn.Content = LocalizationService.T("Warn if authentication fails (recommended)");
        AuthConnect.Content = LocalizationService.T("Connect anyway");
        AuthRefuse.Content = LocalizationService.T("Do not connect if it fails");
        AdminSessionCheck.Content = LocalizationService.T("Connect to the console (admin session)");
        AdminSessionCheck.ToolTip = LocalizationService.T("Connect to this host itself, past the RD Connection Broker — the way an administrator reaches one particular RDS Session Host.");
        DomainLabel.Text = LocalizationService.T("Domain (optional)");
        GatewayLabel.Text = LocalizationService.T("RD Gateway host (optional)");
        CancelBtn.Content = LocalizationService.T("Cancel");
        OkBtn.Content = LocalizationService.T("OK");
        QLan.Content = LocalizationService.T("LAN (all effects)");
        QBroadband.Content = LocalizationService.T("Broadband");
        QLow.Content = LocalizationService.T("Low (no effects)");
        QAuto.Content = LocalizationService.T("Auto");
    }

    /// <summary>
    /// Tag comparison is exact and case-sensitive. If nothing matches, an item already selected
    /// (for example by the XAML) is kept; otherwise index 0 is chosen. For example, a ColorDepth of
    /// 24 with no "24" tag leaves the first depth item selected. An item that is not a ComboBoxItem
    /// would make the foreach cast throw.
    /// </summary>
    private static void SelectByTag(ComboBox box, string tag)
    {
        foreach (ComboBoxItem item in box.Items)
        {
            if (item.Tag?.ToString() == tag)
            {
                box.SelectedItem = item;
                return;
            } 
        }
        if (box.SelectedItem == null)
        {
            box.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Returns "" when nothing is selected or the item has no Tag, and Ok_Click treats "" as "use
    /// the default".
    /// </summary>
    private static string TagOf(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

    /// <summary>
    /// Besides disabling the box, the tooltip gives the reason. Setting ToolTip to null removes it
    /// when the engine is RenlaNia.
    /// </summary>
    private void UpdateMultimonAvailability()
    {
        bool braromex = TagOf(EngineBox) == "renlania";
        MultimonCheck.IsEnabled = braromex;
        MultimonCheck.Opacity = braromex ? 1 : 0.5;
        MultimonCheck.ToolTip = braromex ? null : LocalizationService.T(
            "Multiple monitors are supported only by the RenlaNia engine.");
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // An empty tag only happens with no selection. In that case the choice follows
        // availability, so it is "renlania" when the control is available and "activex" otherwise.
        string chosen = TagOf(EngineBox) is { Length: > 0 } t ? t : (TerminalManager.Controls.RenlaNiaControl.IsAvailable ? "renlania" : "activex");
        // The comparison ignores case, so "ActiveX" against "activex" counts as no change. When
        // the engines match, EngineChoiceMade keeps the value cloned from the caller's options.
        if (!string.Equals(_engineShown, chosen, StringComparison.OrdinalIgnoreCase))
        {
            Result.EngineChoiceMade = false;
        }
        Result.Engine = chosen;
        // Fallbacks when the tag is empty or not numeric: colour depth 32, quality "auto", audio
        // "local", auth level 2. These are the same whether or not the stored value was different.
        Result.ColorDepth = int.TryParse(TagOf(ColorDepthBox), out var cd) ? cd : 32;
        Result.ConnectionQuality = TagOf(QualityBox) is { Length: > 0 } q ? q : "auto";
        Result.AudioMode = TagOf(AudioBox) is { Length: > 0 } a ? a : "local";
        Result.AuthLevel = int.TryParse(TagOf(AuthLevelBox), out var lv) ? lv : 2;
        Result.AdminSession = AdminSessionCheck.IsChecked == true;
        Result.UseMultimon = MultimonCheck.IsChecked == true;
        Result.HiDpiScaling = HiDpiCheck.IsChecked == true;
        Result.RedirectClipboard = ClipboardCheck.IsChecked == true;
        Result.RedirectDrives = DrivesCheck.IsChecked == true;
        Result.RedirectPrinters = PrintersCheck.IsChecked == true;
        Result.CaptureAudio = MicrophoneCheck.IsChecked == true;
        Result.EnableGfx = GfxCheck.IsChecked == true;
        Result.RemoteFx = RemoteFxCheck.IsChecked == true;
        Result.RedirectSmartcards = SmartcardCheck.IsChecked == true;
        // Blank or whitespace-only text becomes null rather than an empty string. Other text is
        // trimmed, so " corp " is saved as "corp".
        Result.Domain = string.IsNullOrWhiteSpace(DomainBox.Text) ? null : DomainBox.Text.Trim();
        Result.GatewayHost = string.IsNullOrWhiteSpace(GatewayBox.Text) ? null : GatewayBox.Text.Trim();
        // DialogResult true is what ShowDialog returns to the caller as the signal that Result
        // holds the edits.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Result is not reset here, so after Cancel it still holds the clone, including any engine
        // switched to "activex" in the constructor.
        DialogResult = false;
        Close();
    }
}
