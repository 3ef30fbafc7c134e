using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using WpfButton = System.Windows.Controls.Button;
using WpfRadioButton = System.Windows.Controls.RadioButton;

namespace TerminalManager.Views;

/// <summary>
/// The settings window's start: the fields the rest of the window reads, the UI built in code
/// (SettingsWindow.Layout), its texts and choices, and every control loaded from the settings as they
/// are now. Save (SettingsWindow.Save) writes them back.
/// </summary>
public partial class SettingsWindow
{
    /// <param name="dbName">The open database, shown in the title.</param>
    /// <param name="onImport">Runs the main window's import.</param>
    /// <param name="onExport">Opens the main window's export menu at a button.</param>
    /// <param name="db">The open database.</param>
    /// <param name="canEditRow">Whether the signed-in user may change a connection.</param>
    /// <param name="openSessionCount">How many sessions are open, for the switch question.</param>
    public SettingsWindow(string dbName, Action onImport, Action<WpfButton> onExport, DatabaseService db,
        Func<Client, bool> canEditRow, Func<int> openSessionCount)
    {
        _onImport = onImport;
        _onExport = onExport;
        _db = db;
        _canEditRow = canEditRow;
        _openSessionCount = openSessionCount;
        var settings = SettingsService.Load();
        // The theme, language and database settings as they were on opening are kept so the rest
        // of the window can tell later whether any of them changed.
        _originalTheme = settings.ThemeMode;
        _originalLanguage = settings.LanguageCode;
        _originalDatabaseSignature = DatabaseSignature(settings);

        // Everything below reads named controls, so this has to come first.
        InitializeComponent();
        Title = string.IsNullOrWhiteSpace(dbName)
            ? LocalizationService.T("Settings")
            : LocalizationService.T("Settings") + " — " + dbName;
        Icon = AppIcon.Default;
        Width = 920;
        Height = 680;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "Brush.Bg");
        SetResourceReference(ForegroundProperty, "Brush.TextPrimary");
        MonitorWorkAreas.CapHeightToMonitor(this);
        // This needs the PostgreSQL boxes to exist, so it follows InitializeComponent. LoadValues
        // writes through it.
        _pgForm = new PostgreSqlFormControls(PgHostBox, PgPortBox, PgDatabaseBox, PgUsernameBox, PgPasswordBox, PgEncryptionBox);

        // The order matters. LoadChoices fills the lists that LoadValues then selects from by tag.
        // BuildNavigation registers the page names before InitSettingsNavigation pairs the rail
        // with the pages.
        LoadTexts();
        LoadChoices();
        BuildNavigation();
        InitSettingsNavigation();
        InitSettingsRows();
        LoadValues(settings);
        ApplyPamSettings(settings);
        BuildHotkeyLegend(settings);

        // The matching Closed handler unhooks this again.
        MasterPasswordSetup.VaultCreated += OnVaultCreated;
        Closed += UnsubscribeVaultCreated;
        // These refreshes wait until the window is loaded. The async ones are started and not
        // awaited, so the window opens without waiting for them.
        Loaded += (_, _) =>
        {
            UpdateDatabaseModePanels();
            RefreshMasterPwdStatus();
            RefreshRememberMasterState();
            RefreshAccountDetail();
            RefreshAiKeys();
            ShowArdBitrateState();
            _ = RefreshCloudProviderAsync();
            // The cloud database list is fetched on opening only in cloud mode.
            if (settings.IsBraromexCloudMode)
                _ = AutoLoadBraromexCloudDatabasesAsync();
        };
    }

    /// <summary>Every control set to what the settings hold now.</summary>
    private void LoadValues(AppSettings s)
    {
        // Database
        if (s.IsPamGatewayMode)
            DatabaseModeBox.Items.Add(new ComboBoxItem { Tag = AppSettings.PamGatewayDatabaseMode, Content = LocalizationService.T("PAM gateway") });
        // This comes after the gateway entry is added, so a gateway mode can be selected.
        SelectDatabaseMode(s.DatabaseMode);
        PathBox.Text = s.DatabasePath;
        // A missing connection string becomes empty, so Parse always gets a string.
        _savedPgConnection = s.GetPostgreSqlConnectionString() ?? "";
        _pgForm!.Write(PostgreSqlConnectionForm.Parse(_savedPgConnection));
        BraromexCloudPortalUrlBox.Text = s.BraromexCloudPortalUrl;

        // Appearance
        SelectThemeItem(s.ThemeMode);
        SelectLanguageItem(s.LanguageCode);
        ShowConnectionMarksCheck.IsChecked = s.ShowConnectionMarks;
        ShowWelcomeCheck.IsChecked = s.ShowWelcomeTab;
        SessionTabsOnLeftCheck.IsChecked = s.SessionTabsOnLeft;
        SelectComboByTag(TermSchemeBox, s.TerminalScheme);
        PopulateTerminalFonts();
        // An empty font name, or one not among the fonts listed, shows the default label instead.
        // PopulateTerminalFonts must run before this.
        TermFontBox.SelectedItem = string.IsNullOrWhiteSpace(s.TerminalFontFamily) || !TermFontBox.Items.Contains(s.TerminalFontFamily)
            ? DefaultFontLabel : s.TerminalFontFamily;
        // The invariant culture makes the text match the tags that LoadChoices builds the same
        // way, whatever the user's culture.
        SelectComboByTag(TermFontSizeBox, s.TerminalFontSize.ToString(CultureInfo.InvariantCulture));
        TermHighlightCheck.IsChecked = s.TerminalHighlightKeywords;
        HotkeysCheck.IsChecked = s.HotkeysEnabled;

        // Security
        PopulateClipboardClear(s.ClipboardClearSeconds);
        // Numbers go into text boxes in the invariant culture so they read the same in every
        // culture.
        MinPasswordLengthBox.Text = s.MinimumPasswordLength.ToString(CultureInfo.InvariantCulture);
        RequireLowercaseCheck.IsChecked = s.PasswordRequireLowercase;
        RequireUppercaseCheck.IsChecked = s.PasswordRequireUppercase;
        RequireDigitCheck.IsChecked = s.PasswordRequireDigit;
        RequireSpecialCheck.IsChecked = s.PasswordRequireSpecial;
        SelectTlsPolicy(s.EffectiveTlsPolicy);

        // SSH
        SelectHostKeyPolicy(s.SshHostKeyPolicy);
        SftpAutoOpenCheck.IsChecked = s.SftpAutoOpen;
        SftpFollowCwdCheck.IsChecked = s.SftpFollowShellCwd;
        DetectServerOsCheck.IsChecked = s.DetectServerOs;
        GlobalKeepAliveBox.Text = s.SshKeepAliveSeconds.ToString(CultureInfo.InvariantCulture);
        GlobalTimeoutBox.Text = s.SshConnectTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        TerminalTypeBox.Text = s.SshTerminalType;

        // RDP
        var rdp = s.RdpDefaults ?? new RdpOptions();
        // A missing policy becomes empty, which is the tag of the inherit choice.
        SelectPolicy(RdpCertPolicyBox, s.RdpCertificatePolicy ?? "");
        SelectComboByTag(RdpProbeTimeoutBox, s.RdpProbeTimeoutSeconds.ToString(CultureInfo.InvariantCulture));
        SelectComboByTag(RdpEngineBox, rdp.Engine);
        SelectComboByTag(RdpColorDepthBox, rdp.ColorDepth.ToString(CultureInfo.InvariantCulture));
        SelectComboByTag(RdpQualityBox, rdp.ConnectionQuality);
        SelectComboByTag(RdpAudioBox, rdp.AudioMode);
        RdpHiDpiCheck.IsChecked = rdp.HiDpiScaling;
        RdpClipboardCheck.IsChecked = rdp.RedirectClipboard;
        RdpDrivesCheck.IsChecked = rdp.RedirectDrives;
        RdpPrintersCheck.IsChecked = rdp.RedirectPrinters;
        RdpGfxCheck.IsChecked = rdp.EnableGfx;
        RdpRemoteFxCheck.IsChecked = rdp.RemoteFx;
        RdpSmartcardCheck.IsChecked = rdp.RedirectSmartcards;

        // VNC
        SelectPolicy(VncCertPolicyBox, s.VncCertificatePolicy ?? "");
        VncMaxUpdateRateBox.Text = s.VncMaxUpdateRate.ToString(CultureInfo.InvariantCulture);
        VncTimeoutBox.Text = s.VncConnectTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        SelectComboByTag(VncEncodingBox, AppSettings.NormalizeVncEncoding(s.VncPreferredEncoding));
        SelectComboByTag(VncScalingBox, s.VncScalingQuality);
        SelectComboByTag(VncEncryptionBox, AppSettings.NormalizeVncEncryption(s.VncEncryption));
        VncHideCursorCheck.IsChecked = s.VncHideLocalCursor;
        VncShareDesktopCheck.IsChecked = s.VncShareDesktop;

        // WinRM
        SelectPolicy(WinRmCertPolicyBox, s.WinRmCertificatePolicy ?? "");
        SelectComboByTag(WinRmShellBox, s.WinRmDefaultShell);
        WinRmUseTlsCheck.IsChecked = s.WinRmUseTlsByDefault;
        WinRmNoProfileCheck.IsChecked = s.WinRmNoProfile;
        WinRmTimeoutBox.Text = s.WinRmOperationTimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        WinRmEnvelopeBox.Text = s.WinRmMaxEnvelopeSizeKb.ToString(CultureInfo.InvariantCulture);
        WinRmCodepageBox.Text = s.WinRmCodepage.ToString(CultureInfo.InvariantCulture);

        // Apple Remote Desktop
        SelectPolicy(ArdCertPolicyBox, s.ArdCertificatePolicy ?? "");
        SelectComboByTag(ArdScreenModeBox, AppSettings.NormalizeArdScreenMode(s.ArdScreenMode));
        SelectComboByTag(ArdCodecBox, AppSettings.NormalizeArdVideoCodec(s.ArdVideoCodec));
        SelectComboByTag(ArdRefreshBox, ArdOptions.NormalizeRefreshRate(s.ArdRefreshRate).ToString(CultureInfo.InvariantCulture));
        // The limit box is ticked only when the stored rate normalizes to a value.
        ArdBitrateCheck.IsChecked = ArdOptions.NormalizeMaxBitrateMbps(s.ArdMaxBitrateMbps).HasValue;
        ArdBitrateBox.Text = ArdBitrateText(s.ArdMaxBitrateMbps);
        ArdAudioCheck.IsChecked = s.ArdAudio;
        ArdHiDpiCheck.IsChecked = s.ArdHiDpiScaling;

        // AI
        AiEnabledCheck.IsChecked = s.AiAssistantEnabled;
        AiAutoRunCheck.IsChecked = s.AiAutoRunReadOnly;
        // Only an admin may change auto-run. With no signed-in user it is disabled.
        AiAutoRunCheck.IsEnabled = AuthService.CurrentUser?.IsAdmin ?? false;
        AiShellIntegrationCheck.IsChecked = s.AiShellIntegrationEnabled;
        SelectComboByTag(AiDeepSeekThinkingBox, s.AiDeepSeekReasoningEffort);

        // Logs and other
        EnableLogsCheck.IsChecked = s.LoggingEnabled;
        LogSessionCheck.IsChecked = s.LogSessionOutput;
        // An empty log folder shows the default folder.
        LogPathBox.Text = string.IsNullOrWhiteSpace(s.LogDirectory) ? AppLog.DefaultDirectory : s.LogDirectory;
        RestoreSessionCheck.IsChecked = s.RestoreLastSessionOnStartup;
        AutoUpdateCheck.IsChecked = s.AutoUpdateCheckEnabled;
        ProblemReportsCheck.IsChecked = s.ProblemReportsEnabled;
    }

    /// <summary>The entries of every list whose items are not built elsewhere, each with the value it stands for as its tag.</summary>
    private void LoadChoices()
    {
        Options(ThemeBox, ("System", "Same as Windows"), ("Light", "Light"), ("Dark", "Dark"));
        // The radio buttons repeat the list's entries with the same content and tag.
        foreach (ComboBoxItem item in ThemeBox.Items)
            ThemeSegments.Children.Add(new WpfRadioButton { Content = item.Content, Tag = item.Tag, GroupName = "ThemeSegments", Margin = new Thickness(0, 0, 12, 0) });
        Options(DatabaseModeBox, ("Local", "Local database file"), ("PostgreSQL", "PostgreSQL server"), ("BURSUcloud", "BURSUcloud"));
        foreach (ComboBoxItem item in DatabaseModeBox.Items)
            DatabaseModeCards.Children.Add(new WpfRadioButton { Content = item.Content, Tag = item.Tag, GroupName = "DatabaseModeCards", Margin = new Thickness(0, 0, 12, 0) });
        Options(TermSchemeBox, ("classic", "Classic"), ("solarized-dark", "Solarized Dark"), ("dracula", "Dracula"), ("onedark", "One Dark"), ("light", "Light"));
        foreach (var size in new[] { 10, 11, 12, 13, 14, 15, 16, 18, 20, 22, 24 })
            TermFontSizeBox.Items.Add(new ComboBoxItem { Content = size.ToString(CultureInfo.InvariantCulture), Tag = size.ToString(CultureInfo.InvariantCulture) });

        // Choice fills items already declared in the layout. Options creates new ones.
        Choice(TlsTofu, "tofu", "Trust on first use");
        Choice(TlsStrict, "strict", "Only certificates Windows trusts");
        Choice(TlsOff, "off", "Do not check (unsafe)");
        Choice(HkTofu, "tofu", "Trust on first use, warn on change");
        Choice(HkStrict, "strict", "Only keys already known");
        Choice(HkOff, "off", "Do not check (unsafe)");
        foreach (var (inherit, tofu, strict, off) in new[]
        {
            (RdpCertInherit, RdpCertTofu, RdpCertStrict, RdpCertOff),
            (VncCertInherit, VncCertTofu, VncCertStrict, VncCertOff),
            (WinRmCertInherit, WinRmCertTofu, WinRmCertStrict, WinRmCertOff),
            (ArdCertInherit, ArdCertTofu, ArdCertStrict, ArdCertOff),
        })
        {
            // The empty tag stands for using the general rule.
            Choice(inherit, "", "Same as the general certificate rule");
            Choice(tofu, "tofu", "Trust on first use");
            Choice(strict, "strict", "Only certificates Windows trusts");
            Choice(off, "off", "Do not check (unsafe)");
        }
        Choice(RdpEngineRenlaNia, "renlania", "Built-in engine");
        Choice(RdpEngineActiveX, "activex", "Windows Remote Desktop control");
        Choice(RdpQAuto, "auto", "Detect automatically");
        Choice(RdpQLan, "lan", "LAN");
        Choice(RdpQBroadband, "broadband", "Broadband");
        Choice(RdpQLow, "low", "Low speed");
        Choice(RdpAudioLocal, "local", "Play on this computer");
        Choice(RdpAudioRemote, "remote", "Play on the remote computer");
        Choice(RdpAudioNone, "none", "Do not play");
        Options(RdpProbeTimeoutBox, ("3", "3 s"), ("5", "5 s"), ("10", "10 s"), ("15", "15 s"), ("30", "30 s"));
        Options(RdpColorDepthBox, ("32", "32-bit"), ("24", "24-bit"), ("16", "16-bit"), ("15", "15-bit"));
        Choice(VncScalingSmooth, "smooth", "Smooth");
        Choice(VncScalingCrisp, "crisp", "Crisp");
        Options(VncEncodingBox, ("auto", "Automatic"), ("tight", "Tight"), ("zrle", "ZRLE"), ("zlib", "Zlib"), ("hextile", "Hextile"), ("raw", "Raw"));
        Options(VncEncryptionBox, ("require", "Require encryption"), ("prefer", "Prefer encryption"), ("off", "No encryption"));
        Choice(WinRmShellPowerShell, "powershell", "PowerShell");
        Choice(WinRmShellCmd, "cmd", "Command Prompt");
        Choice(ArdModePrivate, "private", "Private session");
        Choice(ArdModeMirror, "mirror", "Share the screen");
        Choice(ArdCodecH264, "h264", "H.264");
        Choice(ArdCodecHevc, "hevc", "HEVC");
        Choice(ArdRefresh60, "60", "60 Hz");
        Choice(ArdRefresh30, "30", "30 Hz");
        Options(AiDeepSeekThinkingBox, ("high", "Think thoroughly"), ("max", "Think as long as it takes"), ("off", "Answer without thinking"));
        // The list is editable so a terminal type not offered here can be typed in.
        TerminalTypeBox.IsEditable = true;
        foreach (var type in new[] { "xterm-256color", "xterm", "vt100", "linux" })
            TerminalTypeBox.Items.Add(type);
    }

    /// <summary>
    /// One radio button per page in the rail; each is bound to its page's IsSelected by name,
    /// which is how InitSettingsNavigation pairs them.
    /// </summary>
    private void BuildNavigation()
    {
        // A fresh name scope is what lets RegisterName and the ElementName bindings below find the
        // pages.
        NameScope.SetNameScope(this, new NameScope());
        var pages = new (TabItem Tab, string Name, string Header)[]
        {
            (DatabaseTab, nameof(DatabaseTab), "Database"),
            (AppearanceTab, nameof(AppearanceTab), "Appearance"),
            (SecurityTab, nameof(SecurityTab), "Security"),
            (DataTab, nameof(DataTab), "Import and export"),
            (SshTab, nameof(SshTab), "SSH"),
            (RdpTab, nameof(RdpTab), "Remote Desktop"),
            (VncTab, nameof(VncTab), "VNC"),
            (WinRmTab, nameof(WinRmTab), "WinRM"),
            (ArdTab, nameof(ArdTab), "Apple screen sharing"),
            (AiTab, nameof(AiTab), "AI assistant"),
            (LogsTab, nameof(LogsTab), "Logs"),
            (OtherTab, nameof(OtherTab), "Other"),
        };
        foreach (var (tab, name, header) in pages)
        {
            // The binding looks the page up by this name, so Name and RegisterName must agree.
            tab.Name = name;
            tab.Header = LocalizationService.T(header);
            RegisterName(name, tab);
            var entry = new WpfRadioButton
            {
                Content = LocalizationService.T(header),
                GroupName = "SettingsNav",
                Margin = new Thickness(8, 2, 8, 2),
                Padding = new Thickness(6, 4, 6, 4),
            };
            // Two-way: clicking an entry selects its page, and selecting a page checks its entry.
            entry.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new Binding(nameof(TabItem.IsSelected)) { ElementName = name, Mode = BindingMode.TwoWay });
            // Hidden pages (a gateway database hides several) hide their entry too.
            entry.SetBinding(VisibilityProperty, new Binding(nameof(Visibility)) { Source = tab });
            SettingsNavList.Children.Add(entry);
            // Rows are marked only on pages whose content is a ScrollViewer holding a StackPanel.
            if (tab.Content is ScrollViewer { Content: StackPanel page })
                MarkSettingRows(page);
        }
        // Selecting the first page also checks its entry through the binding.
        SettingsTabs.SelectedIndex = 0;
        SettingsRail.Width = 210;
        SettingsRail.Padding = new Thickness(0, 8, 0, 8);
        SettingsRail.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Brush.SecondaryBg");
        SettingsSearchBox.Margin = new Thickness(8, 0, 8, 8);
    }

    /// <summary>
    /// Gives every element stacked on a page (inside its vertical sections) the SetField style,
    /// which is what the settings search (SettingsWindow.SearchIndex) takes for a setting row.
    /// </summary>
    private void MarkSettingRows(Panel stack)
    {
        // FindResource throws if the style is missing.
        var field = (Style)FindResource("SetField");
        foreach (var child in stack.Children.OfType<FrameworkElement>())
        {
            // Vertical panels are sections and are searched further. Any other element, including
            // a horizontal panel, counts as one row.
            if (child is StackPanel { Orientation: Orientation.Vertical } section)
                MarkSettingRows(section);
            else
                child.Style ??= field;
        }
    }

    /// <summary>
    /// Adds one new item per pair, with the tag as given and the text translated.
    /// </summary>
    private static void Options(ComboBox box, params (string Tag, string Text)[] items)
    {
        foreach (var (tag, text) in items)
            box.Items.Add(new ComboBoxItem { Tag = tag, Content = LocalizationService.T(text) });
    }

    /// <summary>
    /// Sets the tag and translated text on an item the layout already holds.
    /// </summary>
    private static void Choice(ComboBoxItem item, string tag, string text)
    {
        item.Tag = tag;
        item.Content = LocalizationService.T(text);
    }
}
