/*
 * Holds the application's persisted preferences as one object whose public properties are
 * serialized with System.Text.Json, except members marked JsonIgnore, which exist only in memory.
 * Beyond plain defaults, it derives effective certificate policies by falling back from a
 * per-protocol setting to a shared TLS policy and then to the SSH host-key policy, and it reduces
 * free-form VNC and ARD option strings to fixed sets. Secrets are written DPAPI-protected through
 * SettingsService.ProtectRequired and read back through CryptoService, so callers should use the
 * Get/Set pairs instead of the raw string properties. DatabaseMode decides which mode predicate is
 * true and what GetActiveDatabaseDisplayName shows.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using TerminalManager.Localization;

namespace TerminalManager.Services
{
    public class AppSettings
    {
        /// <summary>
        /// The Is...Mode properties compare DatabaseMode with the last three constants ignoring
        /// case; any other value, including this one, makes GetActiveDatabaseDisplayName fall
        /// through to DatabasePath.
        /// </summary>
        public const string LocalDatabaseMode = "Local";
        public const string PostgreSqlDatabaseMode = "PostgreSQL";
        /// <summary>
        /// This value is what DatabaseMode stores, and it is also the prefix shown by
        /// BuildBraromexCloudDisplayName, so changing it changes both.
        /// </summary>
        public const string BraromexCloudDatabaseMode = "BURSUcloud";
        public const string PamGatewayDatabaseMode = "PamGateway";

        public long BraromexCloudDatabaseId { get; set; }

        public string DatabaseMode { get; set; } = LocalDatabaseMode;
        public string DatabasePath { get; set; } = SettingsService.DefaultDbPath;
        /// <summary>
        /// Normally holds the DPAPI-protected text written by SetPostgreSqlConnectionString, or
        /// empty; a value that is not protected is still returned unchanged by
        /// GetPostgreSqlConnectionString.
        /// </summary>
        public string PostgreSqlConnectionString { get; set; } = "";
        public string BraromexCloudPortalUrl { get; set; } = "https://cloud-portal.example";
        public string BraromexCloudAccountEmail { get; set; } = "";
        public string BraromexCloudAuthProvider { get; set; } = "";
        /// <summary>
        /// Protected by SetBraromexCloudApiToken; like the connection string, an unprotected value
        /// here is still handed back as-is by the getter.
        /// </summary>
        public string BraromexCloudApiToken { get; set; } = "";
        /// <summary>BURSUlink node secret, DPAPI protected.</summary>
        public string BraromexLinkNodeSecret { get; set; } = "";
        public string BraromexCloudDatabaseLabel { get; set; } = "";
        public string BraromexCloudDatabaseHandle { get; set; } = "";
        public string PamGatewayUrl { get; set; } = "";
        public string PamGatewayLogin { get; set; } = "";
        /// <summary>
        /// Unlike the other secrets, a value here that is not DPAPI-protected is treated as absent
        /// by GetPamGatewayToken.
        /// </summary>
        public string PamGatewayToken { get; set; } = "";
        /// <summary>
        /// Cleared along with the token when the token is blank; GetPamGatewayToken does not look
        /// at it.
        /// </summary>
        public System.DateTimeOffset? PamGatewayTokenExpiresUtc { get; set; }
        /// <summary>
        /// These three fields are written together by SetPamGatewayDevice, and GetPamGatewayDevice
        /// returns the device only while the stored gateway matches and the expiry lies after the
        /// given time.
        /// </summary>
        public string PamGatewayDevice { get; set; } = "";
        public string PamGatewayDeviceGateway { get; set; } = "";
        public System.DateTimeOffset? PamGatewayDeviceExpiresUtc { get; set; }
        /// <summary>True after the user deliberately signed out of a Server/PAM gateway.</summary>
        public bool PamGatewaySignedOut { get; set; }

        public string? SavedUsername { get; set; }
        public string? SavedPassword { get; set; }

        public bool LoggingEnabled { get; set; } = false;
        public string? LogDirectory { get; set; }
        public bool LogSessionOutput { get; set; } = false;

        public int MinimumPasswordLength { get; set; } = 8;

        /// <summary>
        /// These four collections are excluded from JSON, so a freshly deserialized instance has
        /// them empty.
        /// </summary>
        [JsonIgnore]
        public HashSet<string> CollapsedGroups { get; set; } = new();
        [JsonIgnore]
        public HashSet<string> CollapsedCredentialGroups { get; set; } = new();
        [JsonIgnore]
        public List<string> ClientGroupOrder { get; set; } = new();
        [JsonIgnore]
        public List<string> CredentialGroupOrder { get; set; } = new();

        public bool SftpAutoOpen { get; set; } = false;
        public bool SftpTransferInBackground { get; set; } = false;
        public bool FtpPlaintextWarningSuppressed { get; set; } = false;
        public bool VncPlaintextWarningSuppressed { get; set; } = false;

        /// <summary>Suppresses the warning about LocalTftpProvider's
        /// "listen on all interfaces + open firewall" behaviour.</summary>
        public bool LocalTftpWarningSuppressed { get; set; } = false;
        /// <summary>Suppresses the warning about LocalFtpProvider listening on
        /// all interfaces (unencrypted, anonymous by default).</summary>
        public bool LocalFtpWarningSuppressed { get; set; } = false;
        /// <summary>Suppresses the warning about LocalHttpProvider listening
        /// on all interfaces (unencrypted HTTP, no auth).</summary>
        public bool LocalHttpWarningSuppressed { get; set; } = false;

        public string ThemeMode { get; set; } = "System";
        public string LanguageCode { get; set; } = "en";

        public string TerminalFontFamily { get; set; } = "";
        public int TerminalFontSize { get; set; } = 14;
        public int TerminalScrollback { get; set; } = 8000;
        public string TerminalScheme { get; set; } = "classic";
        public bool TerminalHighlightKeywords { get; set; } = true;

        public bool SftpShowTransferOptions { get; set; } = true;
        public bool SftpShowHiddenFiles { get; set; } = true;
        public string SftpLastLocalPath { get; set; } = "";

        public bool SidebarToolbarCollapsed { get; set; } = false;
        public List<string> MasterPasswordAskOwnerShownFor { get; set; } = new();
        public bool MasterPasswordAskOwnerShown { get; set; } = false;

        public double SidebarWidth { get; set; } = 320;

        public bool HotkeysEnabled { get; set; } = true;

        public int ClipboardClearSeconds { get; set; } = 20;

        public bool SftpFollowShellCwd { get; set; } = true;

        public int SshConnectTimeoutSeconds { get; set; } = 15;
        public int SshKeepAliveSeconds { get; set; } = 15;
        public bool KeepAliveDefault15Applied { get; set; } = false;
        /// <summary>TOFU / strict / off</summary>
        public string SshHostKeyPolicy { get; set; } = "tofu";
        public string SshTerminalType { get; set; } = "xterm-256color";

        public bool AiAssistantEnabled { get; set; } = true;
        /// <summary>When true, the AI may auto-run read-only shell probes without
        /// prompting (mutating commands still require approval). Default ON so the
        /// common collection flow (e.g. Cisco show commands) is not blocked.</summary>
        public bool AiAutoRunReadOnly { get; set; } = true;

        /// <summary>When false, the AI assistant never reads terminal buffers or
        /// suggests follow-ups.</summary>
        public bool AiShellIntegrationEnabled { get; set; } = true;
        public bool DetectServerOs { get; set; } = true;
        public bool ShowConnectionMarks { get; set; } = true;
        public string AiDeepSeekReasoningEffort { get; set; } = "high";
        public bool AiStoreOpenAiResponses { get; set; } = false;

        /// <summary>
        /// Null or whitespace means inherit SshHostKeyPolicy through EffectiveTlsPolicy.
        /// </summary>
        public string? TlsCertificatePolicy { get; set; }

        /// <summary>
        /// Returned as stored, with no trimming or lowercasing: TlsCertificatePolicy null and
        /// SshHostKeyPolicy "strict" gives "strict"; both null gives "tofu".
        /// </summary>
        public string EffectiveTlsPolicy => string.IsNullOrWhiteSpace(TlsCertificatePolicy)
            ? SshHostKeyPolicy ?? "tofu" : TlsCertificatePolicy!;
        /// <summary>RDP-SSL cert policy; null → EffectiveTlsPolicy.</summary>
        public string? RdpCertificatePolicy { get; set; }
        /// <summary>VNC-WebSocket cert policy; null → EffectiveTlsPolicy.</summary>
        public string? VncCertificatePolicy { get; set; }
        /// <summary>
        /// ARD cert policy (off/tofu/strict). null → follow <see cref="EffectiveTlsPolicy"/>,
        /// falling back to <c>tofu</c> when that is empty or <c>off</c>.
        /// </summary>
        public string? ArdCertificatePolicy { get; set; }
        /// <summary>
        /// WinRM cert policy (off/tofu/strict). null → EffectiveTlsPolicy.
        /// </summary>
        public string? WinRmCertificatePolicy { get; set; }

        public bool WinRmUseTlsByDefault { get; set; } = false;

        public bool WinRmNoProfile { get; set; } = false;

        /// <summary>
        /// The RDP, VNC and WinRM overrides are returned unchanged when non-blank and otherwise
        /// fall back to EffectiveTlsPolicy, so unlike the ARD policy they are not trimmed,
        /// lowercased or kept away from "off".
        /// </summary>
        public string? EffectiveRdpCertPolicy =>
            string.IsNullOrWhiteSpace(RdpCertificatePolicy) ? EffectiveTlsPolicy : RdpCertificatePolicy;
        public string? EffectiveVncCertPolicy =>
            string.IsNullOrWhiteSpace(VncCertificatePolicy) ? EffectiveTlsPolicy : VncCertificatePolicy;
        /// <summary>
        /// An explicit ARD value is trimmed and lowercased, so " Strict " gives "strict" and an
        /// explicit "off" stays "off"; an inherited value of "off" or blank becomes "tofu", so ARD
        /// only ends up "off" when set directly.
        /// </summary>
        public string EffectiveArdCertPolicy
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ArdCertificatePolicy))
                    return ArdCertificatePolicy!.Trim().ToLowerInvariant();
                var p = (EffectiveTlsPolicy ?? "").Trim().ToLowerInvariant();
                return p is "" or "off" ? "tofu" : p;
            }
        }
        public string? EffectiveWinRmCertPolicy =>
            string.IsNullOrWhiteSpace(WinRmCertificatePolicy) ? EffectiveTlsPolicy : WinRmCertificatePolicy;

        /// <summary>
        /// Trims and lowercases, then keeps only the six listed encodings: " ZRLE " gives "zrle",
        /// while null or "h264" gives "auto".
        /// </summary>
        public static string NormalizeVncEncoding(string? value)
        {
            var v = (value ?? "").Trim().ToLowerInvariant();
            return v is "auto" or "tight" or "zrle" or "zlib" or "hextile" or "raw" ? v : "auto";
        }

        /// <summary>
        /// Same shape as NormalizeVncEncoding; null, blank or any unlisted value gives "require",
        /// matching the VncEncryption default.
        /// </summary>
        public static string NormalizeVncEncryption(string? value)
        {
            var v = (value ?? "").Trim().ToLowerInvariant();
            return v is "off" or "prefer" or "require" ? v : "require";
        }

        /// <summary>"auto" | "tight" | "zrle" | "zlib" | "hextile" | "raw".</summary>
        public string VncPreferredEncoding { get; set; } = "auto";

        /// <summary>"off" | "prefer" | "require".</summary>
        public string VncEncryption { get; set; } = "require";

        public bool VncShareDesktop { get; set; } = true;
        public int RdpProbeTimeoutSeconds { get; set; } = 5;
        public bool VncDirtyRegionRendering { get; set; } = true;

        /// <summary>
        /// The setter stores any string; NormalizeArdScreenMode is not applied here, and the same
        /// holds for ArdVideoCodec.
        /// </summary>
        public string ArdScreenMode { get; set; } = "private";

        public string ArdVideoCodec { get; set; } = "h264";

        public bool ArdAudio { get; set; } = true;

        public bool ArdHiDpiScaling { get; set; } = true;

        public int ArdRefreshRate { get; set; } = 60;

        public double? ArdMaxBitrateMbps { get; set; }

        /// <summary>Parse a stored/in-memory ARD screen mode (case- and whitespace-tolerant).
        /// Delegates to <see cref="TerminalManager.Models.ArdOptions.NormalizeScreenMode"/>.</summary>
        public static string NormalizeArdScreenMode(string? value)
            => TerminalManager.Models.ArdOptions.NormalizeScreenMode(value);

        /// <summary>Parse a stored/in-memory ARD video codec preference. Delegates to
        /// <see cref="TerminalManager.Models.ArdOptions.NormalizeVideoCodec"/>.</summary>
        public static string NormalizeArdVideoCodec(string? value)
            => TerminalManager.Models.ArdOptions.NormalizeVideoCodec(value);
        public int VncConnectTimeoutSeconds { get; set; } = 15;
        public int VncMaxUpdateRate { get; set; } = 60;
        public bool VncHideLocalCursor { get; set; } = true;
        public string VncScalingQuality { get; set; } = "smooth";

        /// <summary>
        /// Nullable so an unrecorded position or size can be told apart from a real zero.
        /// </summary>
        public double? MainWindowLeft { get; set; }
        public double? MainWindowTop { get; set; }
        public double? MainWindowWidth { get; set; }
        public double? MainWindowHeight { get; set; }
        public bool MainWindowMaximized { get; set; }
        public string? MainWindowPlacement { get; set; }

        public bool RestoreLastSessionOnStartup { get; set; }
        public bool HomeTabPinned { get; set; }
        public bool ShowWelcomeTab { get; set; } = true;
        public bool ArdDiagnosticsOverlay { get; set; } = false;
        public bool SessionTabsOnLeft { get; set; }
        public DateTime? LastUpdateCheckUtc { get; set; }
        /// <summary>Version string the user chose to skip (e.g. "5.5.1").</summary>
        public string? SkippedUpdateVersion { get; set; }

        public bool PasswordRequireLowercase { get; set; }
        public bool PasswordRequireUppercase { get; set; }
        public bool PasswordRequireDigit { get; set; }
        public bool PasswordRequireSpecial { get; set; } = false;

        public bool MasterPasswordEnabled { get; set; }
        public string? MasterSalt { get; set; }
        public string? MasterVerifier { get; set; }
        public string? MasterKdf { get; set; }
        public string? RememberedVaultKey { get; set; }
        public string? RememberedVaultKeyDb { get; set; }

        public bool RememberMasterAfterSetup { get; set; }
        public string? RememberMasterAfterSetupFor { get; set; }
        public string? RememberMasterAfterSetupDb { get; set; }

        /// <summary>
        /// Computed from DatabaseMode on each read and kept out of JSON so it is never stored.
        /// </summary>
        [JsonIgnore]
        public bool IsPostgreSqlMode =>
            string.Equals(DatabaseMode, PostgreSqlDatabaseMode, StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsBraromexCloudMode =>
            string.Equals(DatabaseMode, BraromexCloudDatabaseMode, StringComparison.OrdinalIgnoreCase);

        [JsonIgnore]
        public bool IsPamGatewayMode =>
            string.Equals(DatabaseMode, PamGatewayDatabaseMode, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Covers the PostgreSQL and cloud-database modes only; the PAM gateway mode is not
        /// counted.
        /// </summary>
        [JsonIgnore]
        public bool IsCloudMode => IsPostgreSqlMode || IsBraromexCloudMode;

        /// <summary>
        /// Returns the PostgreSQL connection string, unprotecting it when it is DPAPI-protected.
        /// </summary>
        public string? GetPostgreSqlConnectionString()
        {
            // Three outcomes: blank gives null, an unprotected value is returned as stored, and a
            // protected value is returned decrypted or null when decryption fails.
            if (string.IsNullOrWhiteSpace(PostgreSqlConnectionString)) return null;
            if (!CryptoService.IsDpapiProtected(PostgreSqlConnectionString)) return PostgreSqlConnectionString;
            return CryptoService.TryUnprotectLocal(PostgreSqlConnectionString, out var plain)
                ? plain
                : null;
        }

        /// <summary>
        /// Trims before protecting; a null or whitespace argument stores "" so the getter then
        /// yields null.
        /// </summary>
        public void SetPostgreSqlConnectionString(string? connectionString)
            => PostgreSqlConnectionString = string.IsNullOrWhiteSpace(connectionString)
                ? ""
                : SettingsService.ProtectRequired(connectionString.Trim(), "PostgreSQL connection string");

        public string? GetBraromexCloudApiToken()
        {
            if (string.IsNullOrWhiteSpace(BraromexCloudApiToken)) return null;
            if (!CryptoService.IsDpapiProtected(BraromexCloudApiToken)) return BraromexCloudApiToken;
            return CryptoService.TryUnprotectLocal(BraromexCloudApiToken, out var plain) ? plain : null;
        }

        public void SetBraromexCloudApiToken(string? token)
        {
            // Reads the current token through the getter, so an unreadable protected value counts
            // as no old token and nothing is revoked.
            var old = GetBraromexCloudApiToken();
            if (!string.IsNullOrWhiteSpace(old))
            {
                // Compared after trimming the new value: old "abc" with new " abc " revokes
                // nothing, while clearing to null revokes "abc" because it differs from "".
                var newT = token?.Trim() ?? "";
                if (!string.Equals(old, newT, StringComparison.Ordinal))
                    _ = BraromexCloudAccountClient.TryRevokeTokenAsync(BraromexCloudPortalUrl, old);
            }
            BraromexCloudApiToken = string.IsNullOrWhiteSpace(token)
                ? ""
                : SettingsService.ProtectRequired(token.Trim(), "BURSUcloud API token");
        }

        public string? GetPamGatewayToken()
        {
            // Only a DPAPI-protected, non-empty plaintext counts as a token; plaintext left in the
            // property yields null.
            if (string.IsNullOrWhiteSpace(PamGatewayToken) || !CryptoService.IsDpapiProtected(PamGatewayToken))
                return null;
            return CryptoService.TryUnprotectLocal(PamGatewayToken, out var plain) && !string.IsNullOrEmpty(plain)
                ? plain
                : null;
        }

        public void SetPamGatewayToken(string? token, DateTimeOffset? expiresUtc = null)
        {
            PamGatewayToken = string.IsNullOrWhiteSpace(token)
                ? ""
                : SettingsService.ProtectRequired(token.Trim(), "PAM gateway token");
            // Expiry is dropped whenever the token is cleared, so the pair never holds an expiry
            // without a token.
            PamGatewayTokenExpiresUtc = string.IsNullOrWhiteSpace(token) ? null : expiresUtc;
        }

        public string? GetPamGatewayDevice(string gateway, DateTimeOffset now)
        {
            // Gateway names match ignoring case; a null expiry or one equal to now counts as
            // expired, so a device saved with no expiry is never returned.
            if (!string.Equals(PamGatewayDeviceGateway, gateway, StringComparison.OrdinalIgnoreCase)
                || PamGatewayDeviceExpiresUtc is not { } expires || expires <= now)
                return null;
            if (string.IsNullOrWhiteSpace(PamGatewayDevice)
                || !CryptoService.IsDpapiProtected(PamGatewayDevice))
                return null;
            return CryptoService.TryUnprotectLocal(PamGatewayDevice, out var plain) && !string.IsNullOrEmpty(plain)
                ? plain
                : null;
        }

        public void SetPamGatewayDevice(string gateway, string? device, DateTimeOffset? expiresUtc = null)
        {
            // Blank device or blank gateway clears all three fields together, so no stale gateway
            // or expiry remains for the next lookup.
            var cleared = string.IsNullOrWhiteSpace(device) || string.IsNullOrWhiteSpace(gateway);
            PamGatewayDevice = cleared
                ? ""
                : SettingsService.ProtectRequired(device!.Trim(), "PAM gateway device");
            PamGatewayDeviceGateway = cleared ? "" : gateway;
            PamGatewayDeviceExpiresUtc = cleared ? null : expiresUtc;
        }

        public string? GetBraromexLinkNodeSecret()
        {
            // Only a protected value is accepted; anything else, or a failed decryption, yields
            // null.
            if (!CryptoService.IsDpapiProtected(BraromexLinkNodeSecret)) return null;
            return CryptoService.TryUnprotectLocal(BraromexLinkNodeSecret, out var plain) ? plain : null;
        }

        /// <summary>
        /// The value is trimmed before protection and stored as "" when blank.
        /// </summary>
        public void SetBraromexLinkNodeSecret(string? secretHex)
            => BraromexLinkNodeSecret = string.IsNullOrWhiteSpace(secretHex)
                ? ""
                : SettingsService.ProtectRequired(secretHex.Trim(), "BURSUlink node key");

        /// <summary>
        /// Checks run in a fixed order, PAM gateway first, then PostgreSQL, then the cloud
        /// database, with DatabasePath as the fallback; only the PAM label goes through
        /// localization.
        /// </summary>
        public string GetActiveDatabaseDisplayName()
        {
            if (IsPamGatewayMode)
                return LocalizationService.T("PAM Gateway") + ": " + PamGatewayUrl;
            if (IsPostgreSqlMode)
                return BuildPostgreSqlDisplayName();
            return IsBraromexCloudMode ? BuildBraromexCloudDisplayName() : DatabasePath;
        }

        private string BuildBraromexCloudDisplayName()
        {
            if (!string.IsNullOrWhiteSpace(BraromexCloudDatabaseLabel))
                return $"{BraromexCloudDatabaseMode}: {BraromexCloudDatabaseLabel}";
            if (!string.IsNullOrWhiteSpace(BraromexCloudDatabaseHandle))
                return $"{BraromexCloudDatabaseMode}: @{BraromexCloudDatabaseHandle}";
            return BraromexCloudDatabaseMode;
        }

        /// <summary>
        /// Builds a URL-like label from just three connection-string keys, so other keys in the
        /// string never reach the display text.
        /// </summary>
        private string BuildPostgreSqlDisplayName()
        {
            try
            {
                var cs = GetPostgreSqlConnectionString();
                if (string.IsNullOrWhiteSpace(cs)) return "postgresql://server/database";
                // Empty segments are dropped and each one is trimmed, so "Host=a;;Port=1;" yields
                // two segments.
                var parts = cs.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                string? host = null, port = null, db = null;
                foreach (var part in parts)
                {
                    // A segment with no '=' or one starting with '=' is skipped; when a key
                    // repeats, the later segment wins.
                    var idx = part.IndexOf('=');
                    if (idx <= 0) continue;
                    var key = part[..idx].Trim();
                    var val = part[(idx + 1)..].Trim();
                    if (key.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                        key.Equals("Server", StringComparison.OrdinalIgnoreCase)) host = val;
                    else if (key.Equals("Port", StringComparison.OrdinalIgnoreCase)) port = val;
                    else if (key.Equals("Database", StringComparison.OrdinalIgnoreCase) ||
                             key.Equals("Initial Catalog", StringComparison.OrdinalIgnoreCase)) db = val;
                }
                var hostPort = string.IsNullOrWhiteSpace(host) ? "postgresql" : host;
                // The port is compared as text, so "5432" is left out but "05432" is still shown.
                if (!string.IsNullOrWhiteSpace(port) && port != "5432") hostPort += ":" + port;
                return "postgresql://" + hostPort + "/" + (db ?? "database");
            }
            catch { return "postgresql://server/database"; }
        }

        public Dictionary<string, string> TagColors { get; set; } = new();

        public bool ProblemReportsEnabled { get; set; } = true;
        public bool AutoUpdateCheckEnabled { get; set; } = true;

        public List<string> RdpMonitorWindowBounds { get; set; } = new();
        public TerminalManager.Models.RdpOptions RdpDefaults { get; set; } = new();
        public string WinRmDefaultShell { get; set; } = "powershell";
        public int WinRmOperationTimeoutSeconds { get; set; } = 20;
        public int WinRmMaxEnvelopeSizeKb { get; set; } = 512;
        /// <summary>
        /// 65001 is the Windows code page number for UTF-8.
        /// </summary>
        public int WinRmCodepage { get; set; } = 65001;

        /// <summary>Session window placement per connection UID.</summary>
        public Dictionary<string, string> SessionWindowPlacements { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// LastOpenSessions below also records a mode for each connection ID.
        /// </summary>
        public List<int> LastOpenConnectionIds { get; set; } = new();
        public List<LastOpenSessionEntry> LastOpenSessions { get; set; } = new();

        /// <summary>
        /// The ordinal comparer makes keys case-sensitive, and the same applies to
        /// AiPinnedConnectionUids.
        /// </summary>
        public Dictionary<string, double> AiPanelWidths { get; set; } = new(StringComparer.Ordinal);
        public HashSet<string> AiPinnedConnectionUids { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// One reopenable session: the connection ID plus a mode string that defaults to "default".
    /// </summary>
    public sealed class LastOpenSessionEntry
    {
        public int ConnectionId { get; set; }
        public string Mode { get; set; } = "default";
    }
}
