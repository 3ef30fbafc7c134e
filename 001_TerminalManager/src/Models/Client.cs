/*
 * Holds the bindable model for one saved connection and for one folder of connections in the
 * connection list. Client mixes settings that are written to JSON with [JsonIgnore] runtime state
 * such as PAM gateway marks, notes, tab state and link-agent details. Its setters raise
 * PropertyChanged only when the value changes, and some also raise the display properties that
 * depend on them. Computed texts that read plain auto-properties or the shared static link-agent
 * dictionaries raise nothing themselves, so callers must call RefreshPamNoteDisplay or
 * LinkModeLoaded after changing those inputs. ClientGroup is a tree node whose name is a backslash
 * path, and a leading U+0001 character marks a virtual root folder.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using TerminalManager.Localization;
using TerminalManager.Services;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Models;

/// <summary>
/// Serialized with System.Text.Json: every property without [JsonIgnore] is written and read back,
/// and the [JsonIgnore] ones are rebuilt at runtime and start at their defaults after loading.
/// </summary>
public class Client : INotifyPropertyChanged
{
    /// <summary>
    /// PamRowType returns literals equal to these three constants, so a change to one value must be
    /// made in both places.
    /// </summary>
    public const string PamDatabaseType = "pam-db";

    public const string PamRdpType = "pam-rdp";

    public const string PamVncType = "pam-vnc";

    private bool _isFavorite;
    private DateTime? _lastConnectedAt;
    private string _lastConnectedBy;
    private string _os;
    private string _icon;
    private string _iconColor;
    /// <summary>
    /// Always holds a subset of MarkFields.All, because the MarkFieldsEdited setter masks away any
    /// other bits.
    /// </summary>
    private MarkFields _markFieldsEdited;

    private bool _osUnreadable;
    private bool _iconUnreadable;
    private bool _isOpenInTab;
    private SessionDot _openDot;

    private string _labelColor;

    public override string ToString() => this.Name;
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// From a setter, CallerMemberName fills in the property's own name; dependent properties pass
    /// their name explicitly with nameof.
    /// </summary>
    private void Raise([CallerMemberName] string name = null) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public string Name { get; set; } = "";
    public int Id { get; set; }
    public string Type { get; set; } = "ssh";
    [JsonIgnore]
    public string RowVersion { get; set; }
    /// <summary>The sign-in name pattern the cloud server reports for the connection (e.g. a domain form).</summary>
    [JsonIgnore]
    public string LogonNameTemplate { get; set; }

    [JsonIgnore]
    public bool? ServerCanEdit {get;set;}
    /// <summary>
    /// Only a row the server knows (positive Id) and that the server has explicitly refused to let
    /// edit is view-only; ServerCanEdit null means unknown and is treated as editable, so a local
    /// row with Id 0 is never view-only.
    /// </summary>
    [JsonIgnore]
    public bool ViewOnly => this.Id > 0 && this.ServerCanEdit == false;

    /// <summary>
    /// The checks run in order: database first, then an RDP tab, then an exact, case-sensitive
    /// "vnc", and anything else becomes "ssh". For example, "vnc" gives "pam-vnc" if both mapper
    /// checks return false for it.
    /// </summary>
    public static string PamRowType(string protocol)
    {
        if (PamCatalogMapper.IsDatabase(protocol))
        {
            return "pam-db";
        }
        if (!PamCatalogMapper.OpensRdpTab(protocol))
        {
            if (!(protocol == "vnc"))
            {
                return "ssh";
            }

            return "pam-vnc";
        }

        return "pam-rdp";
    }

    [JsonIgnore]
    public string PamProtocol { get; set; }
    [JsonIgnore]
    public bool PamCleartext { get; set; }
    [JsonIgnore]
    public bool PamWeak { get; set; }
    /// <summary>
    /// Empty string rather than null, so a bound text shows nothing. The compare is ordinal, so
    /// "WinRM" in other casing gets no note.
    /// </summary>
    [JsonIgnore]
    public string PamWinRmNote
    {
        get
        {
            if (!string.Equals(this.PamProtocol, "winrm", StringComparison.Ordinal))
            {
                return "";
            }

            return LocalizationService.T("PowerShell (WinRM) through the gateway");
        }
    }

    /// <summary>
    /// Needs both the weak flag and the winrm protocol; PamWeak alone yields "".
    /// </summary>
    [JsonIgnore]
    public string PamWeakNote
    {
        get
        {
            if (this.PamWeak && string.Equals(this.PamProtocol, "winrm", StringComparison.Ordinal))
            {
                return LocalizationService.T("WinRM over HTTP");
            }

            return "";
        }
    }
    [JsonIgnore]
    public PamRequestMark PamMark { get; set; }
    [JsonIgnore]
    public PamRequestMark PamRowRequestMark { get; set; }
    /// <summary>
    /// A mark set on the row itself wins, and PamRowRequestMark shows only while PamMark is None.
    /// </summary>
    [JsonIgnore]
    public PamRequestMark PamShownMark
    {
        get
        {
            if (this.PamMark == PamRequestMark.None)
            {
                return this.PamRowRequestMark;
            }

            return this.PamMark;
        }
    }
    [JsonIgnore]
    public Guid? PamRequestServerId { get; set; }
    /// <summary>The gateway server a PAM row stands for (its uid holds the server id); null for any other row.</summary>
    [JsonIgnore]
    public Guid? PamServerId =>
        this.Type != null && this.Type.StartsWith("pam-", StringComparison.Ordinal) && Guid.TryParseExact(this.Uid, "N", out var id)
            ? id : null;
    /// <summary>The address the connection is made to, as searched in the list.</summary>
    [JsonIgnore]
    public string Address => this.Host ?? "";
    /// <summary>When the connection was last used; the Recent list sorts by it.</summary>
    [JsonIgnore]
    public DateTime? LastUsed => this.LastConnectedAt;
    [JsonIgnore]
    public int? PamFavouriteRowId { get; set; }


    /// <summary>
    /// Starts as "" so bindings never see null before a note is assigned.
    /// </summary>
    private string _pamNote = "";
    [JsonIgnore]
    public string PamNote
    {
        get
        {
            return this._pamNote;
        }
        set
        {
            if (this._pamNote != value)
            {
                this._pamNote = value;
                this.Raise();
            }
        }
    }
    [JsonIgnore]
    public bool PamChannelOff { get; set; }
    private string _pamUntilText = "";
    [JsonIgnore]
    public string PamUntilText
    {
        get
        {
            return this._pamUntilText;
        }
        set
        {
            if (this._pamUntilText != value)
            {
                this._pamUntilText = value;
                this.Raise();
            }
        }
    }

    /// <summary>
    /// The five note properties are computed from PamProtocol, PamWeak, PamCleartext and
    /// PamAppHost, which are auto-properties that raise nothing. Call this after changing any of
    /// them, or bound notes keep their old text.
    /// </summary>
    public void RefreshPamNoteDisplay()
    {
        this.Raise(nameof(PamWinRmNote));
        this.Raise(nameof(PamWeakNote));
        this.Raise(nameof(PamCleartextNote));
        this.Raise(nameof(PamAppNote));
        this.Raise(nameof(PamVncNote));
    }

    /// <summary>
    /// PamProtocol is checked first, so telnet, winrm, app and web win over Type. Only after that
    /// do pam-rdp and pam-vnc map to rdp and vnc, and any other Type is returned as-is. Example:
    /// Type "pam-rdp" with PamProtocol "web" gives "web"; a null PamProtocol falls through to Type.
    /// </summary>
    [JsonIgnore]
    public string GlyphType
    {
        get
        {
            if (!string.Equals(this.PamProtocol, "telnet", StringComparison.Ordinal))
            {
                if (!string.Equals(this.PamProtocol, "winrm", StringComparison.Ordinal))
                {
                    if (!string.Equals(this.PamProtocol, "app", StringComparison.Ordinal))
                    {
                        if (!string.Equals(this.PamProtocol, "web", StringComparison.Ordinal))
                        {
                            if (!string.Equals(this.Type, "pam-rdp", StringComparison.Ordinal))
                            {
                                if (!string.Equals(this.Type, "pam-vnc", StringComparison.Ordinal))
                                {
                                    return this.Type;
                                }

                                return "vnc";
                            }

                            return "rdp";
                        }

                        return "web";
                    }

                    return "app";
                }

                return "winrm";
            }

            return "telnet";
        }
    }

    /// <summary>
    /// With PamCleartext set, "vnc" gets the short text, and any other protocol value, null
    /// included, gets the telnet wording.
    /// </summary>
    [JsonIgnore]
    public string PamCleartextNote
    {
        get
        {
            if (this.PamCleartext)
            {
                if (!string.Equals(this.PamProtocol, "vnc", StringComparison.Ordinal))
                {
                    return LocalizationService.T("Telnet server, reached through the gateway over SSH. The gateway ↔ server leg is not encrypted.");
                }

                return LocalizationService.T("The gateway ↔ server leg is not encrypted.");
            }

            return "";
        }
    }

    /// <summary>
    /// Passes PamAppHost to PamErrorText.ApplicationOn, which builds the text; PamAppHost defaults
    /// to "".
    /// </summary>
    [JsonIgnore]
    public string PamAppNote
    {
        get
        {
            if (!string.Equals(this.PamProtocol, "app", StringComparison.Ordinal))
            {
                return "";
            }

            return PamErrorText.ApplicationOn(this.PamAppHost);
        }
    }

    [JsonIgnore]
    public string PamAppHost { get; set; } = "";

    [JsonIgnore]
    public string PamVncNote
    {
        get
        {
            if (!string.Equals(this.PamProtocol, "vnc", StringComparison.Ordinal))
            {
                return "";
            }

            return LocalizationService.T("VNC server, reached through the gateway");
        }
    }

    public string Uid { get; set; } = "";
    public int? CreatedBy { get; set; }
    public string CreatedByName { get; set; }
    public bool CreatedByExists { get; set; } = true;
    public string Host { get; set; } = "";
    /// <summary>
    /// The default 22 matches the default branch of DefaultPort, so a new ssh row shows no port
    /// suffix in DisplayPort.
    /// </summary>
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public string Password { get; set; }
    public string ProtectedPassword { get; set; }
    public bool PasswordUnavailable { get; set; }
    [JsonIgnore]
    public bool PasswordWithheldByPortal { get; set; }
    public string Group { get; set; }
    /// <summary>
    /// Set when the object is built; when loading, a CreatedAt value in the JSON replaces it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string Notes { get; set; }
    public int? CredentialId { get; set; }
    /// <summary>
    /// FavoriteIcon is derived from this flag, so it is raised here as well.
    /// </summary>
    public bool IsFavorite
    {
        get
        {
            return this._isFavorite;
        }
        set
        {
            if (this._isFavorite != value)
            {
                this._isFavorite = value;
                this.Raise();
                this.Raise(nameof(FavoriteIcon));
            }
        }
    }
    public string Tags { get; set; }

    /// <summary>
    /// Writes and raises only on a real change: from null to a value, from a value to null, or from
    /// one value to a different one. null to null and 10:00 to 10:00 both return early.
    /// LastConnectedDisplay depends on this value, so it is raised too.
    /// </summary>
    public DateTime? LastConnectedAt
    {
        get
        {
            return this._lastConnectedAt;
        }
        set
        {
            DateTime? a = this._lastConnectedAt;
            DateTime? b = value;
            if (!(a.HasValue == b.HasValue ? (a.HasValue && a.GetValueOrDefault() != b.GetValueOrDefault()) : true))
            {
                return;
            }

            this._lastConnectedAt = value;
            this.Raise();
            this.Raise(nameof(LastConnectedDisplay));
        }
    }

    /// <summary>
    /// Also feeds LastConnectedDisplay, so that property is raised on change as well.
    /// </summary>
    public string LastConnectedBy
    {
        get
        {
            return this._lastConnectedBy;
        }
        set
        {
            if (this._lastConnectedBy != value)
            {
                this._lastConnectedBy = value;
                this.Raise();
                this.Raise(nameof(LastConnectedDisplay));
            }
        }
    }
    public string SshPrivateKeyPath { get; set; }
    public string SshAuthMethod { get; set; } = "password";
    public string SshKey { get; set; }
    public string ProtectedSshKey { get; set; }
    public bool SshKeyUnavailable { get; set; }
    public bool SecretsDroppedByGuard { get; set; }
    public bool CredentialLinkEdited { get; set; }

    public string Os
    {
        get
        {
            return this._os;
        }
        set
        {
            if (this._os != value)
            {
                this._os = value;
                this.Raise();
            }
        }
    }
    public bool OsManual { get; set; }
    public string Icon
    {
        get
        {
            return this._icon;
        }
        set
        {
            if (this._icon != value)
            {
                this._icon = value;
                this.Raise();
            }
        }
    }
    public string IconColor
    {
        get
        {
            return this._iconColor;
        }
        set
        {
            if (this._iconColor != value)
            {
                this._iconColor = value;
                this.Raise();
            }
        }
    }

    /// <summary>
    /// Bits outside MarkFields.All are dropped when set, and no change notification is raised.
    /// </summary>
    public MarkFields MarkFieldsEdited
    {
        get
        {
            return this._markFieldsEdited;
        }
        set
        {
            this._markFieldsEdited = (value & MarkFields.All);
        }
    }


    /// <summary>
    /// A boolean view of the flags. Setting false clears all of them. Setting true keeps an
    /// existing subset, so Os-only stays Os-only, and it becomes All only when nothing was marked.
    /// </summary>
    public bool MarksEdited
    {
        get
        {
            return this._markFieldsEdited != MarkFields.None;
        }
        set
        {
            if (!value)
            {
                this._markFieldsEdited = MarkFields.None;
            }
            else if (this._markFieldsEdited == MarkFields.None)
            {
                this._markFieldsEdited = MarkFields.All;
            }
        }
    }

    [JsonIgnore]
    public bool OsUnreadable
    {
        get
        {
            return this._osUnreadable;
        }
        set
        {
            if (this._osUnreadable != value)
            {
                this._osUnreadable = value;
                this.Raise();
            }
        }
    }
    [JsonIgnore]
    public bool IconColorUnreadable { get; set; }

    [JsonIgnore]
    public bool MarksHoldUnknownNames { get; set; }
    [JsonIgnore]
    public bool IconUnreadable
    {
        get
        {
            return this._iconUnreadable;
        }
        set
        {
            if (this._iconUnreadable != value)
            {
                this._iconUnreadable = value;
                this.Raise();
            }
        }
    }
    /// <summary>
    /// Builds a new value on every read from the normalized Os, Icon and IconColor, and raises
    /// nothing when they change.
    /// </summary>
    [JsonIgnore]
    public ConnectionMarkValues Marks => new ConnectionMarkValues(ConnectionMarks.NormalizeOs(this.Os), this.OsManual, ConnectionMarks.NormalizeIcon(this.Icon), ConnectionMarks.NormalizeColor(this.IconColor));
    public string SshKeyPassphrase { get; set; }
    public string ProtectedKeyPassphrase { get; set; }
    public bool KeyPassphraseUnavailable { get; set; }
    public int? SshKeepAliveSeconds { get; set; }
    public int? SshConnectTimeoutSeconds { get; set; }
    public int? SshJumpHostId { get; set; }
    public bool SshIsJumpHost { get; set; }
    public string LinkAgentId { get; set; }
    /// <summary>
    /// An id of only whitespace counts as no agent.
    /// </summary>
    public bool HasLinkAgent => !string.IsNullOrWhiteSpace(this.LinkAgentId);

    /// <summary>
    /// Shared by all clients and keyed by the trimmed agent id, case-insensitively. Concurrent
    /// dictionaries allow them to be filled from another thread. Writing to them notifies no
    /// client, so call LinkModeLoaded on the affected rows afterwards.
    /// </summary>
    public static readonly ConcurrentDictionary<string, string> LinkAgentModes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public static readonly ConcurrentDictionary<string, string> LinkAgentNames = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool IsOpenInTab
    {
        get
        {
            return this._isOpenInTab;
        }
        set
        {
            if (this._isOpenInTab != value)
            {
                this._isOpenInTab = value;
                this.Raise();
            }
        }
    }

    [JsonIgnore]
    public SessionDot OpenDot
    {
        get
        {
            return this._openDot;
        }
        set
        {
            if (this._openDot != value)
            {
                this._openDot = value;
                this.Raise();
            }
        }
    }

    [JsonIgnore]
    public string LabelColor
    {
        get
        {
            return this._labelColor;
        }
        set
        {
            if (this._labelColor != value)
            {
                this._labelColor = value;
                this.Raise();
            }
        }
    }

    /// <summary>
    /// Null both when there is no agent and when the agent id has no entry yet, so callers can't
    /// tell these two cases apart from the result.
    /// </summary>
    [JsonIgnore]
    public string LinkAgentMode
    {
        get
        {
            if (!this.HasLinkAgent)
            {
                return null;
            }

            if (!LinkAgentModes.TryGetValue(this.LinkAgentId.Trim(), out var value))
            {
                return null;
            }

            return value;
        }
    }

    /// <summary>
    /// True only when the mode is "gateway" in any casing; an unknown mode (null) counts as
    /// not-target.
    /// </summary>
    private bool HostIsTarget => string.Equals(this.LinkAgentMode, "gateway", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A stored name of only whitespace is treated as missing and gives null.
    /// </summary>
    [JsonIgnore]
    public string LinkAgentName
    {
        get
        {
            if (!this.HasLinkAgent)
            {
                return null;
            }

            if (!LinkAgentNames.TryGetValue(this.LinkAgentId.Trim(), out var value) || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return value;
        }
    }

    /// <summary>
    /// There are three cases. Without an agent, the host is formatted by HostForDisplay. In gateway
    /// mode, the link label is followed by the host. In any other mode, including a mode not loaded
    /// yet, the host is hidden: the agent name followed by the link label is shown, or the label
    /// alone if the name is unknown.
    /// </summary>
    [JsonIgnore]
    public string HostDisplay
    {
        get
        {
            if (this.HasLinkAgent)
            {
                if (!this.HostIsTarget)
                {
                    string linkAgentName = this.LinkAgentName;
                    if (linkAgentName != null)
                    {
                        return linkAgentName + " · BURSUlink";
                    }

                    return "BURSUlink";
                }

                return "BURSUlink · " + HostForDisplay(this.GlyphType, this.Host);
            }

            return HostForDisplay(this.GlyphType, this.Host);
        }
    }

    /// <summary>
    /// The type is trimmed and compared case-insensitively with "web". Web addresses go through
    /// WebTabRules.ShownAddressOf, and any other host is returned raw, with null becoming "".
    /// Callers pass GlyphType, so a PAM row whose protocol is web is formatted as a web address.
    /// </summary>
    public static string HostForDisplay(string type, string host)
    {
        if (!string.Equals((type ?? "").Trim(), "web", StringComparison.OrdinalIgnoreCase))
        {
            return host ?? "";
        }

        return WebTabRules.ShownAddressOf(host).Text;
    }

    /// <summary>
    /// A name of only whitespace falls back to the formatted host.
    /// </summary>
    [JsonIgnore]
    public string NameOrHostShown
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(this.Name))
            {
                return this.Name;
            }

            return HostForDisplay(this.GlyphType, this.Host);
        }
    }

    /// <summary>
    /// False only for agent rows that are not in gateway mode, which are exactly the rows where
    /// HostDisplay hides the host.
    /// </summary>
    [JsonIgnore]
    public bool HostCopyEnabled
    {
        get
        {
            if (this.HasLinkAgent)
            {
                return this.HostIsTarget;
            }

            return true;
        }
    }

    /// <summary>
    /// HostDisplay, HostCopyEnabled and LinkAgentName all read the static agent dictionaries, which
    /// can't notify. Raising them here makes bindings read them again.
    /// </summary>
    public void LinkModeLoaded()
    {
        this.Raise(nameof(HostDisplay));
        this.Raise(nameof(HostCopyEnabled));
        this.Raise(nameof(LinkAgentName));
    }

    public string TerminalRightClickMode { get; set; } = "copy";
    public RdpOptions Rdp { get; set; } = new RdpOptions();
    public ProtocolOptions Protocol { get; set; } = new ProtocolOptions();
    public bool UsesKeyAuth => string.Equals(this.SshAuthMethod, "key", StringComparison.OrdinalIgnoreCase);

    public bool UsesAgent => string.Equals(this.SshAuthMethod, "agent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Empty when the port is 0 or less, or equals the default for Type. Example: ssh on 22 gives
    /// "", ssh on 2222 gives ":2222". PAM types default to 0, so any positive port on them is
    /// shown.
    /// </summary>
    public string DisplayPort
    {
        get
        {
            if (this.Port > 0 && this.Port != DefaultPort(this.Type))
            {
                return $":{this.Port}";
            }

            return "";
        }
    }

    /// <summary>
    /// Unlike DisplayPort, this appends any positive port, even the default, so an ssh row gives
    /// "host:22".
    /// </summary>
    public string EndpointDisplay
    {
        get
        {
            if (this.Port > 0)
            {
                return $"{this.HostDisplay}:{this.Port}";
            }

            return this.HostDisplay;
        }
    }

    /// <summary>
    /// The type is trimmed and lower-cased first. null, "" and unknown types fall to 22. The PAM
    /// row types give 0, which DisplayPort treats as having no default to hide.
    /// </summary>
    public static int DefaultPort(string type)
    {
        switch ((type ?? "").Trim().ToLowerInvariant())
        {
            case "rdp":
                return 3389;
            case "telnet":
                return 23;
            case "serial":
                return 115200;
            case "web":
                return 443;
            case "ftp":
                return 21;
            case "vnc":
                return 5900;
            case "ard":
                return 5900;
            case "winrm":
                return 5985;
            case "pam-db":
                return 0;
            case "pam-rdp":
                return 0;
            case "pam-vnc":
                return 0;
            default:
                return 22;
        }
    }

    /// <summary>
    /// Example: "rdp" gives "user@host:3389", and null gives "user@host:22".
    /// </summary>
    public static string QuickConnectHint(string type)
    {
        return $"user@host:{DefaultPort(type ?? "")}";
    }

    [JsonIgnore]
    public int CopiedFromId { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow, so Rdp and Protocol are replaced with their own clones; edits to
    /// those options on the copy then leave the source unchanged. The event's delegate field is
    /// copied too, so the clone starts with the source's PropertyChanged subscribers.
    /// </summary>
    public Client Clone()
    {
        Client obj = (Client)base.MemberwiseClone();
        obj.Rdp = this.Rdp.Clone();
        obj.Protocol = this.Protocol.Clone();
        return obj;
    }
    /// <summary>
    /// "star" when the row is a favorite, otherwise "". IsFavorite raises this property when it
    /// changes.
    /// </summary>
    public string FavoriteIcon
    {
        get
        {
            if (!this.IsFavorite)
            {
                return "";
            }

            return "star";
        }
    }

    /// <summary>
    /// Formatted for the local time zone from LastConnectedAt and LastConnectedBy, whose setters
    /// raise this property.
    /// </summary>
    public string LastConnectedDisplay => LastUsedText.Format(this.LastConnectedAt, this.LastConnectedBy, TimeZoneInfo.Local);

    /// <summary>
    /// Raises the change without any value change, so bindings read the text again.
    /// </summary>
    public void RefreshLastConnectedDisplay()
    {
        this.Raise(nameof(LastConnectedDisplay));
    }

    /// <summary>
    /// Tags that are null or only whitespace show the fixed "No tags" text.
    /// </summary>
    public string TagsDisplay
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(this.Tags))
            {
                return this.Tags;
            }

            return "No tags";
        }
    }

    public string OwnerDisplay => OwnerText(this.CreatedByName, this.CreatedByExists);

    /// <summary>
    /// Example: "Ana" with exists false gives the localized "{0} (deleted)" text with the name
    /// filled in. A name that is blank or only whitespace gives the localized "Unknown" whatever
    /// exists is.
    /// </summary>
    internal static string OwnerText(string name, bool exists)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            if (!exists)
            {
                return LocalizationService.T("{0} (deleted)", name);
            }

            return name;
        }

        return LocalizationService.T("Unknown");
    }
}

/// <summary>
/// One folder node in the connection tree. Level sets its indentation, and Clients holds its rows.
/// ItemCount is set separately and is not derived from Clients here.
/// </summary>
public class ClientGroup : INotifyPropertyChanged
{
    private bool _hasOpenSession;
    private SessionDot _openDot;
    private bool _isSelected;
    public override string ToString() => this.DisplayName;
    public string Name { get; set; }
    public int ItemCount { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// An empty or null name is the localized "General" folder, and a virtual root shows its
    /// display name. Otherwise the last backslash segment is shown, so "Servers\Prod" gives "Prod".
    /// A virtual path with subfolders also falls to that last-segment rule.
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(this.Name))
            {
                var virtualName = VirtualRootName(this.Name);
                if (virtualName != null)
                {
                    return virtualName;
                }

                return this.Name.Split('\\').Last();
            }

            return TerminalManager.Localization.LocalizationService.T("General");
        }
    }

    /// <summary>
    /// Applies only to a path that starts with U+0001 and has no backslash, and returns null
    /// otherwise. Two fixed roots map to localized labels. Any other root loses its leading control
    /// characters, so U+0001 followed by "Lab" gives "Lab".
    /// </summary>
    public static string VirtualRootName(string path)
    {
        if (path != null && path.StartsWith('\x01') && !path.Contains('\\'))
        {
            if (!string.Equals(path, "\x01On request", StringComparison.Ordinal))
            {
                if (!string.Equals(path, "\u0001Favourites", StringComparison.Ordinal))
                {
                    return new string(path.SkipWhile(char.IsControl).ToArray());
                }

                return LocalizationService.T("Favorites");
            }

            return LocalizationService.T("On request");
        }

        return null;
    }

    /// <summary>
    /// A path that isn't virtual is returned unchanged, with null becoming "". For a virtual path,
    /// only the first segment is swapped for its display name and the rest is kept, for example the
    /// on-request root followed by "\db" becomes the localized "On request" plus "\db".
    /// </summary>
    public static string PathText(string path)
    {
        if (path == null || !path.StartsWith('\x01'))
        {
            return path ?? "";
        }

        int num = path.IndexOf('\\');
        if (num >= 0)
        {
            return VirtualRootName(path.Substring(0, num)) + path.Substring(num);
        }

        return VirtualRootName(path);
    }
    public bool IsExpanded
    {
        get
        {
            return this._isExpanded;
        }
        set
        {
            if (this._isExpanded != value)
            {
                this._isExpanded = value;
                this.OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Each level indents by 16, so Level 2 gives a left margin of 32. Child rows add 22 more,
    /// giving 54, and keep a right margin of 6.
    /// </summary>
    public Thickness Indent => new Thickness(this.Level * 16, 0.0, 0.0, 0.0);
    public Thickness ChildIndent => new Thickness(this.Level * 16 + 22, 0.0, 6.0, 0.0);

    public bool HasFolderCredential { get; set; }

public bool IsViewOnly { get; set; }
    public string FolderColor { get; set; }

    public string FolderTintKey => ConnectionMarkResolver.FolderTintKey(this.FolderColor);

    public System.Collections.ObjectModel.ObservableCollection<Client> Clients { get; } = new System.Collections.ObjectModel.ObservableCollection<Client>();
    /// <summary>
    /// Init-only, so whether a header row is shown is fixed when the group is created.
    /// </summary>
    public bool ShowHeader { get; init; } = true;
    public bool HasOpenSession
    {
        get
        {
            return this._hasOpenSession;
        }
        set
        {
            if (this._hasOpenSession != value)
            {
                this._hasOpenSession = value;
                this.OnPropertyChanged();
            }
        }
    }

    public SessionDot OpenDot
    {
        get
        {
            return this._openDot;
        }
        set
        {
            if (this._openDot != value)
            {
                this._openDot = value;
                this.OnPropertyChanged();
            }
        }
    }
    public bool IsSelected
    {
        get
        {
            return this._isSelected;
        }
        set
        {
            if (this._isSelected != value)
            {
                this._isSelected = value;
                this.OnPropertyChanged();
            }
        }
    }
    /// <summary>
    /// New groups start expanded; the IsExpanded setter raises only on a real change.
    /// </summary>
    private bool _isExpanded = true;
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string n = null) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
