using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TerminalManager.Controls;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using static TerminalManager.Localization.LocalizationService;
using System.Windows.Threading;

namespace TerminalManager.Views;

public partial class CredentialDialog : Window
{
    private readonly Credential _cred;          // record at open time (Shown how it was displayed)
    private readonly bool _canReveal;
    private bool _writeOnlyPassword;
    private bool _writeOnlyTotp;
    private bool _writeOnlyKey;                 // the stored private key is not displayed
    private const string SecretPasswordId = "password";
    private const string SecretTotpId = "totp";
    private const string SecretKeyId = "key";
    private const string SecretPassphraseId = "passphrase";
    private bool _noVault;                      // secrets are not stored and not shown from this record

    /// <summary>The field the dialog focuses once it is shown.</summary>
    public string? FocusSlot { get; init; }
    private OwnerListLoad? _ownerLoad;
    public Credential? Result { get; private set; }

    /// <summary>
    /// Whether any secret of the saved record differs from the stored one. Usernames
    /// and comments are not secrets, so renaming the username does not count.
    /// </summary>
    public bool SecretsEdited { get; private set; } = true;

    public CredentialDialog(Credential cred, IEnumerable<string> groups,
        bool canRevealPassword = true,
        (IReadOnlyList<(int Id, string Name)>, int? CreatedBy)? owners = null,
        bool ownersOffline = false, FolderPickerSource? folderTree = null,
        OwnerListFetch? loadOwners = null, SecretEditorPolicy? secrets = null)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        TerminalManager.Services.MonitorWorkAreas.CapHeightToMonitor(this);
        _cred = cred;
        _canReveal = canRevealPassword;
        DialogTitle.Text = cred.IsSshKey
            ? (cred.Id == 0 ? T("New SSH Key") : T("Edit SSH Key"))
            : (cred.Id == 0 ? T("New Credential") : T("Edit Credential"));
        Title = DialogTitle.Text;
        UsernameBox.Text = cred.Username;
        PasswordBox.Password = cred.Password ?? "";
        NameBox.Text = cred.Name;
        TotpBox.Text = cred.TotpSecret ?? "";
        if (cred.IsSshKey)
        {
            PasswordRow.Visibility = Visibility.Collapsed;
            PasswordExtras.Visibility = Visibility.Collapsed;
            KeyUsernameRow.Visibility = Visibility.Visible;
            KeyPanel.Visibility = Visibility.Visible;
            KeyUsernameBox.Text = cred.Username;
            PrivateKeyBox.Text = cred.PrivateKey ?? "";
            KeyPassphraseBox.Password = cred.KeyPassphrase ?? "";
            PublicKeyBox.Text = cred.PublicKey ?? "";
            CommentBox.Text = cred.Comment ?? "";
            // Either secret being unreadable hides both, so the passphrase box never shows a value
            // for a key the user cannot see.
            if (cred.PrivateKeyUnavailable || cred.KeyPassphraseUnavailable)
                SetKeyWriteOnly();
        }
        else
        {
            PasswordCommentBox.Text = cred.Comment ?? "";
        }

        var groupSet = new HashSet<string>(groups, StringComparer.OrdinalIgnoreCase);
        // Through the same picker the window uses, so the palette is the same everywhere.
        // The caller passes the tree it can see; only the editable folders can be picked.
        FolderPick.Load(folderTree
            ?? new FolderPickerSource(groupSet.ToList(), Array.Empty<string>(), Array.Empty<string>()),
            cred.Group, "General (no folder)", null, p => groupSet.Contains(p), folderTree?.ViewOnly);
        // Offline: the owner list cannot be fetched. The stored value shows.
        PopulateOwners(owners, ownersOffline, cred);
        LoadOwners(loadOwners, ownersOffline, cred);
        // Stops the background owner fetch so its callback does not touch a closed window.
        Closed += (_, _) => _ownerLoad?.Close();
        // This runs after the fields were filled above, so it must clear them again.
        if (!canRevealPassword)
        {
            // The rights do not include revealing passwords: the box never holds the real
            // password. Typing a password, or a TOTP secret, replaces the stored one.
            SetPasswordWriteOnly();
            _writeOnlyTotp = true;
            TotpBox.Text = "";
            if (cred.IsSshKey)
                SetKeyWriteOnly();
        }
        UpdateKeyCommands();
        // Last, so the no-vault overlay wins over the write-only state set above.
        InitNoVault(secrets);
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        Control? target = FocusSlot switch
        {
            "credentials" => PasswordBox.Visibility == Visibility.Visible ? PasswordBox : PasswordText,
            "credentials#totp" => TotpBox,
            "credentials#privkey" => PrivateKeyBox,
            "credentials#keypass" => KeyPassphraseBox,
            _ => null,
        };
        if (target != null && target.IsVisible)
            target.Focus();
    }

    private void PopulateOwners((IReadOnlyList<(int Id, string Name)>, int? CreatedBy)? owners,
        bool offline, Credential cred)
    {
        if (offline)
        {
            OwnerPanel.Visibility = Visibility.Visible;
            ShowStoredOwner(cred, T("(unavailable offline)"));
            return;
        }
        var choices = new List<OwnerChoice>();
        foreach (var (id, name) in owners?.Item1 ?? Array.Empty<(int Id, string Name)>())
            choices.Add(new OwnerChoice(id, name));
        // A new record shows no owner row; its owner is set when it is saved.
        if (cred.Id == 0)
            return;
        OwnerPanel.Visibility = Visibility.Visible;
        if (choices.Count == 0)
        {
            ShowStoredOwner(cred, T("(unavailable)"));
            return;
        }
        foreach (var choice in choices)
            OwnerBox.Items.Add(choice);
        OwnerBox.SelectedItem = MatchOwnerChoice(choices, cred.CreatedBy, cred.CreatedByName, cred.CreatedByExists);
    }

    /// <summary>Shows the stored owner alone, read-only, with a hint why the list is missing.</summary>
    private void ShowStoredOwner(Credential cred, string hint)
    {
        OwnerHint.Text = "  " + hint;
        OwnerBox.IsEnabled = false;
        var stored = new OwnerChoice(cred.CreatedBy, cred.CreatedByName);
        if (!string.IsNullOrWhiteSpace(cred.CreatedByName))
        {
            OwnerBox.Items.Add(stored);
            OwnerBox.SelectedItem = stored;
        }
    }

    private void LoadOwners(OwnerListFetch? load, bool offline, Credential row)
    {
        // New records and offline mode have no owner list to refresh; the stored value shown by
        // PopulateOwners stays.
        if (load == null || offline || row.Id == 0)
            return;
        OwnerHint.Text = "";
        _ownerLoad = new OwnerListLoad(load);
        _ownerLoad.Start(
            a => Dispatcher.BeginInvoke(a),
            list =>
            {
                // The refreshed list replaces the first one, so items are cleared first to avoid
                // duplicates; the box may have been disabled by ShowStoredOwner.
                OwnerBox.Items.Clear();
                OwnerBox.IsEnabled = true;
                PopulateOwners(list, false, row);
            });
    }

    private static OwnerChoice? MatchOwnerChoice(List<OwnerChoice> choices, int? createdBy,
        string? createdByName, bool exists)
    {
        // "is not > 0" treats null, 0 and negatives alike as no id; those owners match by name,
        // case-insensitively, only against choices that also lack an id.
        if (createdBy is not > 0)
        {
            // Without an id the owner is matched by name among the choices without one.
            if (string.IsNullOrWhiteSpace(createdByName))
                return null;
            return choices.FirstOrDefault(c => c.Id is not > 0
                && string.Equals(c.Name, createdByName, StringComparison.OrdinalIgnoreCase));
        }
        // An owner id whose account no longer exists matches nothing, so the box shows no
        // selection rather than a wrong user.
        return choices.FirstOrDefault(c => c.Id == createdBy && exists);
    }

    /// <summary>
    /// The secrets the stored record holds, listed in the note panel so the user can see what
    /// is kept. Each is marked when its value could not be read.
    /// </summary>
    private List<StoredSecret> StoredSecretsOfRecord()
    {
        var list = new List<StoredSecret>();
        if (_cred.Id == 0) return list;
        if (_cred.IsSshKey)
        {
            if (!string.IsNullOrEmpty(_cred.PrivateKey) ||
                !string.IsNullOrEmpty(_cred.ProtectedPrivateKey) || _cred.PrivateKeyUnavailable)
                list.Add(new StoredSecret(SecretKeyId, T("Private key"),
                    _cred.PrivateKeyUnavailable && string.IsNullOrEmpty(_cred.PrivateKey)));
            if (!string.IsNullOrEmpty(_cred.KeyPassphrase) ||
                !string.IsNullOrEmpty(_cred.ProtectedKeyPassphrase) ||
                _cred.KeyPassphraseUnavailable)
                list.Add(new StoredSecret(SecretPassphraseId, T("Key passphrase"),
                    _cred.KeyPassphraseUnavailable && string.IsNullOrEmpty(_cred.KeyPassphrase)));
            return list;
        }
        if (!string.IsNullOrEmpty(_cred.Password) ||
            !string.IsNullOrEmpty(_cred.ProtectedPassword) || _cred.PasswordUnavailable)
            list.Add(new StoredSecret(SecretPasswordId, T("Password"),
                _cred.PasswordUnavailable && string.IsNullOrEmpty(_cred.Password)));
        if (!string.IsNullOrEmpty(_cred.TotpSecret) ||
            !string.IsNullOrEmpty(_cred.ProtectedTotpSecret) || _cred.TotpUnavailable)
            list.Add(new StoredSecret(SecretTotpId, T("TOTP secret"),
                _cred.TotpUnavailable && string.IsNullOrEmpty(_cred.TotpSecret)));
        return list;
    }

    /// <summary>
    /// The rule for secrets. When it does not allow them, the editor is in note mode: secrets
    /// are not stored and not shown from the record, and the save keeps the stored ones unless
    /// the user clears them in the note.
    /// </summary>
    private SecretEditorPolicy _secrets = SecretEditorPolicy.Open;
    private bool _showGenerate = true;

    private void InitNoVault(SecretEditorPolicy? policy)
    {
        _secrets = policy ?? SecretEditorPolicy.Open;
        _noVault = !_secrets.Allowed;
        if (!_noVault) return;
        NoVaultPanel.Configure(_secrets, StoredSecretsOfRecord());
        NoVaultPanel.SetRequested += (_, _) => SetUpMasterPasswordFromNote();
        NoVaultPanel.Visibility = Visibility.Visible;
        ApplyNoVaultOverlay();
    }

    private void SetUpMasterPasswordFromNote()
    {
        // SetUp returning false, or being absent, leaves note mode in place.
        if (_secrets.SetUp == null || !_secrets.SetUp(this)) return;
        _noVault = false;
        NoVaultPanel.Retire();
        PasswordBox.IsEnabled = true;
        PasswordText.IsReadOnly = false;
        PasswordBox.Opacity = PasswordText.Opacity = TotpBox.Opacity =
            PrivateKeyBox.Opacity = KeyPassphraseBox.Opacity = 1;
        GenerateBtn.IsEnabled = true;
        TotpBox.IsEnabled = true;
        PrivateKeyBox.IsReadOnly = false;
        LoadKeyBtn.IsEnabled = true;
        GenerateKeyBtn.IsEnabled = true;
        KeyPassphraseBox.IsEnabled = true;
        // A new record gets back the values the overlay cleared.
        if (_cred.Id == 0 && _canReveal)
        {
            PasswordBox.Password = _cred.Password ?? "";
            TotpBox.Text = _cred.TotpSecret ?? "";
            if (_cred.IsSshKey)
            {
                PrivateKeyBox.Text = _cred.PrivateKey ?? "";
                KeyPassphraseBox.Password = _cred.KeyPassphrase ?? "";
            }
        }
        PasswordKeepHint.Visibility = _writeOnlyPassword ? Visibility.Visible : Visibility.Collapsed;
        PrivateKeyKeepHint.Visibility = _writeOnlyKey ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyNoVaultOverlay()
    {
        PasswordBox.IsEnabled = false;
        PasswordText.IsReadOnly = true;
        PrivateKeyBox.IsReadOnly = true;
        LoadKeyBtn.IsEnabled = false;
        GenerateKeyBtn.IsEnabled = false;
        KeyPassphraseBox.IsEnabled = false;
        PasswordBox.Opacity = PasswordText.Opacity = TotpBox.Opacity =
            PrivateKeyBox.Opacity = KeyPassphraseBox.Opacity = 0.6;
        GenerateBtn.IsEnabled = false;
        TotpBox.IsEnabled = false;
        // Write-only hints do not appear: there is no keep/replace choice to be made.
        PasswordKeepHint.Visibility = Visibility.Collapsed;
        PrivateKeyKeepHint.Visibility = Visibility.Collapsed;
        // An existing record keeps its on-screen values, which are saved only through
        // ApplyNoVaultToResult.
        if (_cred.Id == 0)
        {
            // A new record cannot pick up secrets; whatever is on the screen is mistaken.
            ShowPasswordBtn.IsChecked = false;
            PasswordBox.Password = "";
            PasswordText.Text = "";
            TotpBox.Text = "";
            PrivateKeyBox.Text = "";
            KeyPassphraseBox.Password = "";
        }
    }

    /// <summary>
    /// With no vault the result never keeps typed secrets: each stored secret passes through from
    /// the record unless the user cleared it in the note, and a new record always saves none. The
    /// "keep" flags here mean "drop the stored value", so a cleared secret becomes null with its
    /// protected copy and unavailable flag false.
    /// </summary>
    private void ApplyNoVaultToResult(Credential r)
    {
        bool newRec = _cred.Id == 0;
        bool changed;
        if (_cred.IsSshKey)
        {
            bool keep = newRec || NoVaultPanel.IsCleared(SecretKeyId);
            r.PrivateKey = keep ? null : _cred.PrivateKey;
            r.ProtectedPrivateKey = keep ? null : _cred.ProtectedPrivateKey;
            r.PrivateKeyUnavailable = !keep && _cred.PrivateKeyUnavailable;
            bool keepP = newRec || NoVaultPanel.IsCleared(SecretPassphraseId);
            r.KeyPassphrase = keepP ? null : _cred.KeyPassphrase;
            r.ProtectedKeyPassphrase = keepP ? null : _cred.ProtectedKeyPassphrase;
            r.KeyPassphraseUnavailable = !keepP && _cred.KeyPassphraseUnavailable;
            // Only clearing a stored secret counts as an edit; a new record in note mode saves no
            // secrets, so it reports none edited.
            changed = !newRec && (NoVaultPanel.IsCleared(SecretKeyId) || NoVaultPanel.IsCleared(SecretPassphraseId));
        }
        else
        {
            bool keepPw = newRec || NoVaultPanel.IsCleared(SecretPasswordId);
            r.Password = keepPw ? null : _cred.Password;
            r.ProtectedPassword = keepPw ? null : _cred.ProtectedPassword;
            r.PasswordUnavailable = !keepPw && _cred.PasswordUnavailable;
            bool keepT = newRec || NoVaultPanel.IsCleared(SecretTotpId);
            r.TotpSecret = keepT ? null : _cred.TotpSecret;
            r.ProtectedTotpSecret = keepT ? null : _cred.ProtectedTotpSecret;
            r.TotpUnavailable = !keepT && _cred.TotpUnavailable;
            changed = !newRec && (NoVaultPanel.IsCleared(SecretPasswordId) || NoVaultPanel.IsCleared(SecretTotpId));
        }
        // Overrides the comparison made in Save_Click, which saw the on-screen values rather than
        // what is saved.
        SecretsEdited = changed;
    }

    /// <summary>
    /// Installs the public key on a server. Null hides the command.
    /// </summary>
    public Func<CredentialDialog, string, Task>? InstallKey
    {
        get => _installKey;
        set { _installKey = value; UpdateKeyCommands(); }
    }
    private Func<CredentialDialog, string, Task>? _installKey;
    private bool _installing;

    /// <summary>False on a rule that does not permit key generation, which leaves loading an existing key.</summary>
    public bool ShowGenerate
    {
        get => _showGenerate;
        set { _showGenerate = value; UpdateKeyCommands(); }
    }

    /// <summary>
    /// True while the fields still show this record's stored key pair. Text typed into either
    /// key field that differs from the stored one makes this false.
    /// </summary>
    public bool ShowsStoredKey
    {
        // Public key and private key must both still match the stored record for Install to be
        // enabled; an empty private key box matches only where the stored key is hidden,
        // unreadable or absent.
        get
        {
            if (_cred.Id == 0) return false;
            if (!string.Equals(PublicKeyBox.Text.Trim(), (_cred.PublicKey ?? "").Trim(), StringComparison.Ordinal))
                return false;
            // The stored private key may not be shown at all; what the boxes still hold is it.
            if (PrivateKeyBox.Text.Trim().Length > 0)
                return string.Equals(PrivateKeyBox.Text.Trim(), (_cred.PrivateKey ?? "").Trim(), StringComparison.Ordinal);
            // Example: a write-only key leaves the box empty, so this returns true while the
            // public key is unchanged.
            return _writeOnlyKey || _cred.PrivateKeyUnavailable || string.IsNullOrEmpty(_cred.PrivateKey);
        }
    }

    internal Credential Shown => _cred;

    /// <summary>The name the record saves: the typed one, or the username where the name is blank.</summary>
    public string RecordName
        => NameBox.Text.Trim().Length > 0 ? NameBox.Text.Trim() : TypedUsername;

    /// <summary>
    /// Whether the record holds a private key, one typed into the field or one kept in the
    /// database while its value is not displayed (write-only or not readable).
    /// </summary>
    internal static bool HoldsKey(string typedKey, bool writeOnlyKey, bool privateKeyUnavailable)
        => typedKey.Trim().Length > 0 || writeOnlyKey || privateKeyUnavailable;

    private void UpdateKeyCommands()
    {
        GenerateKeyBtn.Visibility = _showGenerate ? Visibility.Visible : Visibility.Collapsed;
        InstallKeyBtn.Visibility = _installKey != null ? Visibility.Visible : Visibility.Collapsed;
        // Only a saved key can be installed; an unsaved one turns the command on after Save.
        bool validFile = KeyInstallLink.CanInstall(PublicKeyBox.Text);
        bool stored = ShowsStoredKey;
        InstallKeyBtn.IsEnabled = _installKey != null && !_installing && validFile && stored;
        InstallKeyBtn.ToolTip = _installKey == null || !validFile || stored ? null
            : T("Save the record first.");
    }

    private void PublicKeyBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateKeyCommands();
    private void PrivateKeyBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateKeyCommands();

    private void GenerateKey_Click(object sender, RoutedEventArgs e)
    {
        bool held = HoldsKey(PrivateKeyBox.Text, _writeOnlyKey, _cred.PrivateKeyUnavailable);
        var recordName = RecordName;
        var dlg = new SshKeyGenerateDialog(recordName, recordName, held) { Owner = this };
        if (dlg.ShowDialog() != true || dlg.Result is not { } key) return;
        PrivateKeyBox.Text = key.PrivateKeyOpenSsh.Trim();
        PublicKeyBox.Text = key.PublicKeyLine;
        KeyPassphraseBox.Password = "";
        _writeOnlyKey = false;
        PrivateKeyKeepHint.Visibility = Visibility.Collapsed;
    }

    private async void InstallKey_Click(object sender, RoutedEventArgs e)
    {
        // Rechecked here because the fields may have changed after the button was enabled.
        if (_installKey is not { } install || !KeyInstallLink.CanInstall(PublicKeyBox.Text) || !ShowsStoredKey)
            return;
        // Disables the button so a second click cannot start a parallel install.
        _installing = true;
        UpdateKeyCommands();
        try { await install(this, PublicKeyBox.Text.Trim()); }
        catch (Exception ex)
        {
            AppDialog.Show(ex.Message, T("Install on a server"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _installing = false;
            UpdateKeyCommands();
        }
    }

    private void SetKeyWriteOnly()
    {
        _writeOnlyKey = true;
        PrivateKeyBox.Text = "";
        KeyPassphraseBox.Password = "";
        PrivateKeyKeepHint.Visibility = Visibility.Visible;
    }

    private void LoadKey_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = T("Select a private key file"),
            CheckFileExists = true,
            Filter = T("Private keys") + "|id_*;*.pem;*.key;*.ppk|" + T("All files") + "|*.*"
        };
        if (dlg.ShowDialog(this) != true)
            return;
        try
        {
            // Read through the service, the same way key files are read everywhere else.
            var text = KeyFileReader.ReadAllText(dlg.FileName);
            // Only the marker text is tested; a file containing it is accepted without further
            // parsing.
            if (!text.Contains("PRIVATE KEY", StringComparison.Ordinal))
            {
                MessageBox.Show(this, T("That file does not look like an OpenSSH private key."), T("Private key"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            PrivateKeyBox.Text = text.Trim();
            _writeOnlyKey = false;
            PrivateKeyKeepHint.Visibility = Visibility.Collapsed;
            // The companion .pub next to it completes the record, unless a public key is already there.
            var pubPath = dlg.FileName + ".pub";
            var pubInfo = new FileInfo(pubPath);
            // The .pub file is read only if it is at most 16 KiB (16 * 1024 = 16384 bytes),
            // keeping a large or unrelated file out of the box.
            if (string.IsNullOrWhiteSpace(PublicKeyBox.Text) && pubInfo.Exists && pubInfo.Length <= 16 * 1024)
                PublicKeyBox.Text = File.ReadAllText(pubPath).Trim();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, T("Private key"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Asks for a new password: the box is empty and fill means what is typed.</summary>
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

    private string TypedUsername
        => (_cred.IsSshKey ? KeyUsernameBox.Text : UsernameBox.Text).Trim();

    private string? TypedComment
    {
        get
        {
            // A blank comment is a record without one, not a record whose comment is empty.
            var t = (_cred.IsSshKey ? CommentBox.Text : PasswordCommentBox.Text).Trim();
            return t.Length == 0 ? null : t;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TypedUsername))
        {
            AppDialog.Show(T("Username is required."), T("Validation"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Same rule as RecordName.
        var name = string.IsNullOrWhiteSpace(NameBox.Text) ? TypedUsername : NameBox.Text.Trim();
        string? password;
        string? protectedPassword;
        bool passwordUnavailable;
        // The visible box is the current one; the other may be stale until the toggle syncs them.
        var pass = ShowPasswordBtn.IsChecked == true ? PasswordText.Text : PasswordBox.Password;
        // Write-only and left blank: the stored password, its protected copy and unavailable flag
        // all pass through untouched. Typing anything replaces all three.
        if (_writeOnlyPassword && string.IsNullOrEmpty(pass))
        {
            password = _cred.Password;
            protectedPassword = _cred.ProtectedPassword;
            passwordUnavailable = _cred.PasswordUnavailable;
        }
        else
        {
            password = string.IsNullOrEmpty(pass) ? null : pass;
            // An unreadable stored password survives an empty box: its protected copy and
            // unavailable flag stay, so the save does not erase a value the user could never see.
            // A readable one left empty is cleared.
            protectedPassword = string.IsNullOrEmpty(pass) && _cred.PasswordUnavailable
                ? _cred.ProtectedPassword
                : null;
            passwordUnavailable = string.IsNullOrEmpty(pass) && _cred.PasswordUnavailable;
        }
        var totp = TotpBox.Text.Trim();
        string? totpSecret;
        string? protectedTotpSecret;
        bool totpUnavailable;
        if (_writeOnlyTotp && string.IsNullOrEmpty(totp))
        {
            totpSecret = _cred.TotpSecret;
            protectedTotpSecret = _cred.ProtectedTotpSecret;
            totpUnavailable = _cred.TotpUnavailable;
        }
        else if (string.IsNullOrEmpty(totp) && _cred.TotpSecret == null &&
                 !string.IsNullOrEmpty(_cred.ProtectedTotpSecret))
        {
            // Could not be decoded: an empty box is not a request to clear the stored secret.
            totpSecret = null;
            protectedTotpSecret = _cred.ProtectedTotpSecret;
            totpUnavailable = _cred.TotpUnavailable;
        }
        else
        {
            totpSecret = string.IsNullOrEmpty(totp) ? null : totp;
            protectedTotpSecret = null;
            totpUnavailable = string.IsNullOrEmpty(totp) && _cred.TotpUnavailable;
        }
        var rawKey = PrivateKeyBox.Text.Trim();
        var rawPass = KeyPassphraseBox.Password;
        // The stored private key is never shown; unchanged means hands off.
        bool keepKey = _cred.IsSshKey && rawKey.Length == 0
            && (_writeOnlyKey || _cred.PrivateKeyUnavailable);
        // The passphrase is kept only when both the key and passphrase boxes are empty, so a new
        // key never inherits the old key's passphrase.
        bool keepKeyPass = _cred.IsSshKey && rawKey.Length == 0 && rawPass.Length == 0
            && (_writeOnlyKey || _cred.KeyPassphraseUnavailable);
        var result = new Credential
        {
            Id = _cred.Id,
            RowVersion = _cred.RowVersion,
            Uid = _cred.Uid,
            Name = name,
            Kind = _cred.Kind,
            Username = TypedUsername,
            PrivateKey = keepKey ? null : rawKey.Length == 0 ? null : rawKey,
            ProtectedPrivateKey = keepKey ? _cred.ProtectedPrivateKey : null,
            PrivateKeyUnavailable = keepKey,
            KeyPassphrase = keepKeyPass ? null : rawPass.Length == 0 ? null : rawPass,
            ProtectedKeyPassphrase = keepKeyPass ? _cred.ProtectedKeyPassphrase : null,
            KeyPassphraseUnavailable = keepKeyPass,
            PublicKey = string.IsNullOrWhiteSpace(PublicKeyBox.Text) ? null : PublicKeyBox.Text.Trim(),
            Comment = TypedComment,
            Password = password,
            ProtectedPassword = protectedPassword,
            PasswordUnavailable = passwordUnavailable,
            TotpSecret = totpSecret,
            ProtectedTotpSecret = protectedTotpSecret,
            TotpUnavailable = totpUnavailable,
            CreatedBy = (OwnerBox.SelectedItem as OwnerChoice)?.Id ?? _cred.CreatedBy,
            CreatedByName = (OwnerBox.SelectedItem as OwnerChoice)?.Name ?? _cred.CreatedByName,
            // Empty is the built-in folder: a new record is filed under "General", an existing one gets none.
            Group = FolderPick.SelectedPath.Length == 0
                ? (_cred.Id == 0 ? "General" : null) : FolderPick.SelectedPath,
        };
        Result = result;
        // Compares plain values only, so an unreadable secret left as stored (null on both sides)
        // counts as unchanged. A renamed username or comment never counts.
        SecretsEdited = !string.Equals(result.Password, _cred.Password, StringComparison.Ordinal)
            || !string.Equals(result.TotpSecret, _cred.TotpSecret, StringComparison.Ordinal)
            || !string.Equals(result.PrivateKey, _cred.PrivateKey, StringComparison.Ordinal)
            || !string.Equals(result.KeyPassphrase, _cred.KeyPassphrase, StringComparison.Ordinal);
        // Must run after SecretsEdited is set, since in note mode it replaces both the secrets and
        // that flag.
        if (_noVault) ApplyNoVaultToResult(result);
        DialogResult = true;
        Close();
    }

    private void ShowPassword_Checked(object sender, RoutedEventArgs e)
    {
        // Show and hide copy the value across so both boxes hold the same password.
        PasswordText.Text = PasswordBox.Password;
        PasswordBox.Visibility = Visibility.Collapsed;
        PasswordText.Visibility = Visibility.Visible;
    }

    private void ShowPassword_Unchecked(object sender, RoutedEventArgs e)
    {
        PasswordBox.Password = PasswordText.Text;
        PasswordText.Visibility = Visibility.Collapsed;
        PasswordBox.Visibility = Visibility.Visible;
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        // No specific rule is asked for, so the active password rule applies.
        var password = PasswordPolicyService.Generate();
        PasswordBox.Password = password;
        PasswordText.Text = password;
        // Checking fires ShowPassword_Checked, which copies the password over again; it ends up
        // visible so the user sees what was generated.
        ShowPasswordBtn.IsChecked = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private sealed record OwnerChoice(int? Id, string? Name)
    {
        public string Display => string.IsNullOrWhiteSpace(Name) ? T("Unknown") : Name;

        public override string ToString() => Display;
    }
}
