/*
 * Edits one connection profile in a modal window and, on Save, builds a new Client in Result,
 * while the client passed in stays the baseline for every comparison. The constructor copies
 * stored values into the controls and private fields, seeds a new profile from Settings, and
 * attaches the type, link-agent and owner loaders. ApplyCredential and ApplyStoredKeyLock decide
 * what the password, key and passphrase boxes show and whether they can be edited, and a no-vault
 * overlay then dims them when secrets cannot be stored. Save_Click validates the form, merges
 * typed values with stored ones, and sets flags that tell the caller what changed.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.Services.BraromexLink;

namespace TerminalManager.Views
{
    public partial class ClientDialog : Window
    {
        // Dimming means "this value is derived, read only".
        private const double DimmedField = 0.6;

        /// <summary>
        /// Set only by Save_Click, so it stays null when the window is cancelled or closed any
        /// other way.
        /// </summary>
        public Client? Result { get; private set; }
        /// <summary>
        /// Backed by a dependency property so it can serve as a binding source.
        /// UpdateSshButtonVisibility sets it to whether SSH is the selected type. Its registered
        /// default is true.
        /// </summary>
        public bool PickerAllowsKeys
        {
            get => (bool)GetValue(PickerAllowsKeysProperty);
            set => SetValue(PickerAllowsKeysProperty, value);
        }

        public static readonly DependencyProperty PickerAllowsKeysProperty =
            DependencyProperty.Register(nameof(PickerAllowsKeys), typeof(bool),
                typeof(ClientDialog), new PropertyMetadata(true));

        /// <summary>
        /// Init-only, so the caller sets it in an object initializer after the constructor has run.
        /// OnContentRendered reads it: "clients", "clients#sshkey" and "clients#keypass" each pick
        /// a field to focus, and any other value focuses nothing.
        /// </summary>
        public string? FocusSlot { get; init; }

        private readonly Client _client;
        /// <summary>
        /// Whether the connection's own stored password and key may be shown. It also decides for a
        /// picked credential when no per-credential check was given.
        /// </summary>
        private readonly bool _canReveal;
        /// <summary>
        /// Per-credential reveal check. When it is null, _canReveal decides for credentials as
        /// well.
        /// </summary>
        private readonly Func<Credential, bool>? _canRevealCredential;
        /// <summary>
        /// True while the password box is shown empty over a stored password the user may not see.
        /// Save_Click then keeps the stored password if the box is left empty.
        /// </summary>
        private bool _writeOnlyPassword;

        /// <summary>
        /// Nothing in this dialog edits it; Save_Click copies it to the result as loaded.
        /// </summary>
        private string? _sshKeyPath;
        /// <summary>
        /// The working plain-text key. While _boxesAreWorkingCopy is set, ApplyStoredKeyLockCore
        /// reads it back from KeyBox before rewriting that box.
        /// </summary>
        private string? _sshKey;
        /// <summary>
        /// Set when the connection holds its own key that the user may not see and has not
        /// replaced. KeyBox then shows a notice, and Save_Click keeps _sshKey instead of reading
        /// the box.
        /// </summary>
        private bool _sshKeyWriteOnly;
        /// <summary>
        /// Becomes true once the user types, browses or deletes a key. From then on their own key
        /// stays visible even without reveal permission.
        /// </summary>
        private bool _ownKeyEdited;
        /// <summary>
        /// True when KeyBox holds the user's own editable key, so its text must be saved into
        /// _sshKey before the box is overwritten.
        /// </summary>
        private bool _boxesAreWorkingCopy;
        /// <summary>
        /// Whether the passphrase box belongs to this connection (no stored credential key). Only
        /// then is a typed passphrase taken into _sshKeyPassphrase.
        /// </summary>
        private bool _passphraseEditable;
        /// <summary>
        /// True when the passphrase box mirrors _sshKeyPassphrase exactly, so emptying the box also
        /// empties the field.
        /// </summary>
        private bool _passphraseShown;
        /// <summary>
        /// Set once the user types a passphrase. It makes that passphrase visible and overrides an
        /// unreadable stored one.
        /// </summary>
        private bool _ownPassphraseTyped;
        /// <summary>
        /// Protected copy of the key. Browsing or deleting a key drops it, and Save_Click drops it
        /// when the key was cleared by hand.
        /// </summary>
        private string? _sshProtectedKey;
        /// <summary>
        /// The stored key could not be read. It is kept on save until the user replaces or deletes
        /// the key.
        /// </summary>
        private bool _sshKeyUnavailable;
        private string? _sshKeyPassphrase;
        private string? _sshProtectedKeyPassphrase;
        private bool _sshKeyPassphraseUnavailable;
        /// <summary>
        /// Keep-alive, timeout, jump host and jump-host flag are edited only through
        /// SshOptions_Click and written to the result as they stand.
        /// </summary>
        private int? _sshKeepAlive;
        private int? _sshTimeout;
        private int? _sshJumpHostId;
        private bool _sshIsJumpHost;
        /// <summary>
        /// Chosen relay agent id, null for a direct connection. It is normalized to lower case by
        /// the link helpers.
        /// </summary>
        private string? _linkAgentId;
        private readonly IReadOnlyList<Client> _allConnections;
        /// <summary>
        /// Passed to JumpHostChoices: a stored jump host id that matches no known connection is
        /// offered as "ID n" only when this is true.
        /// </summary>
        private readonly bool _jumpHostIsRealCandidate;
        /// <summary>
        /// Set by LoadOwners and closed in OnClosed so a pending owner fetch stops touching the
        /// window.
        /// </summary>
        private OwnerListLoad? _ownerLoad;

        /// <summary>
        /// These ids serve both as AuthMethodBox tags ("password", "key") and as the entry ids of
        /// the no-vault panel; the passphrase id is used only by that panel.
        /// </summary>
        private const string SecretPasswordId = "password";
        private const string SecretKeyId = "key";
        private const string SecretPassphraseId = "passphrase";

        /// <summary>
        /// True while the secret policy forbids storing secrets. SetUpMasterPasswordFromNote clears
        /// it once setup succeeds.
        /// </summary>
        private bool _noVault;
        /// <summary>
        /// The credential chosen in the picker, or null for manual entry or a hidden link.
        /// </summary>
        private Credential? _pickedCredential;
        /// <summary>
        /// While true, Save_Click keeps the stored CredentialId and writes no password. Choosing
        /// manual entry or any credential clears it.
        /// </summary>
        private bool _hiddenLink;
        private System.Collections.ObjectModel.ObservableCollection<CredentialGroup>? _credentialTree;

        private const string HiddenLinkTag = "hidden-link";
        /// <summary>
        /// The marks as currently chosen. MarkChange_Click replaces them with the mark window's
        /// result.
        /// </summary>
        private ConnectionMarkValues _marks = ConnectionMarkValues.Empty;
        /// <summary>The marks as loaded — what <see cref="ApplyMarksTo"/> compares against.</summary>
        private ConnectionMarkValues _storedMarks = ConnectionMarkValues.Empty;
        /// <summary>
        /// Current "stored value could not be read" flags. Each one clears when its field is set in
        /// the mark window.
        /// </summary>
        private bool _iconUnreadable, _osUnreadable, _colorUnreadable;
        /// <summary>
        /// The same flags as loaded, which MarkFieldsEdited compares against.
        /// </summary>
        private bool _storedIconUnreadable, _storedOsUnreadable, _storedColorUnreadable;
        /// <summary>
        /// Union of the fields set across every mark window opened in this session.
        /// </summary>
        private MarkFields _markFields;
        /// <summary>
        /// True once any mark window was confirmed with a change. Without it, MarkFieldsEdited
        /// stays None.
        /// </summary>
        private bool _marksTouched;
        // Null unless the stored type was not in this editor's own list, so a
        // profile of such a type keeps it when its type was not changed.
        private string? _unlistedType;

        /// <summary>
        /// Optional fallback for MacLookup_Click. When it is null, the MAC address is read only
        /// through the network lookup.
        /// </summary>
        private readonly Func<Client, CancellationToken, Task<string?>>? _readMacOverSsh;
        private readonly BraromexLinkAgentSource? _linkAgents;
        /// <summary>
        /// Raised while LinkAgentBox is refilled. The selection handler then returns early, so
        /// rebuilding the items does not overwrite _linkAgentId.
        /// </summary>
        private bool _fillingLinkChoices;
        /// <summary>
        /// Last agent list loaded. UpdateHostForLink looks up the chosen agent's mode in it.
        /// </summary>
        private IReadOnlyList<BraromexLinkAgentBrief>? _loadedAgents;

        /// <summary>
        /// Tag of the selected auth item. UpdateAuthPanels compares it with "password", "key" and
        /// "agent".
        /// </summary>
        private string _sshAuthMethod = SecretPasswordId;
        /// <summary>
        /// Shared by the SSH and WinRM option dialogs, so a change made in either one is what gets
        /// saved.
        /// </summary>
        private string _rightClickMode = "copy";
        /// <summary>
        /// Edited by the RDP dialog and by Save_Click, and it becomes result.Rdp.
        /// </summary>
        private RdpOptions _rdpOptions = new RdpOptions();
        private ProtocolOptions _protocol = new ProtocolOptions();
        /// <summary>
        /// Secret policy. InitNoVault replaces this default with the one passed in, or with Open
        /// when none is passed.
        /// </summary>
        private SecretEditorPolicy _secrets = SecretEditorPolicy.Open;

        /// <summary>
        /// Whether this dialog may set a connection's marks; when it may not, the
        /// row is hidden.
        /// </summary>
        private bool _marksEditable = true;

        /// <summary>
        /// One token for every MAC lookup. OnClosed cancels it, so a lookup still running stops
        /// updating the window.
        /// </summary>
        private readonly CancellationTokenSource _macLookupCts = new();

        // The fields whose marks were changed here, or None when nothing differs
        // from what was loaded (or a stored mark that could not be read was replaced).
        public MarkFields MarkFieldsEdited =>
            _marksEditable && _marksTouched && (_marks != _storedMarks
                || _markFields.HasFlag(MarkFields.Os) && _storedOsUnreadable
                || _markFields.HasFlag(MarkFields.Icon) && _storedIconUnreadable
                || _markFields.HasFlag(MarkFields.IconColor) && _storedColorUnreadable)
                ? _markFields : MarkFields.None;

        /// <summary>
        /// True whenever MarkFieldsEdited names at least one field.
        /// </summary>
        public bool MarksEdited => MarkFieldsEdited != MarkFields.None;

        /// <summary>Whether the startup command was changed in this edit.</summary>
        public bool StartupCommandEdited { get; private set; }

        /// <summary>True when a secret-bearing field (password, key, or key passphrase)
        /// differs from what was loaded.</summary>
        public bool SecretsEdited { get; private set; } = true;

        /// <summary>
        /// Fills the form in a fixed order: owners, basic fields, protocol options (seeded from
        /// Settings for a new profile), SSH key state, type selection, link and mark rows,
        /// credential link, and finally the no-vault policy and password field. The type-change
        /// handler is attached only after the first selection, so loading does not reset the port
        /// or drop the credential.
        /// </summary>
        public ClientDialog(Client client, IEnumerable<string> groups, IEnumerable<Credential> credentials, bool canRevealPassword = true,
            Func<Credential, bool>? canRevealCredential = null,
            IEnumerable<Client>? allConnections = null,
            (IReadOnlyList<(int Id, string Name)> Owners, int? VisibleId)? owners = null,
            bool ownersOffline = false,
            bool jumpHostIsRealCandidate = false,
            bool isNewProfile = false,
            System.Collections.ObjectModel.ObservableCollection<CredentialGroup>? credentialTree = null,
            FolderPickerSource? folderTree = null,
            Func<Client, CancellationToken, Task<string?>>? readMacOverSsh = null,
            BraromexLinkAgentSource? linkAgents = null,
            OwnerListFetch? loadOwners = null,
            bool marksEditable = true,
            SecretEditorPolicy? secrets = null)
        {
            // The callbacks are stored before InitializeComponent, so they are already in place if
            // anything runs while the window's elements are being built.
            _readMacOverSsh = readMacOverSsh;
            _linkAgents = linkAgents;
            InitializeComponent();
            Icon = AppIcon.Default;
            AutomationProperties.SetName(MarkChangeBtn, LocalizationService.T("Connection icon"));
            MonitorWorkAreas.CapHeightToMonitor(this);
            _client = client;
            _canReveal = canRevealPassword;
            _canRevealCredential = canRevealCredential;
            // Copied into a list so JumpHostChoices can enumerate it each time the SSH options
            // open.
            _allConnections = allConnections != null ? allConnections.ToList() : new List<Client>();
            _jumpHostIsRealCandidate = jumpHostIsRealCandidate;

            // PopulateOwners first uses the list passed in. LoadOwners may later replace it with a
            // freshly fetched one.
            PopulateOwners(owners, ownersOffline, client);
            LoadOwners(loadOwners, ownersOffline, client);

            // An Id of 0 marks a connection that has not been saved yet; several steps below check
            // the same test.
            DialogTitle.Text = client.Id == 0 ? LocalizationService.T("New Client") : LocalizationService.T("Edit Client");
            NameBox.Text = client.Name;
            HostBox.Text = client.Host;
            // The host goes into both the host box and the serial-port combo, so switching the
            // type between serial and network keeps it.
            PopulateSerialPorts();
            SerialPortCombo.Text = client.Host;
            PortBox.Text = client.Port.ToString();
            NotesBox.Text = client.Notes ?? "";
            TagsBox.Text = client.Tags ?? "";
            FavoriteBox.IsChecked = client.IsFavorite;

            // Without a folder tree, one is built from the groups, and every group counts as
            // editable. The match is case-insensitive.
            var editable = new HashSet<string>(groups, StringComparer.OrdinalIgnoreCase);
            FolderPick.Load(folderTree ?? new FolderPickerSource(editable.ToList(), Array.Empty<string>(), Array.Empty<string>()),
                client.Group, "General (no folder)", null, p => editable.Contains(p), folderTree?.ViewOnly);

            // A blank right-click mode becomes "copy".
            _rightClickMode = string.IsNullOrWhiteSpace(client.TerminalRightClickMode) ? "copy" : client.TerminalRightClickMode;
            // A new profile starts from the RDP defaults in Settings. An edited one starts from
            // its stored options, or from fresh ones when none are stored.
            _rdpOptions = isNewProfile ? SettingsService.Load().RdpDefaults.Clone() : (client.Rdp ?? new RdpOptions()).Clone();
            _protocol = (client.Protocol ?? new ProtocolOptions()).Clone();
            // Creation seeds from Settings; editing keeps what the connection stored.
            var defaults = SettingsService.Load();
            // VncSecurity chooses between the stored encryption and the Settings default,
            // depending on whether the profile is new.
            _protocol.Vnc.Encryption = VncSecurity.InitialEncryptionForEditor(
                isNewProfile, _protocol.Vnc.Encryption, defaults.VncEncryption);
            // The Settings TLS default applies only to new profiles. An edited profile keeps its
            // stored choice.
            if (isNewProfile && defaults.WinRmUseTlsByDefault)
            {
                _protocol.WinRm.UseTls = true;
            }
            // A new WinRM profile that uses TLS shows the HTTPS port.
            if (isNewProfile && _protocol.WinRm.UseTls
                && string.Equals(client.Type, "winrm", StringComparison.OrdinalIgnoreCase)
                && (client.Port == 0 || client.Port == 5985))
            {
                PortBox.Text = "5986";
            }
            // The remaining VNC and ARD defaults are copied for new profiles only. Refresh rate
            // and bitrate pass through the ArdOptions normalizers first.
            if (isNewProfile)
            {
                _protocol.Vnc.MaxUpdateRate = defaults.VncMaxUpdateRate;
                _protocol.Vnc.HideLocalCursor = defaults.VncHideLocalCursor;
                _protocol.Vnc.ScalingQuality = defaults.VncScalingQuality;
                _protocol.Vnc.ConnectTimeoutSeconds = defaults.VncConnectTimeoutSeconds;
                _protocol.Vnc.PreferredEncoding = defaults.VncPreferredEncoding;
                _protocol.Vnc.ShareDesktop = defaults.VncShareDesktop;
                _protocol.Ard.ScreenMode = defaults.ArdScreenMode;
                _protocol.Ard.VideoCodec = defaults.ArdVideoCodec;
                _protocol.Ard.Audio = defaults.ArdAudio;
                _protocol.Ard.HiDpiScaling = defaults.ArdHiDpiScaling;
                _protocol.Ard.RefreshRate = ArdOptions.NormalizeRefreshRate(defaults.ArdRefreshRate);
                _protocol.Ard.MaxBitrateMbps = ArdOptions.NormalizeMaxBitrateMbps(defaults.ArdMaxBitrateMbps);
            }
            MacBox.Text = _protocol.MacAddress ?? "";
            LogSessionBox.IsChecked = _protocol.LogSession;
            WebIgnoreCertCheck.IsChecked = _protocol.Web.IgnoreCertErrors;
            LocalAccountCheck.IsChecked = _rdpOptions.LocalAccount;
            LocalAccountCheck.ToolTip = LocalizationService.T("Sign in to the server's own account when the login has no domain — the same as typing .\\ before the name. Turn it on when this computer is in a domain and the account is not.");
            // Guarantees FtpOptions_Click always has options to hand to its dialog.
            _protocol.Ftp ??= new FtpOptions();

            // A blank stored method means password.
            _sshAuthMethod = string.IsNullOrWhiteSpace(client.SshAuthMethod) ? SecretPasswordId : client.SshAuthMethod!;
            _sshKeyPath = client.SshPrivateKeyPath;
            _sshKey = client.SshKey;
            _sshProtectedKey = client.ProtectedSshKey;
            _sshKeyUnavailable = client.SshKeyUnavailable;
            _sshKeyPassphrase = client.SshKeyPassphrase;
            _sshProtectedKeyPassphrase = client.ProtectedKeyPassphrase;
            _sshKeyPassphraseUnavailable = client.KeyPassphraseUnavailable;
            // Runs with no credential, because the link is resolved only below.
            // ShowPickedCredential runs it again with the linked credential.
            ApplyStoredKeyLock(credential: null);

            // Shown while the stored key cannot be read. KeyDelete_Click hides it again.
            KeyUnreadableNote.Visibility = client.SshKeyUnavailable ? Visibility.Visible : Visibility.Collapsed;

            // Selects the item whose tag matches the stored method, ignoring case. An unknown
            // method falls back to the first item.
            foreach (var item in AuthMethodBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), _sshAuthMethod, StringComparison.OrdinalIgnoreCase))
                {
                    AuthMethodBox.SelectedItem = item;
                    break;
                }
            }
            if (AuthMethodBox.SelectedItem == null)
            {
                AuthMethodBox.SelectedIndex = 0;
            }

            _sshJumpHostId = client.SshJumpHostId;
            _sshIsJumpHost = client.SshIsJumpHost;
            _linkAgentId = client.LinkAgentId;
            _sshKeepAlive = client.SshKeepAliveSeconds;
            _sshTimeout = client.SshConnectTimeoutSeconds;

            // Example: a stored "sftp" is not among the item tags, so the list shows "ssh" and
            // _unlistedType keeps "sftp". SelectedType then reports "sftp" until the user changes
            // the type.
            var (listedType, loadedType) = ResolveEditorType(
                client.Type, TypeBox.Items.OfType<ComboBoxItem>().Select(i => i.Tag?.ToString() ?? ""));
            _unlistedType = loadedType;
            // listedType is always one of the item tags, so First finds it.
            TypeBox.SelectedItem = TypeBox.Items.OfType<ComboBoxItem>()
                .First(i => i.Tag?.ToString() == listedType);
            UpdateSshButtonVisibility();
            InitLinkRow();
            InitMarkRow(client, marksEditable);
            // Any type change drops the unlisted stored type, so the new choice is what gets
            // saved, and then re-runs every rule that depends on the type.
            TypeBox.SelectionChanged += (_, _) =>
            {
                _unlistedType = null;
                RefreshMarkRow();
                // A port that is still some type's default follows the new type.
                if (PortBox.Text is "" or "21" or "22" or "23" or "443" or "3389" or "5900" or "5985" or "5986" or "115200")
                {
                    var type = (TypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ssh";
                    // WinRM with TLS turned on gets 5986 instead of the type's default port.
                    PortBox.Text = (type == "winrm" && _protocol.WinRm.UseTls ? 5986 : Client.DefaultPort(type)).ToString();
                }
                UpdateSshButtonVisibility();
                UpdateLinkRow();
                // Runs last, after the panels already reflect the new type.
                DropLinkTheTypeCannotUse();
            };

            _credentialTree = credentialTree;
            CredentialTreeItems.ItemsSource = credentialTree;
            ManualEntryText.Text = LocalizationService.T("- manual entry -");
            CredentialPickerText.Text = LocalizationService.T("- manual entry -");
            // Resolves the stored credential link against the credentials this login can see.
            if (client.CredentialId.HasValue)
            {
                var existing = credentials.FirstOrDefault(c => c.Id == client.CredentialId.Value);
                if (existing != null)
                {
                    ShowPickedCredential(existing);
                }
                else
                {
                    // The connection is linked to a credential this login cannot
                    // see — saving must keep the link, not silently drop it.
                    _hiddenLink = true;
                    CredentialPickerGlyph.Visibility = Visibility.Collapsed;
                    CredentialPickerText.Text = LocalizationService.T("(linked credential — hidden)");
                }
            }
            // ApplyCredential below overwrites this from the credential or the stored username, so
            // the value here matters only until then.
            UsernameBox.Text = client.Username;

            // InitNoVault runs before ApplyCredential so that the overlay applied at the end of
            // ApplyCredential already knows whether secrets can be stored.
            InitNoVault(secrets);
            ApplyCredential(_pickedCredential);
        }

        /// <summary>
        /// Focus waits until the window has rendered, and only a visible control takes it.
        /// "clients" picks whichever of the two password controls is showing.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            Control? focusTarget = FocusSlot switch
            {
                "clients" => PasswordBox.Visibility == Visibility.Visible ? PasswordBox : PasswordText,
                "clients#sshkey" => KeyBox,
                "clients#keypass" => KeyPassphraseBox,
                _ => null
            };
            if (focusTarget is { IsVisible: true })
            {
                focusTarget.Focus();
            }
        }

        /// <summary>
        /// Display falls back to a localized "Unknown" when there is no name. ToString returns it
        /// so the combo box shows it.
        /// </summary>
        private sealed record OwnerChoice(int? Id, string? Name)
        {
            public string Display => !string.IsNullOrWhiteSpace(Name) ? Name! : LocalizationService.T("Unknown");
            public override string ToString() => Display;
        }

        /// <summary>
        /// A null AgentId stands for a direct connection. ToString gives the combo box its label.
        /// </summary>
        public sealed record LinkChoice(string? AgentId, string Label)
        {
            public override string ToString() => Label;
        }

        private sealed record SerialPortInfo(string Port, string Friendly);

        /// <summary>
        /// Linked marks a stored jump host that itself goes through a relay agent. Name is its
        /// plain label, which SshOptions_Click passes to the SSH dialog.
        /// </summary>
        public sealed record JumpHostChoice(int Id, string Label, bool Linked = false, string Name = "");

        /// <summary>
        /// Has four outcomes. Offline: a disabled box with at most the cached owner. New profile:
        /// the panel is left untouched. Empty list: a disabled box with a hint. Otherwise: every
        /// owner is listed and the stored one is selected. LoadOwners calls it again after clearing
        /// the items.
        /// </summary>
        private void PopulateOwners((IReadOnlyList<(int Id, string Name)> Owners, int? VisibleId)? owners, bool offline, Client client)
        {
            if (offline)
            {
                OwnerPanel.Visibility = Visibility.Visible;
                OwnerHint.Text = "  " + LocalizationService.T("(unavailable offline)");
                OwnerBox.IsEnabled = false;
                // The cached owner is added only when it has a name, so an unnamed one leaves the
                // box empty.
                var offlineFallback = new OwnerChoice(client.CreatedBy, client.CreatedByName);
                if (!string.IsNullOrWhiteSpace(client.CreatedByName))
                {
                    OwnerBox.Items.Add(offlineFallback);
                    OwnerBox.SelectedItem = offlineFallback;
                }
                return;
            }

            var choices = new List<OwnerChoice>();
            foreach (var o in owners?.Owners ?? Array.Empty<(int Id, string Name)>())
            {
                choices.Add(new OwnerChoice(o.Id, o.Name));
            }

            // The owner is set only for stored connections, so a new profile returns before the
            // panel is shown.
            if (client.Id == 0)
            {
                return;
            }

            OwnerPanel.Visibility = Visibility.Visible;
            if (choices.Count == 0)
            {
                OwnerHint.Text = "  " + LocalizationService.T("(unavailable)");
                OwnerBox.IsEnabled = false;
                var fallback = new OwnerChoice(client.CreatedBy, client.CreatedByName);
                if (!string.IsNullOrWhiteSpace(client.CreatedByName))
                {
                    OwnerBox.Items.Add(fallback);
                    OwnerBox.SelectedItem = fallback;
                }
                return;
            }

            foreach (var choice in choices)
            {
                _ = OwnerBox.Items.Add(choice);
            }
            // A null match leaves the box with nothing selected. Save_Click then falls back to the
            // stored owner.
            OwnerBox.SelectedItem = MatchOwnerChoice(choices, client.CreatedBy, client.CreatedByName, client.CreatedByExists);
        }

        /// <summary>
        /// Skipped for new profiles, offline use, or when no fetch was given. Start receives a
        /// function that runs work on the dispatcher, plus a callback that clears the items,
        /// re-enables the box and reruns PopulateOwners with the fetched list.
        /// </summary>
        private void LoadOwners(OwnerListFetch? load, bool offline, Client row)
        {
            if (load is null || offline || row.Id == 0) { return; }
            OwnerHint.Text = "";
            _ownerLoad = new OwnerListLoad(load);
            _ownerLoad.Start(action => Dispatcher.BeginInvoke(action),
                list =>
                {
                    OwnerBox.Items.Clear();
                    OwnerBox.IsEnabled = true;
                    PopulateOwners(list, false, row);
                });
        }

        // Without an owner id the cached name is matched against entries that have
        // no id either; an id only matches while it names an existing account.
        private static OwnerChoice? MatchOwnerChoice(List<OwnerChoice> choices, int? createdBy, string? createdByName, bool exists)
        {
            if (createdBy is null or <= 0)
            {
                return string.IsNullOrWhiteSpace(createdByName)
                    ? null
                    : choices.FirstOrDefault(c => (c.Id is null or <= 0)
                        && string.Equals(c.Name, createdByName, StringComparison.OrdinalIgnoreCase));
            }
            return choices.FirstOrDefault(c => c.Id == createdBy && exists);
        }

        /// <summary>
        /// Lists each secret the stored connection holds as plain text, a protected copy, or an
        /// unreadable mark. The flag is set when only an unreadable copy exists. A new connection
        /// lists none. The no-vault panel uses it to offer clearing.
        /// </summary>
        private List<StoredSecret> StoredSecretsOfRow()
        {
            var stored = new List<StoredSecret>();
            if (_client.Id == 0)
            {
                return stored;
            }
            if (!string.IsNullOrEmpty(_client.Password) || !string.IsNullOrEmpty(_client.ProtectedPassword) || _client.PasswordUnavailable)
            {
                stored.Add(new StoredSecret(SecretPasswordId, LocalizationService.T("Password"),
                    _client.PasswordUnavailable && string.IsNullOrEmpty(_client.Password)));
            }
            if (!string.IsNullOrEmpty(_client.SshKey) || !string.IsNullOrEmpty(_client.ProtectedSshKey) || _client.SshKeyUnavailable)
            {
                stored.Add(new StoredSecret(SecretKeyId, LocalizationService.T("Private key"),
                    _client.SshKeyUnavailable && string.IsNullOrEmpty(_client.SshKey)));
            }
            if (!string.IsNullOrEmpty(_client.SshKeyPassphrase) || !string.IsNullOrEmpty(_client.ProtectedKeyPassphrase) || _client.KeyPassphraseUnavailable)
            {
                stored.Add(new StoredSecret(SecretPassphraseId, LocalizationService.T("Key passphrase"),
                    _client.KeyPassphraseUnavailable && string.IsNullOrEmpty(_client.SshKeyPassphrase)));
            }
            return stored;
        }

        /// <summary>
        /// A null policy means Open. When secrets are allowed, nothing else happens. Otherwise the
        /// panel is configured with the stored secrets and its setup request is wired.
        /// </summary>
        private void InitNoVault(SecretEditorPolicy? policy)
        {
            _secrets = policy ?? SecretEditorPolicy.Open;
            _noVault = !_secrets.Allowed;
            if (!_noVault)
            {
                return;
            }
            NoVaultPanel.Configure(_secrets, StoredSecretsOfRow());
            NoVaultPanel.SetRequested += (_, _) => SetUpMasterPasswordFromNote();
        }

        /// <summary>
        /// Does nothing when no setup callback exists or setup is declined. On success it leaves
        /// no-vault mode and reruns the password and key logic, so the fields become editable
        /// again.
        /// </summary>
        private void SetUpMasterPasswordFromNote()
        {
            if (_secrets.SetUp == null || !_secrets.SetUp(this))
            {
                return;
            }
            _noVault = false;
            NoVaultPanel.Retire();
            ApplyCredential(_pickedCredential);
            ApplyStoredKeyLock(_pickedCredential);
            UpdateNoVaultNote();
        }

        /// <summary>
        /// Runs after each credential or key pass so those passes cannot re-enable a secret field.
        /// A new profile has its secret boxes emptied because nothing typed there can be stored.
        /// </summary>
        private void ApplyNoVaultOverlay()
        {
            if (!_noVault)
            {
                return;
            }
            PasswordBox.IsEnabled = false;
            PasswordText.IsReadOnly = true;
            PasswordBox.Opacity = DimmedField;
            PasswordText.Opacity = DimmedField;
            PasswordKeepHint.Visibility = Visibility.Collapsed;
            KeyBox.IsReadOnly = true;
            KeyBox.Opacity = DimmedField;
            KeyBrowseBtn.IsEnabled = false;
            KeyDeleteBtn.IsEnabled = false;
            KeyPassphraseBox.IsEnabled = false;
            KeyPassphraseBox.Opacity = DimmedField;
            if (_client.Id == 0)
            {
                PasswordBox.Password = "";
                PasswordText.Text = "";
                KeyBox.Text = "";
                KeyPassphraseBox.Password = "";
            }
        }

        /// <summary>
        /// The note is shown only in no-vault mode, while a password or key field is visible and no
        /// credential is linked. The null checks cover calls made before the panels exist.
        /// </summary>
        private void UpdateNoVaultNote()
        {
            if (NoVaultPanel == null)
            {
                return;
            }
            var linked = _pickedCredential != null || _hiddenLink;
            var asksForSecret =
                UserPassGrid?.Visibility == Visibility.Visible && PasswordPanel?.Visibility == Visibility.Visible
                || KeyAuthPanel?.Visibility == Visibility.Visible;
            NoVaultPanel.Visibility = _noVault && asksForSecret && !linked ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// In no-vault mode typed secrets are discarded. Each secret keeps its stored values unless
        /// the panel cleared it, and a new profile always clears them. Linked connections skip the
        /// password, and a stored credential key skips the key fields. SecretsEdited then reflects
        /// only what was cleared.
        /// </summary>
        private void ApplyNoVaultToResult(Client result, bool keyComesFromStore, bool linked)
        {
            var isNew = _client.Id == 0;
            if (!linked)
            {
                var clearPassword = isNew || NoVaultPanel.IsCleared(SecretPasswordId);
                result.Password = clearPassword ? null : _client.Password;
                result.ProtectedPassword = clearPassword ? null : _client.ProtectedPassword;
                result.PasswordUnavailable = !clearPassword && _client.PasswordUnavailable;
            }
            if (!keyComesFromStore)
            {
                var clearKey = isNew || NoVaultPanel.IsCleared(SecretKeyId);
                result.SshKey = clearKey ? null : _client.SshKey;
                result.ProtectedSshKey = clearKey ? null : _client.ProtectedSshKey;
                result.SshKeyUnavailable = !clearKey && _client.SshKeyUnavailable;
                var clearPassphrase = isNew || NoVaultPanel.IsCleared(SecretPassphraseId);
                result.SshKeyPassphrase = clearPassphrase ? null : _client.SshKeyPassphrase;
                result.ProtectedKeyPassphrase = clearPassphrase ? null : _client.ProtectedKeyPassphrase;
                result.KeyPassphraseUnavailable = !clearPassphrase && _client.KeyPassphraseUnavailable;
            }
            SecretsEdited = !isNew && NoVaultPanel.AnyCleared;
        }

        /// <summary>
        /// Shows a notice in the read-only text box and hides the show button. _writeOnlyPassword
        /// is cleared, so Save_Click keeps the stored password instead of reading the box.
        /// </summary>
        private void LockPasswordField()
        {
            _writeOnlyPassword = false;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordText.Visibility = Visibility.Visible;
            PasswordText.Text = LocalizationService.T("(no permission to view)");
            PasswordText.IsReadOnly = true;
            PasswordText.IsEnabled = false;
            ShowPasswordBtn.IsEnabled = false;
            ShowPasswordBtn.Visibility = Visibility.Collapsed;
            PasswordKeepHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Unchecking the show button first runs ShowPassword_Unchecked, which copies text across;
        /// both boxes are cleared only after that, so an old value cannot come back.
        /// </summary>
        private void SetPasswordWriteOnly()
        {
            ShowPasswordBtn.IsChecked = false;
            _writeOnlyPassword = true;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordText.Visibility = Visibility.Collapsed;
            PasswordBox.Password = "";
            PasswordText.Text = "";
            PasswordBox.IsEnabled = true;
            PasswordText.IsReadOnly = false;
            PasswordText.IsEnabled = true;
            ShowPasswordBtn.IsEnabled = true;
            ShowPasswordBtn.Visibility = Visibility.Visible;
            PasswordKeepHint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Restores visibility from the show button's state. Callers then fill in the values and
        /// decide what is editable.
        /// </summary>
        private void UnlockPasswordField()
        {
            _writeOnlyPassword = false;
            PasswordKeepHint.Visibility = Visibility.Collapsed;
            ShowPasswordBtn.Visibility = Visibility.Visible;
            ShowPasswordBtn.IsEnabled = true;
            var shown = ShowPasswordBtn.IsChecked == true;
            PasswordBox.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
            PasswordText.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The null Tag and disabled state keep this bold header from being chosen as a folder.
        /// </summary>
        private static ComboBoxItem MakeFolderHeader(string folder)
        {
            return new ComboBoxItem
            {
                Content = folder,
                Tag = null,
                IsEnabled = false,
                Focusable = false,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)Application.Current.Resources["Brush.TextMuted"]
            };
        }

        /// <summary>
        /// Toggles the folder open or shut and marks the click handled so it goes no further.
        /// </summary>
        private void CredentialFolder_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is CredentialGroup group)
            {
                group.IsExpanded = !group.IsExpanded;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Manual entry also ends a hidden link, so Save_Click stops keeping the stored
        /// CredentialId. Unchecking the picker button closes it.
        /// </summary>
        private void CredentialManual_Click(object sender, MouseButtonEventArgs e)
        {
            _hiddenLink = false;
            ShowPickedCredential(null);
            CredentialPickerBtn.IsChecked = false;
            e.Handled = true;
        }

        /// <summary>
        /// A click on an element that carries no credential is ignored and not marked handled.
        /// </summary>
        private void CredentialPick_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is not Credential credential)
            {
                return;
            }
            _hiddenLink = false;
            ShowPickedCredential(credential);
            CredentialPickerBtn.IsChecked = false;
            e.Handled = true;
        }

        /// <summary>
        /// Central handler for picking a credential or manual entry. A credential selects its
        /// preferred auth method when an item matches and locks the method box; manual entry
        /// unlocks it. The password logic then runs, followed by the key logic.
        /// </summary>
        private void ShowPickedCredential(Credential? cred)
        {
            _pickedCredential = cred;
            CredentialPickerGlyph.Visibility = cred == null ? Visibility.Collapsed : Visibility.Visible;
            if (cred != null)
            {
                CredentialPickerGlyph.SetResourceReference(TerminalManager.Controls.Icon.DataProperty, "Icon." + cred.Glyph);
            }
            CredentialPickerText.Text = cred == null
                ? LocalizationService.T("- manual entry -")
                : cred.Name + "  -  " + cred.Username;
            if (cred != null)
            {
                foreach (var item in AuthMethodBox.Items.OfType<ComboBoxItem>())
                {
                    if (string.Equals(item.Tag?.ToString(), cred.PreferredAuthMethod, StringComparison.OrdinalIgnoreCase))
                    {
                        AuthMethodBox.SelectedItem = item;
                        break;
                    }
                }
            }
            AuthMethodBox.IsEnabled = cred == null;
            AuthMethodBox.Opacity = cred == null ? 1d : DimmedField;
            ApplyCredential(cred);
            ApplyStoredKeyLock(cred);
        }

        /// <summary>
        /// The overlay runs after the core so that no-vault mode always has the last word on the
        /// key fields.
        /// </summary>
        private void ApplyStoredKeyLock(Credential? credential)
        {
            ApplyStoredKeyLockCore(credential);
            ApplyNoVaultOverlay();
        }

        /// <summary>
        /// First saves what the user typed into the working fields, then resolves the key actually
        /// used from those fields and the credential, then decides what each box shows, whether it
        /// is editable, and what the next pass may read back.
        /// </summary>
        private void ApplyStoredKeyLockCore(Credential? cred)
        {
            // The box holds the user's own key, so it is read back before being rewritten. Any
            // change from _sshKey marks the key as the user's own.
            if (_boxesAreWorkingCopy)
            {
                var typedKey = string.IsNullOrWhiteSpace(KeyBox.Text) ? null : KeyBox.Text.Trim();
                if (typedKey != _sshKey)
                {
                    _ownKeyEdited = true;
                }
                _sshKey = typedKey;
            }
            // A mirrored box is copied as is, with empty meaning null. An editable box counts only
            // when something was typed, and that marks the passphrase as typed by the user.
            if (_passphraseShown)
            {
                _sshKeyPassphrase = KeyPassphraseBox.Password.Length > 0 ? KeyPassphraseBox.Password : null;
            }
            else if (_passphraseEditable && KeyPassphraseBox.Password.Length > 0)
            {
                _sshKeyPassphrase = KeyPassphraseBox.Password;
                _ownPassphraseTyped = true;
            }

            // A throwaway client that carries only the working key fields, so the lookup sees
            // unsaved edits.
            var use = EffectiveSshKey.For(new Client
            {
                SshKey = _sshKey,
                ProtectedSshKey = _sshProtectedKey,
                SshKeyUnavailable = _sshKeyUnavailable,
                SshKeyPassphrase = _sshKeyPassphrase,
                ProtectedKeyPassphrase = _sshProtectedKeyPassphrase,
                KeyPassphraseUnavailable = _sshKeyPassphraseUnavailable
            }, cred);
            var fromStore = use.FromStore;
            KeyPassphraseBox.IsEnabled = !fromStore;
            KeyBrowseBtn.IsEnabled = !fromStore;
            KeyDeleteBtn.IsEnabled = !fromStore;
            KeyBox.Opacity = fromStore ? DimmedField : 1d;
            KeyPassphraseBox.Opacity = fromStore ? DimmedField : 1d;

            // A key from the store is visible when the credential check allows it, falling back to
            // _canReveal. The connection's own key is visible with reveal permission or once the
            // user has edited it.
            var canSee = fromStore
                ? _canRevealCredential?.Invoke(cred!) ?? _canReveal
                : _canReveal || _ownKeyEdited;
            // Example: without reveal permission and with a stored key that was not edited, the
            // key is write-only. The box turns read-only and shows a notice.
            _sshKeyWriteOnly = !fromStore && !_canReveal && !_ownKeyEdited && !string.IsNullOrEmpty(_sshKey);
            var withheld = fromStore ? !canSee : _sshKeyWriteOnly;
            KeyBox.IsReadOnly = fromStore || _sshKeyWriteOnly;
            // A withheld key shows a notice, a visible one shows its text, and an empty one shows
            // nothing.
            KeyBox.Text = withheld
                ? LocalizationService.T("(no permission to view this key)")
                : canSee ? use.PrivateKey ?? "" : "";

            var passphraseVisible = fromStore ? canSee : canSee || _ownPassphraseTyped;
            // The passphrase stays blank when it may not be seen, or when the connection's own
            // stored passphrase is unreadable and the user has typed none.
            KeyPassphraseBox.Password = !passphraseVisible || !fromStore && _sshKeyPassphraseUnavailable && !_ownPassphraseTyped
                ? ""
                : use.Passphrase ?? "";
            // These flags tell the next pass what it may read back: the key box only for the
            // connection's own editable key, and the passphrase box only when no stored key is in
            // use.
            _boxesAreWorkingCopy = !fromStore && !_sshKeyWriteOnly;
            _passphraseEditable = !fromStore;
            _passphraseShown = !fromStore && passphraseVisible && (!_sshKeyPassphraseUnavailable || _ownPassphraseTyped);

            StoredKeyNote.Visibility = fromStore ? Visibility.Visible : Visibility.Collapsed;
            if (!fromStore)
            {
                return;
            }
            // The note says the key cannot be shown when it is withheld or not visible; otherwise
            // it sends the user to the credential.
            StoredKeyNote.Text = use.Withheld || !canSee
                ? LocalizationService.T("The key is stored in \"{0}\" and cannot be shown here.", use.SourceName ?? "")
                : LocalizationService.T("The key comes from the saved credential \"{0}\". Edit it there.", use.SourceName ?? "");
        }

        /// <summary>
        /// Runs the credential logic, then reapplies no-vault dimming and the note.
        /// </summary>
        private void ApplyCredential(Credential? cred)
        {
            ApplyCredentialCore(cred);
            ApplyNoVaultOverlay();
            UpdateNoVaultNote();
        }

        /// <summary>
        /// Three cases. A hidden link keeps the stored username editable and locks the password. A
        /// credential fills a disabled username and shows its password read-only when reveal is
        /// allowed. Manual entry shows the stored password when revealable, and otherwise
        /// write-only.
        /// </summary>
        private void ApplyCredentialCore(Credential? cred)
        {
            // A hidden link has no credential to read, so the connection's own username is shown.
            if (cred == null && _hiddenLink)
            {
                UsernameBox.Text = _client.Username;
                UsernameBox.IsEnabled = true;
                UsernameBox.Opacity = 1d;
                CredentialHint.Visibility = Visibility.Visible;
                LockPasswordField();
                return;
            }
            if (cred != null)
            {
                UsernameBox.Text = cred.Username;
                UsernameBox.IsEnabled = false;
                UsernameBox.Opacity = DimmedField;
                CredentialHint.Visibility = Visibility.Visible;
            }
            else
            {
                UsernameBox.Opacity = 1d;
                UsernameBox.Text = _client.Username;
                UsernameBox.IsEnabled = true;
                CredentialHint.Visibility = Visibility.Collapsed;
            }

            if (cred != null)
            {
                // The per-credential check decides, falling back to _canReveal when none was
                // given.
                if (!(_canRevealCredential?.Invoke(cred) ?? _canReveal))
                {
                    LockPasswordField();
                    return;
                }
                UnlockPasswordField();
                PasswordBox.Password = cred.Password ?? "";
                PasswordText.Text = cred.Password ?? "";
                PasswordBox.IsEnabled = false;
                PasswordText.IsReadOnly = true;
                PasswordText.IsEnabled = true;
                ShowPasswordBtn.IsEnabled = true;
                return;
            }
            if (_canReveal)
            {
                UnlockPasswordField();
                PasswordBox.Password = _client.Password ?? "";
                PasswordText.Text = _client.Password ?? "";
                PasswordBox.IsEnabled = true;
                PasswordText.IsReadOnly = false;
                PasswordText.IsEnabled = true;
                ShowPasswordBtn.IsEnabled = true;
                return;
            }
            SetPasswordWriteOnly();
        }

        /// <summary>
        /// Checks required fields and ranges before building anything, so a rejected save changes
        /// no state. It then assembles the result from the controls and working fields, adjusts it
        /// for relay agents, marks and no-vault mode, and sets the edit flags.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Decided from the stored client and the picked credential, not from the working key
            // fields.
            var keyFromStore = EffectiveSshKey.For(_client, _pickedCredential).FromStore;
            var type = (TypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ssh";
            var isSerial = string.Equals(type, "serial", StringComparison.OrdinalIgnoreCase);
            // For a serial connection the host is the port typed or chosen in the combo.
            if (isSerial)
            {
                HostBox.Text = SerialPortCombo.Text?.Trim() ?? "";
            }
            // A disabled, empty host box (an agent in self mode) gets a loopback placeholder so
            // the required check passes.
            if (!HostBox.IsEnabled && string.IsNullOrWhiteSpace(HostBox.Text))
            {
                HostBox.Text = "127.0.0.1";
            }
            if (string.IsNullOrWhiteSpace(NameBox.Text) || string.IsNullOrWhiteSpace(HostBox.Text))
            {
                AppDialog.Show(LocalizationService.T("Name and Host are required."), LocalizationService.T("Validation"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A serial profile uses the port field for the baud rate, up to 4,000,000. Other types
            // accept 1 to 65535. Example: "70000" is rejected for SSH but accepted as a baud rate.
            var maxPort = isSerial ? 4000000 : 65535;
            if (!int.TryParse(PortBox.Text, out var port) || port < 1 || port > maxPort)
            {
                AppDialog.Show(isSerial ? LocalizationService.T("Invalid baud rate.") : LocalizationService.T("Invalid port number."),
                    LocalizationService.T("Validation"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _protocol.Web.IgnoreCertErrors = WebIgnoreCertCheck.IsChecked == true;
            _rdpOptions.LocalAccount = LocalAccountCheck.IsChecked == true;

            var picked = _pickedCredential;
            var hiddenLink = _hiddenLink;
            var username = picked?.Username ?? UsernameBox.Text;
            // A username is required only for SSH without a hidden link. A picked credential
            // supplies it.
            if (string.Equals(type, "ssh", StringComparison.OrdinalIgnoreCase) && !hiddenLink && string.IsNullOrWhiteSpace(username))
            {
                AppDialog.Show(LocalizationService.T("Username is required."), LocalizationService.T("Validation"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                UsernameBox.Focus();
                return;
            }

            string? password;
            string? protectedPassword;
            bool passwordUnavailable;
            // A linked credential or a hidden link means the connection stores no password of its
            // own.
            if (picked != null || hiddenLink)
            {
                password = null;
                protectedPassword = null;
                passwordUnavailable = false;
            }
            else if (!_canReveal && !_writeOnlyPassword)
            {
                password = _client.Password;
                protectedPassword = _client.ProtectedPassword;
                passwordUnavailable = _client.PasswordUnavailable;
            }
            else
            {
                // Reads whichever control is visible according to the show button.
                var typed = ShowPasswordBtn.IsChecked == true ? PasswordText.Text : PasswordBox.Password;
                if (_writeOnlyPassword && string.IsNullOrEmpty(typed))
                {
                    password = _client.Password;
                    protectedPassword = _client.ProtectedPassword;
                    passwordUnavailable = _client.PasswordUnavailable;
                }
                else
                {
                    // Example: clearing the box on a connection whose stored password was
                    // unreadable keeps the protected copy and the unreadable flag, so an empty box
                    // does not wipe a copy that could not be shown.
                    password = string.IsNullOrEmpty(typed) ? null : typed;
                    protectedPassword = string.IsNullOrEmpty(typed) && _client.PasswordUnavailable ? _client.ProtectedPassword : null;
                    passwordUnavailable = string.IsNullOrEmpty(typed) && _client.PasswordUnavailable;
                }
            }

            // The MAC address is normalized by parsing and formatting it. Text that does not parse
            // is kept trimmed.
            _protocol.MacAddress = string.IsNullOrWhiteSpace(MacBox.Text)
                ? null
                : WakeOnLanService.FormatMac(WakeOnLanService.ParseMac(MacBox.Text)) ?? MacBox.Text.Trim();
            _protocol.LogSession = LogSessionBox.IsChecked == true;

            // With no owner selected, the stored owner is kept. An empty folder path becomes null
            // for a stored connection and "General" for a new one.
            var owner = OwnerBox.SelectedItem as OwnerChoice;
            // Example: with stored credential 5 and manual entry, CredentialLinkEdited is true (0
            // differs from 5); a hidden link always gives false. The key comes from the box unless
            // it comes from the store or is write-only. An empty passphrase box yields null when
            // nothing was unreadable and reveal is allowed, and otherwise keeps the working
            // passphrase.
            var result = new Client
            {
                Id = _client.Id,
                RowVersion = _client.RowVersion,
                Uid = _client.Uid,
                CreatedBy = owner?.Id ?? _client.CreatedBy,
                CreatedByName = owner?.Name ?? _client.CreatedByName,
                Name = NameBox.Text.Trim(),
                Type = SelectedType(),
                Host = HostBox.Text.Trim(),
                Port = port,
                Username = UsernameBox.Text.Trim(),
                Password = password,
                ProtectedPassword = protectedPassword,
                PasswordUnavailable = passwordUnavailable,
                Group = FolderPick.SelectedPath.Length != 0 ? FolderPick.SelectedPath : _client.Id != 0 ? null : "General",
                Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text.Trim(),
                CredentialId = hiddenLink ? _client.CredentialId : picked?.Id,
                CredentialLinkEdited = !hiddenLink && (picked?.Id ?? 0) != _client.CredentialId.GetValueOrDefault(),
                IsFavorite = FavoriteBox.IsChecked == true,
                Tags = string.IsNullOrWhiteSpace(TagsBox.Text) ? null : TagsBox.Text.Trim(),
                LastConnectedAt = _client.LastConnectedAt,
                LastConnectedBy = _client.LastConnectedBy,
                SshAuthMethod = _sshAuthMethod,
                SshPrivateKeyPath = _sshKeyPath,
                SshKey = keyFromStore || _sshKeyWriteOnly
                    ? _sshKey
                    : string.IsNullOrWhiteSpace(KeyBox.Text) ? null : KeyBox.Text.Trim(),
                ProtectedSshKey = _sshProtectedKey,
                SshKeyUnavailable = _sshKeyUnavailable,
                SshKeyPassphrase = keyFromStore
                    ? _sshKeyPassphrase
                    : KeyPassphraseBox.Password.Length > 0
                        ? KeyPassphraseBox.Password
                        : !_sshKeyPassphraseUnavailable && _canReveal ? null : _sshKeyPassphrase,
                ProtectedKeyPassphrase = _sshProtectedKeyPassphrase,
                KeyPassphraseUnavailable = _sshKeyPassphraseUnavailable,
                SshKeepAliveSeconds = _sshKeepAlive,
                SshConnectTimeoutSeconds = _sshTimeout,
                SshJumpHostId = _sshJumpHostId,
                SshIsJumpHost = _sshIsJumpHost,
                LinkAgentId = LinkAgentOnSave(SelectedType(), _linkAgentId),
                TerminalRightClickMode = _rightClickMode,
                Rdp = _rdpOptions,
                Protocol = _protocol
            };
            // The same object is adjusted below, so every later change also shows through Result.
            Result = result;
            // A key or passphrase cleared by hand takes its protected copy with it, so a queued save
            // does not bring it back.
            if (string.IsNullOrEmpty(result.SshKey) && !result.SshKeyUnavailable) result.ProtectedSshKey = null;
            if (string.IsNullOrEmpty(result.SshKeyPassphrase) && !result.KeyPassphraseUnavailable) result.ProtectedKeyPassphrase = null;
            // Marks are written after Result is set, and they come either from the edits or from
            // the loaded connection.
            ApplyMarksTo(result);
            // A connection through a relay agent uses neither a jump host nor a gateway.
            if (_linkAgents != null && result.LinkAgentId != null)
            {
                result.SshJumpHostId = null;
                result.Rdp.GatewayHost = null;
            }
            // Ordinal comparisons, with the key trimmed on both sides. A stored null and a saved
            // empty string would count as different.
            SecretsEdited = !string.Equals(result.Password, _client.Password, StringComparison.Ordinal)
                || !string.Equals(result.SshKey?.Trim(), _client.SshKey?.Trim(), StringComparison.Ordinal)
                || !string.Equals(result.SshKeyPassphrase, _client.SshKeyPassphrase, StringComparison.Ordinal);
            StartupCommandEdited = !string.Equals(_protocol.SshStartupCommand, _client.Protocol?.SshStartupCommand, StringComparison.Ordinal);
            // No-vault mode runs last and replaces the secret fields and SecretsEdited computed
            // above.
            if (_noVault)
            {
                ApplyNoVaultToResult(result, keyFromStore, picked != null || hiddenLink);
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The stored marks and unreadable flags become both the baseline and the starting working
        /// values. The row is hidden when marks cannot be edited.
        /// </summary>
        private void InitMarkRow(Client client, bool marksEditable)
        {
            _marksEditable = marksEditable;
            _storedMarks = client.Marks;
            _marks = _storedMarks;
            _storedIconUnreadable = _iconUnreadable = client.IconUnreadable;
            _storedOsUnreadable = _osUnreadable = client.OsUnreadable;
            _storedColorUnreadable = _colorUnreadable = client.IconColorUnreadable;
            MarkRow.Visibility = marksEditable ? Visibility.Visible : Visibility.Collapsed;
            RefreshMarkRow();
        }

        /// <summary>
        /// Uses SelectedType so an unlisted stored type still drives the preview. The "none" text
        /// shows when the preview has nothing to draw.
        /// </summary>
        private void RefreshMarkRow()
        {
            var typeTag = SelectedType();
            MarkPreview.Protocol = typeTag;
            MarkPreview.Os = _marks.Os;
            MarkPreview.MarkIcon = _marks.Icon;
            MarkPreview.MarkIconColor = _marks.IconColor;
            MarkPreview.MarkIconUnreadable = _iconUnreadable;
            MarkPreview.MarkOsUnreadable = _osUnreadable;
            MarkNone.Visibility = MarkPreview.Spec is null ? Visibility.Visible : Visibility.Collapsed;
            MarkSummary.Text = ConnectionMarkLabels.Describe(_marks, _iconUnreadable, typeTag, _osUnreadable);
        }

        /// <summary>
        /// A cancelled window, or one that reports no change, leaves every mark state as it was.
        /// </summary>
        private void MarkChange_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ConnectionMarkWindow(_marks, _iconUnreadable, SelectedType(), _osUnreadable, _colorUnreadable)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true || !dialog.Changed)
            {
                return;
            }
            _marks = dialog.Result;
            // Only the fields that were set count as edited.
            var set = dialog.Fields;
            _markFields |= set;
            // A confirmed value replaces a stored one that could not be read.
            if (set.HasFlag(MarkFields.Icon)) { _iconUnreadable = false; }
            if (set.HasFlag(MarkFields.Os)) { _osUnreadable = false; }
            if (set.HasFlag(MarkFields.IconColor)) { _colorUnreadable = false; }
            _marksTouched = true;
            RefreshMarkRow();
        }

        /// <summary>
        /// Writes the marks onto the dialog's result: the edited ones with the fields
        /// that were edited, otherwise the ones the connection had when it was loaded.
        /// </summary>
        private void ApplyMarksTo(Client result)
        {
            var fields = MarkFieldsEdited;
            if (fields != MarkFields.None)
            {
                result.Os = _marks.Os;
                result.OsManual = _marks.OsManual;
                result.Icon = _marks.Icon;
                result.IconColor = _marks.IconColor;
                result.MarkFieldsEdited = fields;
                result.OsUnreadable = _osUnreadable;
                result.IconUnreadable = _iconUnreadable;
                result.IconColorUnreadable = _colorUnreadable;
                result.MarksHoldUnknownNames = _osUnreadable || _iconUnreadable || _colorUnreadable;
            }
            else
            {
                result.Os = _client.Os;
                result.OsManual = _client.OsManual;
                result.Icon = _client.Icon;
                result.IconColor = _client.IconColor;
                result.OsUnreadable = _client.OsUnreadable;
                result.IconUnreadable = _client.IconUnreadable;
                result.IconColorUnreadable = _client.IconColorUnreadable;
                result.MarksHoldUnknownNames = _client.MarksHoldUnknownNames;
                result.MarkFieldsEdited = MarkFields.None;
            }
        }

        /// <summary>
        /// Copies the text across before swapping visibility so both controls hold the same
        /// password.
        /// </summary>
        private void ShowPassword_Checked(object sender, RoutedEventArgs e)
        {
            PasswordText.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copies back the other way, so anything typed while the password was shown is kept.
        /// </summary>
        private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
        {
            PasswordBox.Password = PasswordText.Text;
            PasswordText.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
        }

        // The connection as currently typed, for reading the MAC address over SSH.
        private Client BuildDraftClient()
        {
            // Cloned from the loaded client, so stored secrets remain unless something new was
            // typed.
            var draft = _client.Clone();
            draft.Type = SelectedType();
            draft.Host = HostBox.Text.Trim();
            // A port that does not parse or is not positive keeps the stored port.
            if (int.TryParse(PortBox.Text.Trim(), out var port) && port > 0)
            {
                draft.Port = port;
            }
            draft.Username = UsernameBox.Text.Trim();
            if (PasswordBox.Visibility == Visibility.Visible && PasswordBox.Password.Length > 0)
            {
                draft.Password = PasswordBox.Password;
            }
            else if (ShowPasswordBtn.IsChecked == true && PasswordText.Text.Length > 0)
            {
                draft.Password = PasswordText.Text;
            }
            // A hidden link keeps the stored credential id the clone already holds.
            if (!_hiddenLink)
            {
                draft.CredentialId = _pickedCredential?.Id;
            }
            draft.SshJumpHostId = _sshJumpHostId;
            draft.LinkAgentId = LinkAgentOnSave(SelectedType(), _linkAgentId);
            draft.SshAuthMethod = _sshAuthMethod;
            draft.SshConnectTimeoutSeconds = _sshTimeout;
            draft.Group = FolderPick.SelectedPath.Length == 0
                ? _client.Id == 0 ? "General" : null
                : FolderPick.SelectedPath;
            return draft;
        }

        /// <summary>
        /// The unlisted stored type wins until the user changes the type.
        /// </summary>
        private string SelectedType() =>
            _unlistedType ?? (TypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ssh";

        /// <summary>
        /// Returns the list entry to select and, when the stored value is not listed exactly, that
        /// stored value. Example: "HTTPS" maps to ("web", "HTTPS"). A value with no mapping and no
        /// listed match selects the first entry. The match is exact and case-sensitive, so "SSH"
        /// comes back as ("ssh", "SSH").
        /// </summary>
        public static (string, string?) ResolveEditorType(string? stored, IEnumerable<string> listed)
        {
            var list = listed.ToList();
            var type = stored ?? "";
            if (list.Contains(type))
            {
                return (type, null);
            }
            var mapped = type.Trim().ToLowerInvariant() switch
            {
                "sftp" => "ssh",
                "ftps" => "ftp",
                "http" or "https" => "web",
                var other => other
            };
            return (list.Contains(mapped) ? mapped : list[0], type);
        }

        /// <summary>
        /// Reads the combo item, not SelectedType, so a stored "sftp" shown as SSH counts as SSH.
        /// </summary>
        private bool IsSshTypeSelected() =>
            ((TypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ssh") == "ssh";

        /// <summary>
        /// Cancellation is run on the thread pool and its exceptions are ignored. The owner fetch
        /// is closed before the base handler runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Task.Run(() =>
            {
                try
                {
                    _macLookupCts.Cancel();
                }
                catch (Exception)
                {
                }
            });
            _ownerLoad?.Close();
            base.OnClosed(e);
        }

        /// <summary>
        /// Tries the network lookup first. Only for SSH, and only when a callback exists, does it
        /// ask the machine over SSH using the form as typed. Every step after an await checks
        /// cancellation and IsLoaded, so a closed window is never touched.
        /// </summary>
        private async void MacLookup_Click(object sender, RoutedEventArgs e)
        {
            var host = HostBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(host))
            {
                AppDialog.Show(LocalizationService.T("Enter the host first — the MAC address is read from it."),
                    LocalizationService.T("Get MAC"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The button is disabled and its caption saved so the finally block can restore both.
            MacLookupBtn.IsEnabled = false;
            var caption = MacLookupBtnText.Text;
            MacLookupBtnText.Text = LocalizationService.T("Looking…");
            var ct = _macLookupCts.Token;
            try
            {
                var mac = await WakeBeforeConnect.LookupMacAsync(host, ct);
                if (mac == null && _readMacOverSsh != null && IsSshTypeSelected())
                {
                    // Stops here if the window closed while the network lookup ran.
                    ct.ThrowIfCancellationRequested();
                    if (!IsLoaded)
                    {
                        return;
                    }
                    MacLookupBtnText.Text = LocalizationService.T("Asking the machine…");
                    try
                    {
                        mac = await _readMacOverSsh(BuildDraftClient(), ct);
                    }
                    catch (MacReadExplainedException)
                    {
                        return;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        if (!ct.IsCancellationRequested && IsLoaded)
                        {
                            AppDialog.Show(LocalizationService.T("Could not read the MAC address over SSH: {0}", ex.Message),
                                LocalizationService.T("Get MAC"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        return;
                    }
                }
                if (ct.IsCancellationRequested || !IsLoaded)
                {
                    return;
                }
                // The message depends on whether an SSH fallback was possible for the selected
                // type.
                if (mac == null)
                {
                    AppDialog.Show(IsSshTypeSelected()
                            ? LocalizationService.T("Could not read the MAC address of {0}. It is read from this network (ARP) for machines on it, and over SSH for the rest — so the machine must be switched on, and either on this local network or reachable as an SSH connection.", host)
                            : LocalizationService.T("Could not read the MAC address of {0}. For this connection type it can only be read from this network (ARP), so the machine must be switched on and on the same local network as this computer. For a machine elsewhere, read it on an SSH connection to it, or type it by hand.", host),
                        LocalizationService.T("Get MAC"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                MacBox.Text = mac;
                // A software-assigned address is kept, and the user is told it may change.
                if (WakeOnLanService.IsPrivateAddress(mac))
                {
                    AppDialog.Show(LocalizationService.T("This address was assigned by software, not built into the hardware. On a virtual machine or a container that is normal, and it does not change. On a Mac, an iPhone or an iPad over Wi-Fi it is a private address: a different one on every network, replaced every two weeks — waking works while it lasts; after that, read it again here, or switch off the private address for this network on that machine."),
                        LocalizationService.T("Get MAC"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested && IsLoaded)
                {
                    AppDialog.Show(LocalizationService.T("Could not read the MAC address of {0}.", host) + " " + ex.Message,
                        LocalizationService.T("Get MAC"), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            finally
            {
                // Restores the button only while the window is still loaded.
                if (IsLoaded)
                {
                    MacLookupBtnText.Text = caption;
                    MacLookupBtn.IsEnabled = true;
                }
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Non-SSH types always count as password authentication. Example: SSH with "key" hides the
        /// password panel and shows the key panel; with "agent" both are hidden and the agent note
        /// appears.
        /// </summary>
        private void UpdateAuthPanels(bool usesCreds, bool isSsh)
        {
            var method = isSsh ? _sshAuthMethod : SecretPasswordId;
            var isKey = string.Equals(method, SecretKeyId, StringComparison.OrdinalIgnoreCase);
            var isAgent = string.Equals(method, "agent", StringComparison.OrdinalIgnoreCase);
            // The null checks cover calls that come before the named elements exist.
            if (UserPassGrid != null)
            {
                UserPassGrid.Visibility = usesCreds ? Visibility.Visible : Visibility.Collapsed;
            }
            if (PasswordPanel != null)
            {
                PasswordPanel.Visibility = isSsh && (isKey || isAgent) ? Visibility.Collapsed : Visibility.Visible;
            }
            if (KeyAuthPanel != null)
            {
                KeyAuthPanel.Visibility = isSsh && isKey ? Visibility.Visible : Visibility.Collapsed;
            }
            if (AgentNote != null)
            {
                AgentNote.Visibility = isSsh && isAgent ? Visibility.Visible : Visibility.Collapsed;
            }
            UpdateNoVaultNote();
        }

        /// <summary>
        /// A missing tag falls back to password. The visibility pass then re-runs the panels for
        /// the new method.
        /// </summary>
        private void AuthMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _sshAuthMethod = (AuthMethodBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? SecretPasswordId;
            UpdateSshButtonVisibility();
        }

        /// <summary>
        /// A key read from a file replaces all key state, including the passphrase and protected
        /// copies, and becomes the user's own editable key. If the read fails, the state is left as
        /// it was and the error is shown.
        /// </summary>
        private void KeyBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = LocalizationService.T("Select private key file"),
                Filter = LocalizationService.T("Private key files") + " (*.pem;*.ppk;*.key;id_*)|*.pem;*.ppk;*.key;id_*|"
                    + LocalizationService.T("All files") + " (*.*)|*.*",
                RestoreDirectory = true
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            try
            {
                var key = KeyFileReader.ReadAllText(dialog.FileName).Trim();
                _ownKeyEdited = true;
                _sshKey = string.IsNullOrEmpty(key) ? null : key;
                _sshProtectedKey = null;
                _sshKeyUnavailable = false;
                _sshKeyPassphrase = null;
                _sshProtectedKeyPassphrase = null;
                _sshKeyPassphraseUnavailable = false;
                _sshKeyWriteOnly = false;
                KeyBox.IsReadOnly = false;
                KeyBox.Text = key;
                _boxesAreWorkingCopy = true;
            }
            catch (Exception ex)
            {
                AppDialog.Show(LocalizationService.T("Could not read the key file:\n{0}", ex.Message),
                    LocalizationService.T("Private key"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing when there is no key in any form. After a confirmation, it clears the key,
        /// the passphrase and their protected copies and unreadable flags, and makes the box the
        /// user's own again.
        /// </summary>
        private void KeyDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!(_sshKeyWriteOnly || KeyBox.Text.Length > 0 || _sshKeyUnavailable || !string.IsNullOrEmpty(_sshProtectedKey)))
            {
                return;
            }
            if (AppDialog.Show(LocalizationService.T("Delete the SSH key stored in this connection? This cannot be undone."),
                    LocalizationService.T("Private key"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            _sshKeyWriteOnly = false;
            KeyBox.IsReadOnly = false;
            KeyBox.Clear();
            _ownKeyEdited = true;
            _sshKey = null;
            _sshProtectedKey = null;
            _sshKeyUnavailable = false;
            _sshKeyPassphrase = null;
            _sshProtectedKeyPassphrase = null;
            _sshKeyPassphraseUnavailable = false;
            KeyPassphraseBox.Clear();
            _boxesAreWorkingCopy = true;
            KeyUnreadableNote.Visibility = Visibility.Collapsed;
        }

        // A serial connection uses no credential, and only SSH uses a key credential.
        private void DropLinkTheTypeCannotUse()
        {
            if (_pickedCredential == null)
            {
                return;
            }
            var type = (TypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ssh";
            var isSsh = string.Equals(type, "ssh", StringComparison.OrdinalIgnoreCase);
            // Example: switching a credential with an SSH key to RDP drops the link, while a
            // password credential stays linked.
            if (string.Equals(type, "serial", StringComparison.OrdinalIgnoreCase) || !isSsh && _pickedCredential.IsSshKey)
            {
                ShowPickedCredential(null);
            }
        }

        /// <summary>
        /// A stored agent keeps the row visible whatever the source or type. Otherwise the row
        /// needs an agent source and a type that can go through a link.
        /// </summary>
        public static bool LinkRowVisible(bool cloud, string? type, string? stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
            {
                return cloud && LinkEndpointResolver.CanGoThroughLink(new Client { Type = type ?? "" });
            }
            return true;
        }

        /// <summary>
        /// "Direct" always comes first. Agents with no id are skipped, ids are trimmed and
        /// lower-cased, and offline agents are labelled. A stored agent missing from the list is
        /// appended, labelled as removed only when a list was actually loaded.
        /// </summary>
        public static IReadOnlyList<LinkChoice> LinkChoices(IReadOnlyList<BraromexLinkAgentBrief>? agents, string? stored)
        {
            var choices = new List<LinkChoice> { new LinkChoice(null, LocalizationService.T("Direct")) };
            foreach (var agent in agents ?? Array.Empty<BraromexLinkAgentBrief>())
            {
                if (string.IsNullOrWhiteSpace(agent.Id))
                {
                    continue;
                }
                var name = string.IsNullOrWhiteSpace(agent.Name) ? ShortAgentId(agent.Id) : agent.Name;
                var label = LocalizationService.T("Through BURSUlink: {0}", name);
                if (!agent.IsOnline)
                {
                    label = LocalizationService.T("{0} (offline)", label);
                }
                choices.Add(new LinkChoice(agent.Id.Trim().ToLowerInvariant(), label));
            }
            // A stored agent that is not in the list stays selectable.
            var normalized = string.IsNullOrWhiteSpace(stored) ? null : stored.Trim().ToLowerInvariant();
            if (normalized != null && choices.All(c => c.AgentId != normalized))
            {
                choices.Add(new LinkChoice(normalized, agents != null
                    ? LocalizationService.T("Through BURSUlink: removed agent {0}", ShortAgentId(normalized))
                    : LocalizationService.T("Through BURSUlink: {0}", ShortAgentId(normalized))));
            }
            return choices;
        }

        /// <summary>
        /// Example: a 20-character id shows its first 12 characters followed by an ellipsis.
        /// </summary>
        private static string ShortAgentId(string id) =>
            id.Length <= 12 ? id : id.Substring(0, 12) + "…";

        /// <summary>
        /// Returns null for a blank choice or a type that cannot go through a link. Otherwise it
        /// returns the trimmed, lower-case id.
        /// </summary>
        public static string? LinkAgentOnSave(string? type, string? chosen)
        {
            if (string.IsNullOrWhiteSpace(chosen) || !LinkEndpointResolver.CanGoThroughLink(new Client { Type = type ?? "" }))
            {
                return null;
            }
            return chosen.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// The wanted id is normalized the same way as the choices. With no match, the first item
        /// (Direct) is selected.
        /// </summary>
        public static void FillLinkBox(ComboBox box, IReadOnlyList<LinkChoice> choices, string? selected)
        {
            var wanted = string.IsNullOrWhiteSpace(selected) ? null : selected.Trim().ToLowerInvariant();
            box.Items.Clear();
            ComboBoxItem? match = null;
            foreach (var choice in choices)
            {
                var item = new ComboBoxItem { Content = choice.Label, Tag = choice };
                box.Items.Add(item);
                if (choice.AgentId == wanted)
                {
                    match = item;
                }
            }
            box.SelectedItem = match ?? (box.Items.Count > 0 ? box.Items[0] : null);
        }

        /// <summary>
        /// The Direct item stays enabled. Agent items are enabled only when the feature is
        /// available and agents can be chosen. The note gives the reason, or hides when there is
        /// none.
        /// </summary>
        public static void ShowLinkAvailability(ComboBox box, TextBlock note, string? unavailableReason, bool agentsChoosable = true)
        {
            box.IsEnabled = true;
            foreach (var item in box.Items.OfType<ComboBoxItem>())
            {
                var choice = item.Tag as LinkChoice;
                item.IsEnabled = choice != null && choice.AgentId == null || unavailableReason == null && agentsChoosable;
            }
            note.Text = unavailableReason != null
                ? LocalizationService.T("BURSUlink is not available on this computer: {0}", unavailableReason)
                : !agentsChoosable
                    ? LocalizationService.T("BURSUlink agents are available only with a BURSUcloud database.")
                    : "";
            note.Visibility = note.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Only other SSH connections marked as jump hosts and not routed through an agent qualify.
        /// </summary>
        public static IEnumerable<Client> JumpHostCandidates(IEnumerable<Client> all, int selfId) =>
            all.Where(x => x.Id != selfId
                && x.SshIsJumpHost
                && string.Equals(x.Type, "ssh", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(x.LinkAgentId));

        /// <summary>
        /// The first fill has no agent list, so it shows Direct plus any stored agent. The real
        /// list loads when the window is loaded, and only when the source is available. A load
        /// error is shown in the note.
        /// </summary>
        private void InitLinkRow()
        {
            FillLinkChoices(null);
            UpdateLinkRow();
            LinkAgentBox.SelectionChanged += (_, _) =>
            {
                if (_fillingLinkChoices)
                {
                    return;
                }
                // The Tag holds the LinkChoice, so Direct yields a null id.
                _linkAgentId = ((LinkAgentBox.SelectedItem as ComboBoxItem)?.Tag as LinkChoice)?.AgentId;
                UpdateLinkRouteNote();
                UpdateHostForLink();
            };
            var source = _linkAgents;
            if (source != null && source.UnavailableReason == null)
            {
                Loaded += async (_, _) =>
                {
                    try
                    {
                        var brief = await source.Load();
                        FillLinkChoices(brief.Agents);
                    }
                    catch (Exception ex)
                    {
                        LinkNote.Text = LocalizationService.T("The agent list could not be loaded: {0}", BraromexLinkErrors.Describe(ex));
                        LinkNote.Visibility = Visibility.Visible;
                    }
                };
            }
        }

        /// <summary>
        /// The guard flag is reset in finally, so an exception during the refill cannot leave
        /// selection changes ignored.
        /// </summary>
        private void FillLinkChoices(IReadOnlyList<BraromexLinkAgentBrief>? agents)
        {
            _fillingLinkChoices = true;
            _loadedAgents = agents;
            try
            {
                FillLinkBox(LinkAgentBox, LinkChoices(agents, _linkAgentId), _linkAgentId);
                ShowLinkAvailability(LinkAgentBox, LinkNote, _linkAgents?.UnavailableReason, _linkAgents != null);
            }
            finally
            {
                _fillingLinkChoices = false;
            }
            UpdateLinkRouteNote();
            UpdateHostForLink();
        }

        /// <summary>
        /// Visibility is decided from the stored agent, not the working one, so a stored agent
        /// keeps the row visible.
        /// </summary>
        private void UpdateLinkRow()
        {
            if (LinkPanel == null)
            {
                return;
            }
            LinkPanel.Visibility = LinkRowVisible(_linkAgents != null, SelectedType(), _client.LinkAgentId)
                ? Visibility.Visible : Visibility.Collapsed;
            UpdateLinkRouteNote();
            UpdateHostForLink();
        }

        // An agent in "self" mode is itself the target, so the host is not typed.
        private void UpdateHostForLink()
        {
            if (HostBox == null || LinkPanel == null)
            {
                return;
            }
            // Before the agent list has loaded, no mode is known, so the host stays enabled. A web
            // connection keeps its host even in self mode.
            var selfMode = false;
            if (_linkAgentId != null && LinkPanel.Visibility == Visibility.Visible)
            {
                var mode = _loadedAgents?.FirstOrDefault(a =>
                    string.Equals(a.Id?.Trim(), _linkAgentId, StringComparison.OrdinalIgnoreCase))?.Mode;
                selfMode = string.Equals(mode, "self", StringComparison.OrdinalIgnoreCase);
            }
            HostBox.IsEnabled = !selfMode || SelectedType() == "web";
        }

        /// <summary>
        /// Warns only when an agent is chosen while a jump host (SSH or SFTP) or an RDP gateway is
        /// set, because Save_Click removes those routes.
        /// </summary>
        private void UpdateLinkRouteNote()
        {
            if (LinkRouteNote == null)
            {
                return;
            }
            var type = SelectedType();
            var hasRoute = (type == "ssh" || type == "sftp") && _sshJumpHostId is { } jump && jump != 0
                || type == "rdp" && !string.IsNullOrWhiteSpace(_rdpOptions?.GatewayHost);
            var show = _linkAgents != null && _linkAgentId != null && hasRoute
                && LinkPanel.Visibility == Visibility.Visible;
            LinkRouteNote.Text = show
                ? LocalizationService.T("Through BURSUlink this connection uses no jump host and no RD Gateway: saving removes them.")
                : "";
            LinkRouteNote.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the combo item rather than SelectedType, so an unlisted stored type uses the
        /// panels of the type it maps to. Each control is null-checked because this can run before
        /// all of them exist.
        /// </summary>
        private void UpdateSshButtonVisibility()
        {
            static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

            var type = (TypeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "ssh";
            var isSsh = string.Equals(type, "ssh", StringComparison.OrdinalIgnoreCase);
            var isRdp = string.Equals(type, "rdp", StringComparison.OrdinalIgnoreCase);
            var isSerial = string.Equals(type, "serial", StringComparison.OrdinalIgnoreCase);
            var isWeb = string.Equals(type, "web", StringComparison.OrdinalIgnoreCase);
            var isFtp = string.Equals(type, "ftp", StringComparison.OrdinalIgnoreCase);
            var isVnc = string.Equals(type, "vnc", StringComparison.OrdinalIgnoreCase);
            var isWinRm = string.Equals(type, "winrm", StringComparison.OrdinalIgnoreCase);
            var isArd = string.Equals(type, "ard", StringComparison.OrdinalIgnoreCase);

            if (SshOptionsBtn != null) { SshOptionsBtn.Visibility = Shown(isSsh); }
            if (RdpOptionsBtn != null) { RdpOptionsBtn.Visibility = Shown(isRdp); }
            if (SerialOptionsBtn != null) { SerialOptionsBtn.Visibility = Shown(isSerial); }
            if (WebIgnoreCertCheck != null) { WebIgnoreCertCheck.Visibility = Shown(isWeb); }
            if (LocalAccountCheck != null) { LocalAccountCheck.Visibility = Shown(isRdp); }
            if (FtpOptionsBtn != null) { FtpOptionsBtn.Visibility = Shown(isFtp); }
            if (VncOptionsBtn != null) { VncOptionsBtn.Visibility = Shown(isVnc); }
            if (WinRmOptionsBtn != null) { WinRmOptionsBtn.Visibility = Shown(isWinRm); }
            if (ArdOptionsBtn != null) { ArdOptionsBtn.Visibility = Shown(isArd); }

            var usesCreds = !isSerial;
            if (CredentialPanel != null) { CredentialPanel.Visibility = Shown(usesCreds); }
            // Credentials that carry a key are offered only for SSH.
            PickerAllowsKeys = isSsh;
            if (AuthMethodPanel != null) { AuthMethodPanel.Visibility = Shown(isSsh); }
            UpdateAuthPanels(usesCreds, isSsh);

            if (HostLabel != null)
            {
                HostLabel.Text = isSerial
                    ? LocalizationService.T("Serial port")
                    : isWeb ? LocalizationService.T("URL or host") : LocalizationService.T("Host / IP");
            }
            if (PortLabel != null)
            {
                PortLabel.Text = isSerial ? LocalizationService.T("Baud") : LocalizationService.T("Port");
            }
            // A web connection takes its address from the host field, so the port row is hidden.
            if (PortPanel != null) { PortPanel.Visibility = Shown(!isWeb); }
            if (MacLabel != null) { MacLabel.Visibility = Shown(!isSerial); }
            if (MacRow != null) { MacRow.Visibility = Shown(!isSerial); }

            if (SerialPortRow != null && HostBox != null)
            {
                // Carry the typed value across when switching between host and serial port.
                if (isSerial && HostBox.Visibility == Visibility.Visible)
                {
                    SerialPortCombo.Text = HostBox.Text;
                }
                else if (!isSerial && SerialPortRow.Visibility == Visibility.Visible)
                {
                    HostBox.Text = SerialPortCombo.Text;
                }
                HostBox.Visibility = Shown(!isSerial);
                SerialPortRow.Visibility = Shown(isSerial);
            }
        }

        /// <summary>
        /// Lists the ports in natural order, first labelled only as serial ports. Friendly names
        /// are read on a worker thread and applied back on the UI thread, and the typed text is
        /// restored after each swap of the items.
        /// </summary>
        private void PopulateSerialPorts()
        {
            var typed = SerialPortCombo.Text;
            var ports = SerialPort.GetPortNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(NaturalPortKey)
                .Select(p => new SerialPortInfo(p, LocalizationService.T("Serial port")))
                .ToList();
            SerialPortCombo.ItemsSource = ports;
            SerialPortCombo.Text = typed;
            if (ports.Count == 0)
            {
                return;
            }
            Task.Run(ReadSerialFriendlyNames).ContinueWith(t =>
            {
                // A failed or empty name lookup leaves the plain list in place.
                if (t.Status != TaskStatus.RanToCompletion || t.Result.Count == 0)
                {
                    return;
                }
                var named = ports
                    .Select(pi => t.Result.TryGetValue(pi.Port, out var friendly) ? pi with { Friendly = friendly } : pi)
                    .ToList();
                var current = SerialPortCombo.Text;
                SerialPortCombo.ItemsSource = named;
                SerialPortCombo.Text = current;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Queries Windows Management Instrumentation for devices whose name contains "(COM".
        /// Example: "USB Serial Device (COM3)" maps COM3 to "USB Serial Device". A name with
        /// nothing before the port keeps the full name. Any error yields an empty map.
        /// </summary>
        private static Dictionary<string, string> ReadSerialFriendlyNames()
        {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
                foreach (var device in searcher.Get())
                {
                    var name = device["Name"]?.ToString();
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    var match = Regex.Match(name, "\\((COM\\d+)\\)");
                    if (!match.Success)
                    {
                        continue;
                    }
                    var port = match.Groups[1].Value;
                    var friendly = name.Substring(0, match.Index).Trim().TrimEnd('-', '(').Trim();
                    names[port] = friendly == "" ? name : friendly;
                }
            }
            catch
            {
            }
            return names;
        }

        /// <summary>
        /// Sorts by the digits in the name, so "COM10" comes after "COM2". A name with no digits
        /// sorts last.
        /// </summary>
        private static int NaturalPortKey(string port) =>
            int.TryParse(new string(port.Where(char.IsDigit).ToArray()), out var number) ? number : int.MaxValue;

        private void SerialRefresh_Click(object sender, RoutedEventArgs e)
        {
            PopulateSerialPorts();
        }

        private void RdpOptions_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is told whether an agent is chosen, since an agent route uses no gateway.
            var dialog = new RdpSettingsDialog(_rdpOptions, _linkAgentId != null) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _rdpOptions = dialog.Result;
            }
        }

        private void SerialOptions_Click(object sender, RoutedEventArgs e)
        {
            // Only a confirmed dialog replaces the options. The same holds for the FTP, VNC and
            // ARD handlers below.
            var dialog = new SerialSettingsDialog(_protocol.Serial) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _protocol.Serial = dialog.Result;
            }
        }

        private void FtpOptions_Click(object sender, RoutedEventArgs e)
        {
            // The selected type is passed along, so an unlisted stored type reaches the dialog.
            var dialog = new FtpSettingsDialog(_protocol.Ftp, SelectedType()) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _protocol.Ftp = dialog.Result;
            }
        }

        private void VncOptions_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new VncSettingsDialog(_protocol.Vnc) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _protocol.Vnc = dialog.Result;
            }
        }

        private void ArdOptions_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ArdSettingsDialog(_protocol.Ard) { Owner = this };
            if (dialog.ShowDialog() == true)
            {
                _protocol.Ard = dialog.Result;
            }
        }

        /// <summary>
        /// The dialog opens with TLS inferred from the port. When the user leaves TLS unchanged,
        /// the stored flag is kept, so the inferred value is never saved by accident. Only a real
        /// TLS change moves a default port (5985 or 5986) or fills an empty one.
        /// </summary>
        private void WinRmOptions_Click(object sender, RoutedEventArgs e)
        {
            var options = _protocol.WinRm.Clone();
            options.UseTls = WinRmOptions.UsesTls(options.UseTls, int.TryParse(PortBox.Text.Trim(), out var port) ? port : 0);
            var dialog = new WinRmSettingsDialog(options, _rightClickMode) { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            var previous = _protocol.WinRm;
            _protocol.WinRm = dialog.Result;
            if (dialog.Result.UseTls == options.UseTls)
            {
                _protocol.WinRm.UseTls = previous.UseTls;
            }
            _rightClickMode = dialog.RightClickMode;
            if (options.UseTls == dialog.Result.UseTls)
            {
                return;
            }
            // A default port follows the TLS choice; a custom one is left alone.
            var portText = PortBox.Text.Trim();
            if (portText is "5985" or "5986" || portText.Length == 0)
            {
                PortBox.Text = dialog.Result.UseTls ? "5986" : "5985";
            }
        }

        /// <summary>
        /// A blank name falls back to "host:port".
        /// </summary>
        public static string JumpHostLabel(Client x) =>
            !string.IsNullOrWhiteSpace(x.Name) ? x.Name.Trim() : $"{x.Host}:{x.Port}";

        /// <summary>
        /// Candidates are sorted by label. A stored jump host that is no longer a candidate stays
        /// selectable: an SSH connection is listed by name, marked when it goes through an agent,
        /// and an id matching nothing is listed as "ID n" only when realCandidate is true.
        /// </summary>
        public static List<JumpHostChoice> JumpHostChoices(IEnumerable<Client> all, int selfId, int? currentId, bool realCandidate)
        {
            var connections = all as IReadOnlyCollection<Client> ?? all.ToList();
            var choices = JumpHostCandidates(connections, selfId)
                .Select(x => new JumpHostChoice(x.Id, JumpHostLabel(x), false, ""))
                .OrderBy(x => x.Label, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Nothing is added when there is no stored id, when it points at this connection, or
            // when it is already listed.
            if (currentId is not { } current || current == selfId || choices.Any(x => x.Id == current))
            {
                return choices;
            }
            // The stored jump host is no longer a candidate: keep it selectable.
            var stored = connections.FirstOrDefault(x => x.Id == current);
            if (stored != null && string.Equals(stored.Type, "ssh", StringComparison.OrdinalIgnoreCase))
            {
                if (LinkEndpointResolver.AgentOf(stored) != null)
                {
                    choices.Add(new JumpHostChoice(current, JumpHostLabel(stored) + " · BURSUlink", true, JumpHostLabel(stored)));
                }
                else
                {
                    choices.Add(new JumpHostChoice(current, JumpHostLabel(stored), false, ""));
                }
            }
            else if (realCandidate)
            {
                choices.Add(new JumpHostChoice(current, $"ID {current}", false, ""));
            }
            return choices;
        }

        /// <summary>
        /// Passes the working SSH settings and the jump-host choices, along with a map of linked
        /// jump hosts to their plain names. Only a confirmed dialog writes the results back, and
        /// the right-click mode is shared with the WinRM dialog.
        /// </summary>
        private void SshOptions_Click(object sender, RoutedEventArgs e)
        {
            var choices = JumpHostChoices(_allConnections, _client.Id, _sshJumpHostId, _jumpHostIsRealCandidate);
            var dialog = new SshSettingsDialog(_sshKeepAlive, _sshTimeout, _rightClickMode,
                choices.Select(x => (x.Id, x.Label)),
                _sshJumpHostId, _sshIsJumpHost,
                _protocol.SshForwards, _protocol.SshTmux, _protocol.SshTmuxSession,
                _linkAgentId != null,
                choices.Where(x => x.Linked).ToDictionary(x => x.Id, x => x.Name),
                _protocol.SshStartupCommand)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            _sshKeepAlive = dialog.KeepAliveSeconds;
            _sshTimeout = dialog.ConnectTimeoutSeconds;
            _sshJumpHostId = dialog.JumpHostId;
            _sshIsJumpHost = dialog.IsJumpHost;
            _protocol.SshForwards = dialog.Forwards;
            _protocol.SshTmux = dialog.Tmux;
            _protocol.SshTmuxSession = dialog.TmuxSession;
            _protocol.SshStartupCommand = dialog.StartupCommand;
            _rightClickMode = dialog.RightClickMode;
        }
    }
}
