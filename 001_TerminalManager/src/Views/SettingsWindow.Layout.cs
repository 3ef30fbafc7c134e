/*
 * Builds the settings window's whole control tree in code rather than markup. InitializeComponent
 * creates the controls, subscribes their events to handler methods of the partial class, and
 * stores them in internal fields so the rest of the window can fill and read them. The small
 * static helpers nest panels by adding children in argument order, so the order of arguments is
 * the order on screen. The tabs go into one TabControl. A collapsed search results panel shares
 * the tabs' grid cell, a footer carries the unsaved-changes marker with Cancel and Save, and the
 * navigation rail spans the left column.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace TerminalManager.Views
{
    public partial class SettingsWindow : Window
    {
        // --- Navigation rail -----------------------------------------------------
        internal Border SettingsRail;
        /// <summary>
        /// These fields hold nothing until InitializeComponent assigns them, so any code that reads
        /// them has to run after that call.
        /// </summary>
        internal TextBox SettingsSearchBox;
        internal TextBlock SettingsSearchPlaceholder;
        internal Button SettingsSearchClear;
        internal ScrollViewer SettingsNavScroll;
        internal StackPanel SettingsNavList;
        internal TabControl SettingsTabs;

        // --- Database -------------------------------------------------------------
        internal TabItem DatabaseTab;
        /// <summary>
        /// Several panels are declared per line. Most are assigned inline inside the tree
        /// expression in InitializeComponent, which makes the field and its place in the layout the
        /// same object.
        /// </summary>
        internal StackPanel DatabaseSection, LocalDatabasePanel, PostgreSqlDatabasePanel, BraromexCloudDatabasePanel, BraromexCloudAccountDetailRow, PamGatewayPanel, MigrateDatabasePanel;
        internal TextBlock DatabaseModeAdminHint, DatabaseModeHeading, CloudModeHint, PgPasswordMask, PgStatusText, BraromexCloudAccountStatus, BraromexCloudAccountDetail, BraromexCloudPickHint, BraromexCloudPickAdminOnly, BraromexCloudDatabaseHint, PamLoginValue, PamAddressValue, PamUntilValue, PamCertificateValue, PamLeaveHint;
        internal Border DatabaseModeSection, BraromexCloudGoogleBadge, BraromexCloudMicrosoftBadge, BraromexCloudAppleBadge, BraromexCloudGitHubBadge, BraromexCloudPasswordBadge, MigrateDatabaseSeparator;
        internal ComboBox DatabaseModeBox, PgEncryptionBox, BraromexCloudDatabaseBox;
        internal UniformGrid DatabaseModeCards;
        internal TextBox PathBox, PgHostBox, PgPortBox, PgDatabaseBox, PgUsernameBox, BraromexCloudPortalUrlBox;
        internal PasswordBox PgPasswordBox;
        internal Button PgTestButton, PgExportButton, PgImportButton, BraromexCloudSignOutBtn, BraromexCloudRefreshBtn, PamSignOutBtn, PamForgetCertificateBtn, MigrateDatabaseBtn;

        // --- Appearance -----------------------------------------------------------
        internal TabItem AppearanceTab;
        internal ComboBox ThemeBox, LanguageBox, TermSchemeBox, TermFontBox, TermFontSizeBox;
        internal StackPanel ThemeSegments;
        internal Border ShowConnectionMarksRow, TermPreview, HotkeysLegendRow;
        internal CheckBox ShowConnectionMarksCheck, ShowWelcomeCheck, SessionTabsOnLeftCheck, TermHighlightCheck, HotkeysCheck;
        internal TextBlock ShowConnectionMarksText, ShowConnectionMarksHint, TerminalHeader, TerminalSubtitle, TermSchemeLabel, TermFontLabel, TermFontSizeLabel, TermHighlightHint, TermPreviewText, HotkeysTitle;
        internal Button HotkeysToggleBtn;
        internal UniformGrid HotkeysLegend;

        // --- Security -------------------------------------------------------------
        internal TabItem SecurityTab;
        internal StackPanel DatabaseVaultSection, UnlockVaultPanel, ClipboardSection, SecuritySection, TlsPolicySection;
        internal TextBlock DatabaseAdminHint, DatabaseOwnerHint, MasterPwdStatus, MasterPwdManageDesc, UnlockPasswordPlaceholder, UnlockForgotLink, UnlockAskAdminText, RecoveryKeyStatus, RememberMasterStatus, MinPasswordLengthHint, TlsPolicyLabel, TlsPolicyHint, FtpsTrustedLabel, ForgetFtpsHostsHint, FtpsTrustedCount;
        internal Border MasterPwdPill;
        internal Button MasterPwdBtn, ChangeMasterPwdBtn, UnlockVaultBtn, RecoveryKeyBtn, RememberMasterBtn, ForgetMasterBtn, ClearWebDataBtn, ForgetWebPermissionsBtn, ForgetWebCertsBtn, ForgetFtpsHostsBtn;
        internal PasswordBox UnlockPasswordBox;
        internal Grid RecoveryKeyPanel, RememberMasterPanel;
        internal ComboBox ClipboardClearCombo, TlsPolicyBox;
        internal TextBox MinPasswordLengthBox;
        internal CheckBox RequireLowercaseCheck, RequireUppercaseCheck, RequireDigitCheck, RequireSpecialCheck;
        /// <summary>
        /// Items adds these to TlsPolicyBox in this order, so their SelectedIndex values are Tofu
        /// 0, Strict 1 and Off 2. Reordering the Items call changes those indices.
        /// </summary>
        internal ComboBoxItem TlsTofu, TlsStrict, TlsOff;

        // --- Data -----------------------------------------------------------------
        internal TabItem DataTab;
        internal StackPanel DataSection;
        internal Button ImportDataBtn, ExportDataBtn, ImportDatabaseBtn, ExportDatabaseBtn;

        // --- SSH ------------------------------------------------------------------
        internal TabItem SshTab;
        internal TextBlock SshSecurityHeader, HostKeyPolicyLabel, HostKeyHint, KnownHostsLabel, ForgetHostsHint, SshTrustedCount, SshSessionHeader, SftpAutoOpenText, SftpFollowCwdText, SftpFollowCwdHint, DetectServerOsText, DetectServerOsHint, GlobalKeepAliveLabel, GlobalTimeoutLabel, TerminalTypeLabel;
        internal Border SshTrustCard, SftpAutoOpenRow, SftpFollowCwdRow, DetectServerOsRow;
        internal ComboBox HostKeyPolicyBox, TerminalTypeBox;
        /// <summary>
        /// Added to HostKeyPolicyBox as Tofu, Strict and Off, at indices 0, 1 and 2.
        /// </summary>
        internal ComboBoxItem HkTofu, HkStrict, HkOff;
        internal Button ForgetHostsBtn;
        internal CheckBox SftpAutoOpenCheck, SftpFollowCwdCheck, DetectServerOsCheck;
        internal TextBox GlobalKeepAliveBox, GlobalTimeoutBox;

        // --- RDP ------------------------------------------------------------------
        internal TabItem RdpTab;
        internal TextBlock RdpDefaultsHint, RdpSecurityHeader, RdpCertPolicyLabel, RdpCertPolicyHint, RdpProbeTimeoutLabel, RdpProbeTimeoutHint, RdpTrustedLabel, ForgetRdpHostsHint, RdpTrustedCount, RdpSessionHeader, RdpEngineLabel, RdpEngineHint, RdpEngineExplain, RdpColorDepthLabel, RdpQualityLabel, RdpAudioLabel, RdpResourcesLabel;
        internal ComboBox RdpCertPolicyBox, RdpProbeTimeoutBox, RdpEngineBox, RdpColorDepthBox, RdpQualityBox, RdpAudioBox;
        /// <summary>
        /// The per-protocol certificate boxes list Inherit first, so Inherit sits at index 0 and
        /// Tofu, Strict and Off follow at 1 to 3. The quality items run Auto, Lan, Broadband and
        /// Low at 0 to 3.
        /// </summary>
        internal ComboBoxItem RdpCertInherit, RdpCertTofu, RdpCertStrict, RdpCertOff, RdpEngineRenlaNia, RdpEngineActiveX, RdpQAuto, RdpQLan, RdpQBroadband, RdpQLow, RdpAudioLocal, RdpAudioRemote, RdpAudioNone;
        internal Button ForgetRdpHostsBtn, ResetEngineChoiceBtn;
        internal CheckBox RdpHiDpiCheck, RdpClipboardCheck, RdpDrivesCheck, RdpPrintersCheck, RdpGfxCheck, RdpRemoteFxCheck, RdpSmartcardCheck;

        // --- VNC ------------------------------------------------------------------
        internal TabItem VncTab;
        internal TextBlock VncDefaultsHint, VncSecurityHeader, VncCertPolicyLabel, VncCertPolicyHint, VncTrustedLabel, VncTrustedHint, ForgetVncHostsHint, VncTrustedCount, VncSessionHeader, VncMaxRateLabel, VncMaxRateHint, VncTimeoutLabel, VncEncodingLabel, VncScalingLabel, VncEncryptionLabel, VncHideCursorHint;
        internal ComboBox VncCertPolicyBox, VncEncodingBox, VncScalingBox, VncEncryptionBox;
        internal ComboBoxItem VncCertInherit, VncCertTofu, VncCertStrict, VncCertOff, VncScalingSmooth, VncScalingCrisp;
        internal Button ForgetVncHostsBtn;
        internal TextBox VncMaxUpdateRateBox, VncTimeoutBox;
        internal CheckBox VncHideCursorCheck, VncShareDesktopCheck;

        // --- WinRM ----------------------------------------------------------------
        internal TabItem WinRmTab;
        internal TextBlock WinRmDefaultsHint, WinRmSecurityHeader, WinRmCertPolicyLabel, WinRmCertPolicyHint, WinRmTrustedLabel, WinRmTrustedHint, ForgetWinRmHostsHint, WinRmTrustedCount, WinRmSessionHeader, WinRmShellLabel, WinRmShellHint, WinRmTimeoutLabel, WinRmTuningHint, WinRmEnvelopeLabel, WinRmCodepageLabel, WinRmCodepageHint;
        internal ComboBox WinRmCertPolicyBox, WinRmShellBox;
        internal ComboBoxItem WinRmCertInherit, WinRmCertTofu, WinRmCertStrict, WinRmCertOff, WinRmShellPowerShell, WinRmShellCmd;
        internal Button ForgetWinRmHostsBtn;
        internal CheckBox WinRmUseTlsCheck, WinRmNoProfileCheck;
        internal TextBox WinRmTimeoutBox, WinRmEnvelopeBox, WinRmCodepageBox;

        // --- ARD ------------------------------------------------------------------
        internal TabItem ArdTab;
        internal TextBlock ArdDefaultsHint, ArdScreenHeader, ArdScreenModeLabel, ArdScreenModeHint, ArdRequirementsLabel, ArdRequirementsHint, ArdSessionHeader, ArdCodecLabel, ArdCodecHint, ArdRefreshLabel, ArdRefreshHint, ArdBitrateHint, ArdBitrateUnit, ArdTrustHeader, ArdTrustLabel, ArdTrustHint, ArdInheritNote, ArdForgetHostsHint, ArdTrustedCount;
        internal ComboBox ArdScreenModeBox, ArdCodecBox, ArdRefreshBox, ArdCertPolicyBox;
        /// <summary>
        /// The ARD certificate items use the same order as the RDP ones, from Inherit at 0 to Off
        /// at 3.
        /// </summary>
        internal ComboBoxItem ArdModePrivate, ArdModeMirror, ArdCodecH264, ArdCodecHevc, ArdRefresh60, ArdRefresh30, ArdCertInherit, ArdCertTofu, ArdCertStrict, ArdCertOff;
        internal CheckBox ArdBitrateCheck, ArdAudioCheck, ArdHiDpiCheck;
        internal StackPanel ArdBitrateFields;
        internal TextBox ArdBitrateBox;
        internal Button ArdForgetHostsBtn;

        // --- AI -------------------------------------------------------------------
        internal TabItem AiTab;
        internal TextBlock AiIntro, AiEnabledText, AiEnabledHint, AiKeysLabel, AiKeysHint, AiKeysEmpty, AiSubscriptionNote, AiAutoRunText, AiAutoRunHint, AiPrivacyNote;
        internal CheckBox AiEnabledCheck, AiAutoRunCheck, AiShellIntegrationCheck;
        internal ListBox AiKeysList;
        internal Button AiKeyAddBtn, AiKeyDeleteBtn, AiKeyEditBtn, AiKeyActivateBtn;
        internal ComboBox AiDeepSeekThinkingBox;

        // --- Logs -----------------------------------------------------------------
        internal TabItem LogsTab;
        internal CheckBox EnableLogsCheck, LogSessionCheck;
        internal Border LogSessionRow;
        internal TextBox LogPathBox;

        // --- Other ----------------------------------------------------------------
        internal TabItem OtherTab;
        internal TextBlock StartupHeading, InstalledVersionText, UpdateCheckResult, ProblemReportsTitle, ProblemReportsHint, SnippetsSettingsTitle, SnippetsSettingsHint;
        internal Border StartupCard, ProblemReportsCard, SnippetsSettingsCard;
        internal CheckBox RestoreSessionCheck, AutoUpdateCheck, ProblemReportsCheck;
        internal Button CheckUpdatesNowBtn, OpenSnippetsBtn;

        // --- Search results and footer ---------------------------------------------
        internal Grid SearchResultsPanel;
        internal TextBlock SearchResultsTitle, SearchResultsEmpty, UnsavedChangesText;
        internal StackPanel SearchResultsList, UnsavedChangesRow;
        /// <summary>
        /// The dot is given a fixed 8 by 8 size in InitializeComponent and is centred vertically
        /// beside UnsavedChangesText.
        /// </summary>
        internal Ellipse UnsavedChangesDot;

        /// <summary>
        /// Controls that need handlers are created and subscribed before the tree that contains
        /// them is built. Assignments written inside an argument list run left to right before the
        /// enclosing helper call, so each field is already set when its container receives it.
        /// Because handlers are attached at construction, later code that sets selections or check
        /// states will raise SelectionChanged, Checked or Unchecked. The root grid puts the rail in
        /// an auto-width column 0 spanning both rows. The tabs and SearchResultsPanel overlap in
        /// row 0 of column 1, and the footer sits in the auto-height row 1.
        /// </summary>
        private void InitializeComponent()
        {
            // Rail: search box above the scrolling section list
            SettingsSearchBox = new TextBox();
            SettingsSearchBox.TextChanged += SettingsSearchBox_TextChanged;
            SettingsSearchBox.PreviewKeyDown += SettingsSearchBox_PreviewKeyDown;
            SettingsSearchClear = new Button { HorizontalAlignment = HorizontalAlignment.Right };
            SettingsSearchClear.Click += SettingsSearchClear_Click;
            var searchHost = Fill(new Grid(),
                SettingsSearchBox,
                SettingsSearchPlaceholder = new TextBlock { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center },
                SettingsSearchClear);
            DockPanel.SetDock(searchHost, Dock.Top);
            SettingsNavList = new StackPanel();
            SettingsNavScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = SettingsNavList };
            SettingsRail = new Border { Child = Fill(new DockPanel(), searchHost, SettingsNavScroll) };

            // Database
            DatabaseModeBox = new ComboBox();
            DatabaseModeBox.SelectionChanged += DatabaseModeBox_SelectionChanged;
            var browseButton = new Button { Content = TerminalManager.Localization.LocalizationService.T("Browse...") };
            browseButton.Click += Browse_Click;
            var createNewButton = new Button { Content = TerminalManager.Localization.LocalizationService.T("Create new...") };
            createNewButton.Click += CreateNew_Click;
            PgTestButton = new Button();
            PgTestButton.Click += TestPostgreSql_Click;
            PgExportButton = new Button();
            PgExportButton.Click += ExportConnectionFile_Click;
            PgImportButton = new Button();
            PgImportButton.Click += ImportConnectionFile_Click;
            BraromexCloudSignOutBtn = new Button();
            BraromexCloudSignOutBtn.Click += BraromexCloudSignOut_Click;
            BraromexCloudRefreshBtn = new Button();
            BraromexCloudRefreshBtn.Click += BraromexCloudRefreshDatabases_Click;
            BraromexCloudDatabaseBox = new ComboBox();
            BraromexCloudDatabaseBox.SelectionChanged += BraromexCloudDatabaseBox_SelectionChanged;
            BraromexCloudDatabaseBox.DropDownClosed += BraromexCloudDatabaseBox_DropDownClosed;
            BraromexCloudDatabaseBox.LostKeyboardFocus += BraromexCloudDatabaseBox_LostKeyboardFocus;
            BraromexCloudDatabaseBox.PreviewKeyDown += BraromexCloudDatabaseBox_PreviewKeyDown;
            PamSignOutBtn = new Button();
            PamSignOutBtn.Click += PamSignOut_Click;
            PamForgetCertificateBtn = new Button();
            PamForgetCertificateBtn.Click += PamForgetCertificate_Click;
            MigrateDatabaseBtn = new Button();
            MigrateDatabaseBtn.Click += MigrateDatabase_Click;

            DatabaseTab = Tab(DatabaseSection = Stack(
                DatabaseModeAdminHint = Text(),
                DatabaseModeHeading = Text(),
                DatabaseModeSection = new Border { Child = Stack(DatabaseModeBox, DatabaseModeCards = new UniformGrid()) },
                CloudModeHint = Text(),
                LocalDatabasePanel = Stack(PathBox = new TextBox(), Row(browseButton, createNewButton)),
                PostgreSqlDatabasePanel = Stack(
                    PgHostBox = new TextBox(),
                    PgPortBox = new TextBox(),
                    PgDatabaseBox = new TextBox(),
                    PgUsernameBox = new TextBox(),
                    Fill(new Grid(), PgPasswordBox = new PasswordBox(), PgPasswordMask = new TextBlock { IsHitTestVisible = false }),
                    PgEncryptionBox = new ComboBox(),
                    Row(PgTestButton, PgExportButton, PgImportButton),
                    PgStatusText = Text()),
                BraromexCloudDatabasePanel = Stack(
                    BraromexCloudPortalUrlBox = new TextBox(),
                    Row(BraromexCloudGoogleBadge = new Border(), BraromexCloudMicrosoftBadge = new Border(), BraromexCloudAppleBadge = new Border(), BraromexCloudGitHubBadge = new Border(), BraromexCloudPasswordBadge = new Border()),
                    BraromexCloudAccountStatus = Text(),
                    BraromexCloudAccountDetailRow = Row(BraromexCloudAccountDetail = Text(), BraromexCloudSignOutBtn, BraromexCloudRefreshBtn),
                    BraromexCloudPickHint = Text(),
                    BraromexCloudPickAdminOnly = Text(),
                    BraromexCloudDatabaseHint = Text(),
                    BraromexCloudDatabaseBox),
                PamGatewayPanel = Stack(
                    PamLoginValue = Text(),
                    PamAddressValue = Text(),
                    PamUntilValue = Text(),
                    PamSignOutBtn,
                    PamCertificateValue = Text(),
                    PamForgetCertificateBtn,
                    PamLeaveHint = Text()),
                MigrateDatabaseSeparator = new Border(),
                MigrateDatabasePanel = Stack(MigrateDatabaseBtn)));

            // Appearance
            ThemeBox = new ComboBox();
            ThemeBox.SelectionChanged += ThemeBox_SelectionChanged;
            LanguageBox = new ComboBox();
            LanguageBox.SelectionChanged += LanguageBox_SelectionChanged;
            HotkeysToggleBtn = new Button();
            HotkeysToggleBtn.Click += HotkeysToggle_Click;
            TermPreviewText = Text();
            HotkeysLegend = new UniformGrid();

            AppearanceTab = Tab(
                ThemeBox,
                ThemeSegments = new StackPanel { Orientation = Orientation.Horizontal },
                ShowConnectionMarksRow = new Border { Child = Stack(Row(ShowConnectionMarksCheck = new CheckBox(), ShowConnectionMarksText = Text()), ShowConnectionMarksHint = Text()) },
                LanguageBox,
                ShowWelcomeCheck = new CheckBox(),
                SessionTabsOnLeftCheck = new CheckBox(),
                TerminalHeader = Text(),
                TerminalSubtitle = Text(),
                TermSchemeLabel = Text(),
                TermSchemeBox = new ComboBox(),
                TermFontLabel = Text(),
                TermFontBox = new ComboBox(),
                TermFontSizeLabel = Text(),
                TermFontSizeBox = new ComboBox(),
                TermHighlightCheck = new CheckBox(),
                TermHighlightHint = Text(),
                TermPreview = new Border { Child = TermPreviewText },
                HotkeysTitle = Text(),
                Row(HotkeysCheck = new CheckBox(), HotkeysToggleBtn),
                HotkeysLegendRow = new Border { Child = HotkeysLegend });

            // Security
            MasterPwdBtn = new Button();
            MasterPwdBtn.Click += SetMasterPwd_Click;
            ChangeMasterPwdBtn = new Button();
            ChangeMasterPwdBtn.Click += ChangeMasterPwd_Click;
            UnlockPasswordBox = new PasswordBox();
            UnlockPasswordBox.PasswordChanged += UnlockPasswordBox_PasswordChanged;
            UnlockPasswordBox.KeyDown += UnlockPasswordBox_KeyDown;
            UnlockVaultBtn = new Button();
            UnlockVaultBtn.Click += UnlockVault_Click;
            var forgotLink = new Hyperlink();
            forgotLink.Click += UnlockForgot_Click;
            UnlockForgotLink = new TextBlock(forgotLink);
            RecoveryKeyBtn = new Button();
            RecoveryKeyBtn.Click += RecoveryKey_Click;
            RememberMasterBtn = new Button();
            RememberMasterBtn.Click += RememberMaster_Click;
            ForgetMasterBtn = new Button();
            ForgetMasterBtn.Click += ForgetMaster_Click;
            ClearWebDataBtn = new Button();
            ClearWebDataBtn.Click += ClearWebData_Click;
            ForgetWebPermissionsBtn = new Button();
            ForgetWebPermissionsBtn.Click += ForgetWebPermissions_Click;
            ForgetWebCertsBtn = new Button();
            ForgetWebCertsBtn.Click += ForgetWebCerts_Click;
            ForgetFtpsHostsBtn = new Button();
            ForgetFtpsHostsBtn.Click += ForgetFtpsHosts_Click;
            MasterPwdStatus = Text();

            SecurityTab = Tab(
                DatabaseVaultSection = Stack(
                    DatabaseAdminHint = Text(),
                    DatabaseOwnerHint = Text(),
                    MasterPwdPill = new Border { Child = MasterPwdStatus },
                    MasterPwdManageDesc = Text(),
                    Row(MasterPwdBtn, ChangeMasterPwdBtn),
                    UnlockVaultPanel = Stack(
                        Fill(new Grid(), UnlockPasswordBox, UnlockPasswordPlaceholder = new TextBlock { IsHitTestVisible = false }),
                        UnlockVaultBtn,
                        UnlockForgotLink,
                        UnlockAskAdminText = Text()),
                    RecoveryKeyPanel = Split(new Grid(), RecoveryKeyStatus = Text(), RecoveryKeyBtn),
                    RememberMasterPanel = Split(new Grid(), RememberMasterStatus = Text(), RememberMasterBtn, ForgetMasterBtn)),
                ClipboardSection = Stack(ClipboardClearCombo = new ComboBox()),
                SecuritySection = Stack(
                    MinPasswordLengthHint = Text(),
                    MinPasswordLengthBox = new TextBox(),
                    RequireLowercaseCheck = new CheckBox(),
                    RequireUppercaseCheck = new CheckBox(),
                    RequireDigitCheck = new CheckBox(),
                    RequireSpecialCheck = new CheckBox(),
                    Row(ClearWebDataBtn, ForgetWebPermissionsBtn, ForgetWebCertsBtn)),
                TlsPolicySection = Stack(
                    TlsPolicyLabel = Text(),
                    TlsPolicyHint = Text(),
                    TlsPolicyBox = Items(new ComboBox(), TlsTofu = new ComboBoxItem(), TlsStrict = new ComboBoxItem(), TlsOff = new ComboBoxItem()),
                    FtpsTrustedLabel = Text(),
                    ForgetFtpsHostsHint = Text(),
                    Row(FtpsTrustedCount = Text(), ForgetFtpsHostsBtn)));

            // Data
            ImportDataBtn = new Button();
            ImportDataBtn.Click += ImportData_Click;
            ExportDataBtn = new Button();
            ExportDataBtn.Click += ExportData_Click;
            ImportDatabaseBtn = new Button();
            ImportDatabaseBtn.Click += ImportDatabase_Click;
            ExportDatabaseBtn = new Button();
            ExportDatabaseBtn.Click += ExportDatabase_Click;

            DataTab = Tab(DataSection = Stack(Row(ImportDataBtn, ExportDataBtn), Row(ImportDatabaseBtn, ExportDatabaseBtn)));

            // SSH
            ForgetHostsBtn = new Button();
            ForgetHostsBtn.Click += ForgetKnownHosts_Click;

            SshTab = Tab(
                SshSecurityHeader = Text(),
                SshTrustCard = new Border
                {
                    Child = Stack(
                        HostKeyPolicyLabel = Text(),
                        HostKeyHint = Text(),
                        HostKeyPolicyBox = Items(new ComboBox(), HkTofu = new ComboBoxItem(), HkStrict = new ComboBoxItem(), HkOff = new ComboBoxItem()),
                        KnownHostsLabel = Text(),
                        ForgetHostsHint = Text(),
                        Row(SshTrustedCount = Text(), ForgetHostsBtn))
                },
                SshSessionHeader = Text(),
                SftpAutoOpenRow = new Border { Child = Row(SftpAutoOpenCheck = new CheckBox(), SftpAutoOpenText = Text()) },
                SftpFollowCwdRow = new Border { Child = Stack(Row(SftpFollowCwdCheck = new CheckBox(), SftpFollowCwdText = Text()), SftpFollowCwdHint = Text()) },
                DetectServerOsRow = new Border { Child = Stack(Row(DetectServerOsCheck = new CheckBox(), DetectServerOsText = Text()), DetectServerOsHint = Text()) },
                GlobalKeepAliveLabel = Text(),
                GlobalKeepAliveBox = new TextBox(),
                GlobalTimeoutLabel = Text(),
                GlobalTimeoutBox = new TextBox(),
                TerminalTypeLabel = Text(),
                TerminalTypeBox = new ComboBox());

            // RDP
            ForgetRdpHostsBtn = new Button();
            ForgetRdpHostsBtn.Click += ForgetRdpHosts_Click;
            RdpEngineBox = Items(new ComboBox(), RdpEngineRenlaNia = new ComboBoxItem(), RdpEngineActiveX = new ComboBoxItem());
            RdpEngineBox.SelectionChanged += RdpEngineBox_SelectionChanged;
            ResetEngineChoiceBtn = new Button();
            ResetEngineChoiceBtn.Click += ResetEngineChoice_Click;

            RdpTab = Tab(
                RdpDefaultsHint = Text(),
                RdpSecurityHeader = Text(),
                RdpCertPolicyLabel = Text(),
                RdpCertPolicyHint = Text(),
                RdpCertPolicyBox = Items(new ComboBox(), RdpCertInherit = new ComboBoxItem(), RdpCertTofu = new ComboBoxItem(), RdpCertStrict = new ComboBoxItem(), RdpCertOff = new ComboBoxItem()),
                RdpProbeTimeoutLabel = Text(),
                RdpProbeTimeoutHint = Text(),
                RdpProbeTimeoutBox = new ComboBox(),
                RdpTrustedLabel = Text(),
                ForgetRdpHostsHint = Text(),
                Row(RdpTrustedCount = Text(), ForgetRdpHostsBtn),
                RdpSessionHeader = Text(),
                RdpEngineLabel = Text(),
                RdpEngineHint = Text(),
                RdpEngineExplain = Text(),
                RdpEngineBox,
                ResetEngineChoiceBtn,
                RdpColorDepthLabel = Text(),
                RdpColorDepthBox = new ComboBox(),
                RdpQualityLabel = Text(),
                RdpQualityBox = Items(new ComboBox(), RdpQAuto = new ComboBoxItem(), RdpQLan = new ComboBoxItem(), RdpQBroadband = new ComboBoxItem(), RdpQLow = new ComboBoxItem()),
                RdpAudioLabel = Text(),
                RdpAudioBox = Items(new ComboBox(), RdpAudioLocal = new ComboBoxItem(), RdpAudioRemote = new ComboBoxItem(), RdpAudioNone = new ComboBoxItem()),
                RdpHiDpiCheck = new CheckBox(),
                RdpResourcesLabel = Text(),
                RdpClipboardCheck = new CheckBox(),
                RdpDrivesCheck = new CheckBox(),
                RdpPrintersCheck = new CheckBox(),
                RdpGfxCheck = new CheckBox(),
                RdpRemoteFxCheck = new CheckBox(),
                RdpSmartcardCheck = new CheckBox());

            // VNC
            ForgetVncHostsBtn = new Button();
            ForgetVncHostsBtn.Click += ForgetVncHosts_Click;

            VncTab = Tab(
                VncDefaultsHint = Text(),
                VncSecurityHeader = Text(),
                VncCertPolicyLabel = Text(),
                VncCertPolicyHint = Text(),
                VncCertPolicyBox = Items(new ComboBox(), VncCertInherit = new ComboBoxItem(), VncCertTofu = new ComboBoxItem(), VncCertStrict = new ComboBoxItem(), VncCertOff = new ComboBoxItem()),
                VncTrustedLabel = Text(),
                VncTrustedHint = Text(),
                ForgetVncHostsHint = Text(),
                Row(VncTrustedCount = Text(), ForgetVncHostsBtn),
                VncSessionHeader = Text(),
                VncMaxRateLabel = Text(),
                VncMaxRateHint = Text(),
                VncMaxUpdateRateBox = new TextBox(),
                VncTimeoutLabel = Text(),
                VncTimeoutBox = new TextBox(),
                VncEncodingLabel = Text(),
                VncEncodingBox = new ComboBox(),
                VncScalingLabel = Text(),
                VncScalingBox = Items(new ComboBox(), VncScalingSmooth = new ComboBoxItem(), VncScalingCrisp = new ComboBoxItem()),
                VncEncryptionLabel = Text(),
                VncEncryptionBox = new ComboBox(),
                VncHideCursorCheck = new CheckBox(),
                VncHideCursorHint = Text(),
                VncShareDesktopCheck = new CheckBox());

            // WinRM
            ForgetWinRmHostsBtn = new Button();
            ForgetWinRmHostsBtn.Click += ForgetWinRmHosts_Click;

            WinRmTab = Tab(
                WinRmDefaultsHint = Text(),
                WinRmSecurityHeader = Text(),
                WinRmCertPolicyLabel = Text(),
                WinRmCertPolicyHint = Text(),
                WinRmCertPolicyBox = Items(new ComboBox(), WinRmCertInherit = new ComboBoxItem(), WinRmCertTofu = new ComboBoxItem(), WinRmCertStrict = new ComboBoxItem(), WinRmCertOff = new ComboBoxItem()),
                WinRmTrustedLabel = Text(),
                WinRmTrustedHint = Text(),
                ForgetWinRmHostsHint = Text(),
                Row(WinRmTrustedCount = Text(), ForgetWinRmHostsBtn),
                WinRmSessionHeader = Text(),
                WinRmShellLabel = Text(),
                WinRmShellHint = Text(),
                WinRmShellBox = Items(new ComboBox(), WinRmShellPowerShell = new ComboBoxItem(), WinRmShellCmd = new ComboBoxItem()),
                WinRmUseTlsCheck = new CheckBox(),
                WinRmNoProfileCheck = new CheckBox(),
                WinRmTimeoutLabel = Text(),
                WinRmTuningHint = Text(),
                WinRmTimeoutBox = new TextBox(),
                WinRmEnvelopeLabel = Text(),
                WinRmEnvelopeBox = new TextBox(),
                WinRmCodepageLabel = Text(),
                WinRmCodepageHint = Text(),
                WinRmCodepageBox = new TextBox());

            // ARD
            ArdBitrateCheck = new CheckBox();
            ArdBitrateCheck.Checked += ArdBitrateCheck_Changed;
            ArdBitrateCheck.Unchecked += ArdBitrateCheck_Changed;
            ArdForgetHostsBtn = new Button();
            ArdForgetHostsBtn.Click += ForgetArdHosts_Click;

            ArdTab = Tab(
                ArdDefaultsHint = Text(),
                ArdScreenHeader = Text(),
                ArdScreenModeLabel = Text(),
                ArdScreenModeHint = Text(),
                ArdScreenModeBox = Items(new ComboBox(), ArdModePrivate = new ComboBoxItem(), ArdModeMirror = new ComboBoxItem()),
                ArdRequirementsLabel = Text(),
                ArdRequirementsHint = Text(),
                ArdSessionHeader = Text(),
                ArdCodecLabel = Text(),
                ArdCodecHint = Text(),
                ArdCodecBox = Items(new ComboBox(), ArdCodecH264 = new ComboBoxItem(), ArdCodecHevc = new ComboBoxItem()),
                ArdRefreshLabel = Text(),
                ArdRefreshHint = Text(),
                ArdRefreshBox = Items(new ComboBox(), ArdRefresh60 = new ComboBoxItem(), ArdRefresh30 = new ComboBoxItem()),
                ArdBitrateCheck,
                ArdBitrateHint = Text(),
                ArdBitrateFields = Row(ArdBitrateBox = new TextBox(), ArdBitrateUnit = Text()),
                ArdAudioCheck = new CheckBox(),
                ArdHiDpiCheck = new CheckBox(),
                ArdTrustHeader = Text(),
                ArdTrustLabel = Text(),
                ArdTrustHint = Text(),
                ArdInheritNote = Text(),
                ArdCertPolicyBox = Items(new ComboBox(), ArdCertInherit = new ComboBoxItem(), ArdCertTofu = new ComboBoxItem(), ArdCertStrict = new ComboBoxItem(), ArdCertOff = new ComboBoxItem()),
                ArdForgetHostsHint = Text(),
                Row(ArdTrustedCount = Text(), ArdForgetHostsBtn));

            // AI
            AiKeysList = new ListBox();
            AiKeysList.SelectionChanged += AiKeysList_SelectionChanged;
            AiKeysList.MouseDoubleClick += AiKeyEdit_Click;
            AiKeyAddBtn = new Button();
            AiKeyAddBtn.Click += AiKeyAdd_Click;
            AiKeyDeleteBtn = new Button();
            AiKeyDeleteBtn.Click += AiKeyDelete_Click;
            AiKeyEditBtn = new Button();
            AiKeyEditBtn.Click += AiKeyEdit_Click;
            AiKeyActivateBtn = new Button();
            AiKeyActivateBtn.Click += AiKeyActivate_Click;

            AiTab = Tab(
                AiIntro = Text(),
                Row(AiEnabledCheck = new CheckBox(), AiEnabledText = Text()),
                AiEnabledHint = Text(),
                AiKeysLabel = Text(),
                AiKeysHint = Text(),
                AiKeysEmpty = Text(),
                AiKeysList,
                Row(AiKeyAddBtn, AiKeyDeleteBtn, AiKeyEditBtn, AiKeyActivateBtn),
                AiSubscriptionNote = Text(),
                Row(AiAutoRunCheck = new CheckBox(), AiAutoRunText = Text()),
                AiAutoRunHint = Text(),
                AiDeepSeekThinkingBox = new ComboBox(),
                AiShellIntegrationCheck = new CheckBox(),
                AiPrivacyNote = Text());

            // Logs
            var browseLogsButton = new Button { Content = TerminalManager.Localization.LocalizationService.T("Browse...") };
            browseLogsButton.Click += BrowseLogs_Click;
            var openLogsButton = new Button { Content = TerminalManager.Localization.LocalizationService.T("Open folder") };
            openLogsButton.Click += OpenLogs_Click;
            LogSessionCheck = new CheckBox();

            LogsTab = Tab(
                EnableLogsCheck = new CheckBox(),
                LogSessionRow = new Border { Child = LogSessionCheck },
                LogPathBox = new TextBox(),
                Row(browseLogsButton, openLogsButton));

            // Other
            CheckUpdatesNowBtn = new Button();
            CheckUpdatesNowBtn.Click += CheckUpdatesNow_Click;
            OpenSnippetsBtn = new Button();
            OpenSnippetsBtn.Click += OpenSnippets_Click;

            OtherTab = Tab(
                StartupHeading = Text(),
                StartupCard = new Border
                {
                    Child = Stack(
                        RestoreSessionCheck = new CheckBox(),
                        AutoUpdateCheck = new CheckBox(),
                        InstalledVersionText = Text(),
                        UpdateCheckResult = Text(),
                        CheckUpdatesNowBtn)
                },
                ProblemReportsTitle = Text(),
                ProblemReportsCard = new Border { Child = Stack(ProblemReportsCheck = new CheckBox(), ProblemReportsHint = Text()) },
                SnippetsSettingsTitle = Text(),
                SnippetsSettingsHint = Text(),
                SnippetsSettingsCard = new Border { Child = OpenSnippetsBtn });

            SettingsTabs = new TabControl();
            foreach (var tab in new[] { DatabaseTab, AppearanceTab, SecurityTab, DataTab, SshTab, RdpTab, VncTab, WinRmTab, ArdTab, AiTab, LogsTab, OtherTab })
                SettingsTabs.Items.Add(tab);

            // Search results replace the tabs while a query is typed
            SearchResultsPanel = Fill(new Grid { Visibility = Visibility.Collapsed },
                new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = Stack(SearchResultsTitle = Text(), SearchResultsEmpty = Text(), SearchResultsList = new StackPanel())
                });

            // Footer: unsaved-changes marker, Cancel and Save
            var cancelButton = new Button { Content = TerminalManager.Localization.LocalizationService.T("Cancel") };
            cancelButton.Click += Cancel_Click;
            var saveButton = new Button { Content = TerminalManager.Localization.LocalizationService.T("Save") };
            saveButton.Click += Save_Click;
            UnsavedChangesRow = Row(
                UnsavedChangesDot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center },
                UnsavedChangesText = Text());
            DockPanel.SetDock(UnsavedChangesRow, Dock.Left);
            var actions = Row(cancelButton, saveButton);
            actions.HorizontalAlignment = HorizontalAlignment.Right;
            var footer = Fill(new DockPanel(), UnsavedChangesRow, actions);

            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.RowDefinitions.Add(new RowDefinition());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRowSpan(SettingsRail, 2);
            Grid.SetColumn(SettingsTabs, 1);
            Grid.SetColumn(SearchResultsPanel, 1);
            Grid.SetColumn(footer, 1);
            Grid.SetRow(footer, 1);
            Content = Fill(root, SettingsRail, SettingsTabs, SearchResultsPanel, footer);
        }

        /// <summary>
        /// Labels and hints built through this helper wrap long localized text instead of widening
        /// the panel.
        /// </summary>
        private static TextBlock Text() => new TextBlock { TextWrapping = TextWrapping.Wrap };

        /// <summary>
        /// Vertical StackPanel, which is the default orientation, filled through Fill in argument
        /// order.
        /// </summary>
        private static StackPanel Stack(params UIElement[] children) => Fill(new StackPanel(), children);

        /// <summary>
        /// Horizontal StackPanel used for checkbox-and-label pairs and for button rows.
        /// </summary>
        private static StackPanel Row(params UIElement[] children) => Fill(new StackPanel { Orientation = Orientation.Horizontal }, children);

        /// <summary>
        /// Returns the same panel typed as T, so a call like Fill(new Grid(), ...) can be nested or
        /// assigned as a Grid without a cast.
        /// </summary>
        private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
        {
            // Order matters for Grid children in one cell, because later children draw on top. The
            // placeholder and mask TextBlocks are added after their input boxes, and
            // IsHitTestVisible false lets clicks pass through to the box underneath. WPF throws if
            // a child already has another parent, so each element can be placed only once.
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        /// <summary>
        /// Items are appended in argument order, so the first item passed gets index 0. The
        /// ComboBox is returned to allow inline assignment.
        /// </summary>
        private static ComboBox Items(ComboBox box, params ComboBoxItem[] items)
        {
            foreach (var item in items)
                box.Items.Add(item);
            return box;
        }

        // Status text on the left, action buttons on the right.
        private static Grid Split(Grid grid, UIElement left, params UIElement[] right)
        {
            // Column 0 takes all the remaining width. Column 1 is sized to the buttons, so the
            // status text wraps before the buttons shrink.
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The trailing elements are grouped into one horizontal row so that they occupy a
            // single cell.
            var buttons = Row(right);
            Grid.SetColumn(buttons, 1);
            // The left element keeps the default column 0, and only the button row is moved to
            // column 1.
            return Fill(grid, left, buttons);
        }

        /// <summary>
        /// Each tab's children are stacked vertically inside a scroll viewer, so a long tab scrolls
        /// instead of being clipped. No Header is set here.
        /// </summary>
        private static TabItem Tab(params UIElement[] children) => new TabItem
        {
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Stack(children) }
        };
    }
}
