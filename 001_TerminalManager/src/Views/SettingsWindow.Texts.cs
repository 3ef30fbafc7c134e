using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TerminalManager.Localization;

namespace TerminalManager.Views;

public partial class SettingsWindow
{
    /// <summary>The words on every label, box and button of the window built in SettingsWindow.Layout.</summary>
    private void LoadTexts()
    {
        // Rail and footer
        Say(SettingsSearchPlaceholder, "Search settings");
        // The glyph is set directly rather than through Say, so it is never passed to translation.
        SettingsSearchClear.Content = "✕";
        Say(SearchResultsTitle, "Search results");

        // Database
        Say(DatabaseModeAdminHint, "Only an administrator can change the database.");
        Say(DatabaseModeHeading, "Database mode");
        // Say hands this English literal to LocalizationService.T, so the wording here is the text
        // being translated.
        Say(CloudModeHint, "A BURSUcloud database is chosen after signing in to BURSUcloud on the sign-in screen.");
        Say(PgTestButton, "Test connection");
        Say(PgExportButton, "Save connection file...");
        Say(PgImportButton, "Load connection file...");
        Say(PgPasswordMask, "Password");
        Say(BraromexCloudSignOutBtn, "Sign out");
        Say(BraromexCloudRefreshBtn, "Refresh");
        Say(BraromexCloudPickHint, "Pick the database to open:");
        Say(BraromexCloudPickAdminOnly, "Only an administrator can switch the database.");
        Say(PamSignOutBtn, "Sign out");
        Say(PamForgetCertificateBtn, "Forget the gateway's certificate...");
        Say(PamLeaveHint, "To use another database, sign out of the gateway.");
        Say(MigrateDatabaseBtn, "Move the data to another database...");

        // Appearance
        Say(ShowConnectionMarksText, "Show connection marks");
        Say(ShowConnectionMarksHint, "The small icon beside each connection: its chosen mark or its system's logo.");
        Say(ShowWelcomeCheck, "Show the home tab");
        Say(SessionTabsOnLeftCheck, "Session tabs on the left");
        Say(TerminalHeader, "Terminal");
        Say(TerminalSubtitle, "How SSH, Telnet and serial sessions look.");
        Say(TermSchemeLabel, "Colour scheme");
        Say(TermFontLabel, "Font");
        Say(TermFontSizeLabel, "Font size");
        Say(TermHighlightCheck, "Highlight keywords");
        Say(TermHighlightHint, "Colours words such as error, warning and failed in the output.");
        Say(HotkeysTitle, "Keyboard shortcuts");
        Say(HotkeysCheck, "Use keyboard shortcuts");

        // Security
        Say(DatabaseAdminHint, "Only an administrator can change the master password.");
        Say(MasterPwdBtn, "Set master password...");
        Say(ChangeMasterPwdBtn, "Change...");
        Say(UnlockPasswordPlaceholder, "Master password");
        Say(UnlockVaultBtn, "Unlock");
        // Say cannot reach text inside a hyperlink, so a Run is appended instead. If the first
        // inline is not a Hyperlink, the link stays without text. Each call to LoadTexts adds one
        // more Run.
        if (UnlockForgotLink.Inlines.FirstInline is Hyperlink link)
            link.Inlines.Add(new Run(LocalizationService.T("Forgot the master password?")));
        Say(UnlockAskAdminText, "Ask an administrator to unlock the stored passwords.");
        Say(RecoveryKeyBtn, "Recovery key...");
        Say(ForgetMasterBtn, "Forget");
        // The range 8 to 128 appears only as literal text here and is not derived from any limit
        // value.
        Say(MinPasswordLengthHint, "Minimum length of user passwords (8 to 128)");
        Say(RequireLowercaseCheck, "Require a lower-case letter");
        Say(RequireUppercaseCheck, "Require an upper-case letter");
        Say(RequireDigitCheck, "Require a digit");
        Say(RequireSpecialCheck, "Require a special character");
        Say(ClearWebDataBtn, "Clear web data...");
        Say(ForgetWebPermissionsBtn, "Forget web permissions");
        Say(ForgetWebCertsBtn, "Forget web certificates");
        Say(TlsPolicyLabel, "Server certificates");
        Say(TlsPolicyHint, "How certificates of TLS servers (FTPS, web, WinRM over HTTPS) are checked.");
        Say(FtpsTrustedLabel, "Trusted FTPS certificates");
        Say(ForgetFtpsHostsHint, "Forgetting them makes every server show its certificate again.");
        Say(ForgetFtpsHostsBtn, "Forget all...");

        // Data
        Say(ImportDataBtn, "Import...");
        Say(ExportDataBtn, "Export...");
        Say(ImportDatabaseBtn, "Open another database...");
        Say(ExportDatabaseBtn, "Back up the database...");

        // SSH
        Say(SshSecurityHeader, "Security");
        Say(HostKeyPolicyLabel, "Host keys");
        Say(HostKeyHint, "How a server's key is checked when connecting.");
        Say(KnownHostsLabel, "Known hosts");
        Say(ForgetHostsHint, "Forgetting them makes every server show its key again.");
        // Several controls pass the identical string "Forget all...", so T receives the same text
        // for each of them.
        Say(ForgetHostsBtn, "Forget all...");
        Say(SshSessionHeader, "Sessions");
        Say(SftpAutoOpenText, "Open the files panel with each SSH session");
        Say(SftpFollowCwdText, "Files panel follows the shell's folder");
        Say(SftpFollowCwdHint, "Needs shell integration on the server.");
        Say(DetectServerOsText, "Detect the server's operating system");
        Say(DetectServerOsHint, "Reads it once after connecting, for the connection mark.");
        // The meaning of 0 is stated only in the label text. Nothing here derives it.
        Say(GlobalKeepAliveLabel, "Keep-alive interval (seconds, 0 = off)");
        Say(GlobalTimeoutLabel, "Connection timeout (seconds)");
        Say(TerminalTypeLabel, "Terminal type");

        // RDP
        Say(RdpDefaultsHint, "Defaults for new Remote Desktop connections; each connection can change them.");
        Say(RdpSecurityHeader, "Security");
        Say(RdpCertPolicyLabel, "Server certificates");
        Say(RdpCertPolicyHint, "How Remote Desktop certificates are checked.");
        Say(RdpProbeTimeoutLabel, "Reachability check");
        Say(RdpProbeTimeoutHint, "How long to wait for the server before connecting.");
        Say(RdpTrustedLabel, "Trusted certificates");
        Say(ForgetRdpHostsHint, "Forgetting them makes every server show its certificate again.");
        Say(ForgetRdpHostsBtn, "Forget all...");
        Say(RdpSessionHeader, "Session");
        Say(RdpEngineLabel, "Engine");
        Say(RdpEngineHint, "Which component draws the remote screen.");
        Say(ResetEngineChoiceBtn, "Ask again which engine to use");
        Say(RdpColorDepthLabel, "Colour depth");
        Say(RdpQualityLabel, "Connection quality");
        Say(RdpAudioLabel, "Sound");
        Say(RdpHiDpiCheck, "Scale for high-DPI screens");
        Say(RdpResourcesLabel, "Local resources");
        Say(RdpClipboardCheck, "Clipboard");
        Say(RdpDrivesCheck, "Drives");
        Say(RdpPrintersCheck, "Printers");
        Say(RdpGfxCheck, "Graphics pipeline (GFX)");
        Say(RdpRemoteFxCheck, "RemoteFX");
        Say(RdpSmartcardCheck, "Smart cards");

        // VNC
        Say(VncDefaultsHint, "Defaults for VNC connections.");
        Say(VncSecurityHeader, "Security");
        Say(VncCertPolicyLabel, "Server certificates");
        Say(VncCertPolicyHint, "How certificates of VNC servers that use TLS are checked.");
        Say(VncTrustedLabel, "Trusted certificates");
        Say(VncTrustedHint, "Servers whose certificate was accepted.");
        Say(ForgetVncHostsHint, "Forgetting them makes every server show its certificate again.");
        Say(ForgetVncHostsBtn, "Forget all...");
        Say(VncSessionHeader, "Session");
        Say(VncMaxRateLabel, "Screen updates per second");
        Say(VncMaxRateHint, "1 to 60.");
        Say(VncTimeoutLabel, "Connection timeout (seconds)");
        Say(VncEncodingLabel, "Preferred encoding");
        Say(VncScalingLabel, "Scaling");
        Say(VncEncryptionLabel, "Encryption");
        Say(VncHideCursorCheck, "Hide the local cursor");
        Say(VncHideCursorHint, "Only the remote cursor is shown over the screen.");
        Say(VncShareDesktopCheck, "Share the desktop with other viewers");

        // WinRM
        Say(WinRmDefaultsHint, "Defaults for WinRM connections.");
        Say(WinRmSecurityHeader, "Security");
        Say(WinRmCertPolicyLabel, "Server certificates");
        Say(WinRmCertPolicyHint, "How certificates of WinRM servers over HTTPS are checked.");
        Say(WinRmTrustedLabel, "Trusted certificates");
        Say(WinRmTrustedHint, "Servers whose certificate was accepted.");
        Say(ForgetWinRmHostsHint, "Forgetting them makes every server show its certificate again.");
        Say(ForgetWinRmHostsBtn, "Forget all...");
        Say(WinRmSessionHeader, "Session");
        Say(WinRmShellLabel, "Shell");
        Say(WinRmShellHint, "The shell a new WinRM session starts.");
        Say(WinRmUseTlsCheck, "Use HTTPS by default");
        Say(WinRmNoProfileCheck, "Do not load the user profile");
        Say(WinRmTimeoutLabel, "Operation timeout (seconds, 5 to 3600)");
        Say(WinRmTuningHint, "Change these only when a server asks for it.");
        Say(WinRmEnvelopeLabel, "Largest message (KB, 32 to 8192)");
        Say(WinRmCodepageLabel, "Code page");
        // The value 65001 is part of the literal text to translate.
        Say(WinRmCodepageHint, "65001 is UTF-8.");

        // Apple screen sharing
        Say(ArdDefaultsHint, "Defaults for Apple screen sharing connections.");
        Say(ArdScreenHeader, "Screen");
        Say(ArdScreenModeLabel, "Mode");
        Say(ArdScreenModeHint, "A private session does not show what you do on the Mac's own screen.");
        Say(ArdRequirementsLabel, "Requirements");
        Say(ArdRequirementsHint, "Screen Sharing or Remote Management must be on in the Mac's settings.");
        Say(ArdSessionHeader, "Session");
        Say(ArdCodecLabel, "Video codec");
        Say(ArdCodecHint, "HEVC needs less bandwidth where both sides support it.");
        Say(ArdRefreshLabel, "Refresh rate");
        Say(ArdRefreshHint, "A lower rate needs less bandwidth.");
        Say(ArdBitrateCheck, "Limit the bandwidth");
        Say(ArdBitrateHint, "The most the video may use.");
        Say(ArdBitrateUnit, "Mbit/s");
        Say(ArdAudioCheck, "Play the Mac's sound");
        Say(ArdHiDpiCheck, "Scale for high-DPI screens");
        Say(ArdTrustHeader, "Security");
        Say(ArdTrustLabel, "Server identity");
        Say(ArdTrustHint, "How a Mac's identity is checked.");
        // The quoted phrase is part of the translated sentence. Only the outer escapes are C#
        // syntax.
        Say(ArdInheritNote, "\"Same as the general certificate rule\" follows the Security page.");
        Say(ArdForgetHostsHint, "Forgetting them makes every Mac show its identity again.");
        Say(ArdForgetHostsBtn, "Forget all...");

        // AI
        Say(AiIntro, "The assistant can explain output and suggest or run commands in a session.");
        Say(AiEnabledText, "Turn on the AI assistant");
        Say(AiEnabledHint, "It only sees the sessions where you open its panel.");
        Say(AiKeysLabel, "API keys");
        Say(AiKeysHint, "The active key is used for every conversation.");
        Say(AiKeysEmpty, "No key yet.");
        Say(AiKeyAddBtn, "Add...");
        Say(AiKeyDeleteBtn, "Delete");
        Say(AiKeyEditBtn, "Edit...");
        Say(AiKeyActivateBtn, "Make active");
        Say(AiSubscriptionNote, "Use of a provider's API is billed by that provider.");
        Say(AiAutoRunText, "Run read-only commands without asking");
        Say(AiAutoRunHint, "Only an administrator can change this.");
        Say(AiShellIntegrationCheck, "Shell integration for the assistant");
        Say(AiPrivacyNote, "What the assistant reads is sent to the provider of the active key.");

        // Logs and other
        Say(EnableLogsCheck, "Write logs");
        // The warning in parentheses is part of the label itself, so it shows wherever the check
        // box does.
        Say(LogSessionCheck, "Also log session output (may include secrets typed in the clear)");
        Say(StartupHeading, "Start-up and updates");
        Say(RestoreSessionCheck, "Reopen the last sessions on start");
        Say(AutoUpdateCheck, "Check for updates automatically");
        Say(CheckUpdatesNowBtn, "Check now");
        Say(ProblemReportsTitle, "Problem reports");
        Say(ProblemReportsCheck, "Offer to send a report when something goes wrong");
        Say(ProblemReportsHint, "Nothing is sent without asking.");
        Say(SnippetsSettingsTitle, "Snippets");
        Say(SnippetsSettingsHint, "Saved commands to paste into sessions.");
        Say(OpenSnippetsBtn, "Manage snippets...");
    }

    /// <summary>Puts <paramref name="text"/>, translated, on a text block or as a control's content.</summary>
    private static void Say(FrameworkElement target, string text)
    {
        // T runs even when the target turns out to be neither type below; the result is then
        // discarded.
        var shown = LocalizationService.T(text);
        // TextBlock is tested first. Setting Text replaces the block's inlines with a single Run,
        // which TextOf then reads. Search entries built by IndexNode therefore see a label's
        // translated text only if Say has run before indexing. A target that is neither a
        // TextBlock nor a ContentControl is left unchanged without any error. For a
        // ContentControl, the string replaces any earlier content.
        if (target is TextBlock block)
            block.Text = shown;
        else if (target is ContentControl control)
            control.Content = shown;
    }
}
