/*
 * Turns the loaded connections, credentials and folder settings into the values the sidebar tree,
 * filter buttons and detail panes bind to, filtered by what the current user may see. Setting
 * SelectedClient or SelectedCredential resets its password reveal, recomputes the derived values
 * and raises change notifications for every dependent property, so a new derived property must
 * also be added to the matching refresh method. Folder colors, owner lists and folder pickers read
 * the shared _db, _settings and _currentUser fields. Typing in the search box rebuilds the tree
 * only after a DispatcherTimer pause, while changing the filter or the connection-marks setting
 * rebuilds at once.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// ClientFilter is compared against these values by IsAllFilter, IsFavoritesFilter and
    /// IsRecentFilter; any other string makes all three false.
    /// </summary>
    public const string FilterAll = "all";
    public const string FilterFavorites = "favorites";
    public const string FilterRecent = "recent";

	/// <summary>
	/// With no database nothing is reloaded. Each tree's load sits in its own try, so a failure
	/// leaves that map as it was and does not stop the other tree from loading.
	/// </summary>
	private void RefreshFolderColors()
	{
		if (_db == null) return;
		try { _folderColors = ViewableFolderColors(_db, FolderTreeKind.Connections, _db.GetFolderColors(FolderTreeKind.Connections)); } catch { }
		try { _credFolderColors = ViewableFolderColors(_db, FolderTreeKind.Credentials, _db.GetFolderColors(FolderTreeKind.Credentials)); } catch { }
	}
    private TerminalManager.Services.DatabaseService _db;
    
	private TerminalManager.Services.AppSettings _settings;
	TerminalManager.Models.Client _selectedClient;
    TerminalManager.Models.AppUser _currentUser;
    bool _revealSelectedPassword;
    Credential _selectedCredential;
    bool _revealSelectedCredentialPassword;
    /// <summary>
    /// Returns the map unchanged when there is no user, the user is an admin, or the database is
    /// IsBraromexCloud. Otherwise it builds a case-insensitive copy that keeps only the folders the
    /// user may see in the "credentials" or "connections" tree.
    /// </summary>
    private Dictionary<string, string> ViewableFolderColors(TerminalManager.Services.DatabaseService db,
        TerminalManager.Models.FolderTreeKind tree, Dictionary<string, string> all)
    {
        if (_currentUser == null || _currentUser.IsAdmin || db.IsBraromexCloud) return all;
        var visible = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (p, color) in all)
        {
            // Visibility is tested on the normalized path, but the original key p is stored.
            // Lookups by the stored path therefore still find their color.
            var f = NormalizeFolderPath(p);
            if (_currentUser.FolderVisible(tree == TerminalManager.Models.FolderTreeKind.Credentials ? "credentials" : "connections", f))
                visible[p] = color;
        }
        return visible;
    }

	/// <summary>
	/// Returns null for an unknown id, so the display properties fall back to showing "ID n".
	/// </summary>
	private Credential CredentialById(int id)
	{
	    return _credentialsById.TryGetValue(id, out var c) ? c : null;
	}

    	public TerminalManager.Services.DatabaseService Db => _db;
	/// <summary>
	/// The private setter raises PropertyChanged on every assignment, even when the value is
	/// unchanged.
	/// </summary>
	public bool IsLoading
	{
	    get => _isLoading;
	    private set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
	}
    /// <summary>
    /// Rows with a PamFavouriteRowId are left out, so the three counts and the Recent/Favorite
    /// lists ignore them. Every read enumerates VisibleClients again.
    /// </summary>
    public IEnumerable<Client> CountedClients =>
        VisibleClients.Where(c => c.PamFavouriteRowId == null);
    public int TotalClientCount => CountedClients.Count();
    public int FavoriteClientCount => CountedClients.Count(c => c.IsFavorite);
    public int RecentClientCount => CountedClients.Count(IsRecent);

    // A connection counts as Recent while its last connect time passes
    // TerminalManager.Models.RecentRule. PAM database rows never count.
    public static bool IsRecent(TerminalManager.Models.Client c)
        => c.Type != "pam-db"
           && TerminalManager.Models.RecentRule.IsRecent(c.LastConnectedAt, DateTime.UtcNow);
    public int OpenableCredentialCount => Credentials.Count;
    /// <summary>
    /// Newest connect first, capped at 10. FavoriteConnections below is also capped at 10 but keeps
    /// VisibleClients order without sorting.
    /// </summary>
    public IReadOnlyList<Client> RecentConnections => CountedClients.Where(IsRecent)
        .OrderByDescending(c => c.LastConnectedAt).Take(10).ToList();
    public IReadOnlyList<Client> FavoriteConnections => CountedClients.Where(c => c.IsFavorite)
        .Take(10).ToList();

    /// <summary>Resolves ids back to the visible clients, in the order given.
    /// Ids that are not visible here are skipped.</summary>
    public List<Client> ResolveVisible(IEnumerable<int> ids)
    {
        // ToDictionary throws if two visible clients share an Id. An id repeated in the input adds
        // the same client twice, e.g. ids [3, 9, 3] with 9 hidden gives [client3, client3].
        var byId = VisibleClients.ToDictionary(c => c.Id);
        var result = new List<Client>();
        foreach (var id in ids)
            if (byId.TryGetValue(id, out var c)) result.Add(c);
        return result;
    }

	/// <summary>
	/// Known folder paths in the user's saved ClientGroupOrder, with unsaved ones after them
	/// alphabetically.
	/// </summary>
	public IEnumerable<string> Groups => InSavedOrder(GetKnownFolderPaths(), _settings.ClientGroupOrder);

    /// <summary>Folder paths the tree renders collapsed.</summary>
	public IReadOnlyCollection<string> CollapsedFolders => _settings.CollapsedGroups;
	public IReadOnlyCollection<string> CollapsedCredentialFolders => _settings.CollapsedCredentialGroups;

	
	/// <summary>
	/// A path found in order sorts by its index there, and a path not found gets int.MaxValue so it
	/// sorts after all saved ones. Those ties are then sorted alphabetically, ignoring case.
	/// Example: order ["b","a"] with paths ["c","a","B2","b"] gives b, a, B2, c. IndexOf uses
	/// ordinal string equality, so "A" in order does not match "a". A null order gives a purely
	/// alphabetical list.
	/// </summary>
	static IEnumerable<string> InSavedOrder(IEnumerable<string> paths, List<string> order)
	{
	    order ??= new List<string>();
	    return paths
	        .OrderBy(key =>
	        {
	            int i = order.IndexOf(key);
	            return i >= 0 ? i : int.MaxValue;
	        })
	        .ThenBy(g => g, StringComparer.OrdinalIgnoreCase);
	}

    public TerminalManager.Services.OwnerListSource OwnersFor(
        bool forCredential, string folder, int rowId)
        => OwnersFor(_db, forCredential, folder, rowId);

    /// <summary>
    /// The checks run in order. When sync is offline it returns no list with the third argument
    /// true, even for an unsaved row. A rowId of 0 returns an empty source. A non-cloud database
    /// computes owners now, synchronously and without cancellation. A cloud database instead gets a
    /// deferred loader that takes the caller's cancellation token.
    /// </summary>
    internal static TerminalManager.Services.OwnerListSource OwnersFor(
        TerminalManager.Services.DatabaseService db, bool forCredential, string folder, int rowId)
	{
	    if (db.Sync?.IsOffline == true)
	        return new TerminalManager.Services.OwnerListSource(null, null, true);
	    if (rowId == 0)
	        return new TerminalManager.Services.OwnerListSource(null, null, false);
	    if (!db.IsBraromexCloud)
	        return new TerminalManager.Services.OwnerListSource(
	            OwnersForSync(db, forCredential, folder, CancellationToken.None), null, false);
	    return new TerminalManager.Services.OwnerListSource(null,
	        ct => OwnersForSync(db, forCredential, folder, ct), false);
	}

	/// <summary>
	/// Filters known folders with CanEditConnection and sorts them alphabetically, ignoring the
	/// saved order.
	/// </summary>
	public IEnumerable<string> EditableConnectionGroups => GetKnownFolderPaths()
	    .Where(CanEditConnection)
	    .OrderBy(g => g, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The paths, saved order and collapsed set are copied with ToList, so later settings changes
    /// do not reach an open picker. Its ViewOnly test is also built now, from the current Clients.
    /// </summary>
    public TerminalManager.Services.FolderPickerSource ConnectionFolderPicker()
        => new(GetKnownFolderPaths().Where(IsConnectionFolderVisible).ToList(),
            _settings.ClientGroupOrder.ToList(), _settings.CollapsedGroups.ToList())
            { ViewOnly = FolderViewOnlyAsker(FolderTreeKind.Connections) };

    /// <summary>The new-credential dialog's folder picker: applies the per-user
    /// credential-folder visibility.</summary>
    public TerminalManager.Services.FolderPickerSource CredentialFolderPicker()
        => new(GetKnownCredentialGroupPaths().Where(IsCredentialFolderVisible).ToList(),
            _settings.CredentialGroupOrder.ToList(), _settings.CollapsedCredentialGroups.ToList())
            { ViewOnly = FolderViewOnlyAsker(FolderTreeKind.Credentials) };

    /// <summary>Whether <paramref name="path"/> (normalized) holds only objects
    /// this user may not edit.</summary>
    public bool FolderViewOnly(FolderTreeKind tree, string path)
        => FolderViewOnlyAsker(tree)(path ?? "");

    /// <summary>
    /// Rights are computed once from each item's (Id, Group, ServerCanEdit) in the chosen tree. The
    /// returned delegate reuses them, so it answers for the list as it was when this method ran.
    /// </summary>
    private Func<string, bool> FolderViewOnlyAsker(FolderTreeKind tree)
	{
	    var rights = tree == FolderTreeKind.Credentials
	        ? TerminalManager.Services.FolderViewOnly.RightsOf(Credentials.Select(c => (c.Id, c.Group, c.ServerCanEdit)))
	        : TerminalManager.Services.FolderViewOnly.RightsOf(Clients.Select(c => (c.Id, c.Group, c.ServerCanEdit)));
	    return folder => FolderViewOnly(tree, folder, rights);
	}

    // On a PAM gateway no tree folder is treated as view-only.
    private Func<string, bool> TreeFolderViewOnlyAsker(FolderTreeKind tree)
	{
	    // A PAM gateway answers false for every folder. Otherwise it gives the same answer as
	    // FolderViewOnlyAsker.
	    if (_db?.IsPamGateway == true) return _ => false;
	    return FolderViewOnlyAsker(tree);
	}

	/// <summary>
	/// Clearing an already empty selection is skipped. Any other assignment, even of the same
	/// client, re-runs the refresh, so reselecting hides a revealed password again.
	/// </summary>
	public Client SelectedClient { get => _selectedClient; set
	
	{
	    if (value == null && _selectedClient == null) return;
	    _selectedClient = value;
	    OnPropertyChanged(nameof(SelectedClient));
	    RefreshSelectedEffectiveCredentials();
	}
	}
    public bool SelectedNeedsMasterPassword { get; private set; }
    public string SelectedJumpHostDisplay
    {
        get
        {
            var jid = _selectedClient?.SshJumpHostId;
            if (!jid.HasValue || jid.Value == 0)
                return LocalizationService.T("Direct");
            var jh = VisibleClients.FirstOrDefault(c => c.Id == jid.Value);
            return jh == null
                ? $"ID {jid.Value}"
                : string.IsNullOrWhiteSpace(jh.Name) ? $"{jh.Host}:{jh.Port}" : jh.Name;
        }
    }
    /// <summary>
    /// True whenever an id is set, including 0.
    /// </summary>
    public bool SelectedUsesJumpHost => _selectedClient?.SshJumpHostId is not null;
    // SSH tunnels, shown like the jump host for a stored connection.
    public string SelectedForwardsDisplay
    {
        get
        {
            var fw = _selectedClient?.Protocol?.SshForwards;
            // Forwards are joined with ", " and give an empty string when there are none.
            return fw is { Count: > 0 } ? string.Join(", ", fw.Select(x => x.ToString())) : "";
        }
    }
    /// <summary>
    /// With no client or protocol the lifted comparison null &gt; 0 is false.
    /// </summary>
    public bool SelectedUsesForwards => _selectedClient?.Protocol?.SshForwards.Count > 0;
    public string SelectedCredentialDisplay
    {
        get
        {
            // No linked credential shows "Manual / none". An unknown or unnamed credential shows
            // "ID n".
            var cid = _selectedClient?.CredentialId;
            if (!cid.HasValue) return LocalizationService.T("Manual / none");
            var cred = CredentialById(cid.Value);
            return cred?.Name is { Length: > 0 } ? cred.Name : $"ID {cid.Value}";
        }
    }
    /// <summary>
    /// These read the username and password captured by the last
    /// RefreshSelectedEffectiveCredentials, not live values.
    /// </summary>
    public bool SelectedHasUsername => SelectedEffectiveUsername.Length > 0;
    public bool SelectedHasPassword => SelectedEffectivePassword.Length > 0;
    /// <summary>
    /// Copying needs both a non-empty password and the right to reveal it for this client.
    /// </summary>
    public bool SelectedCanCopyPassword => SelectedHasPassword && CanRevealSelected;
    public bool SelectedHasSshKey
    {
        get
        {
            if (SelectedClient is null) return false;
            // "Has key" means the connection will authenticate with a key: a
            // key set on the connection, its own mode forced to key, or a linked
            // credential that is a key — the same resolution the connect path
            // uses (Services.EffectiveSshKey). Then the key is shown.
            var c = SelectedClient;
            // Any of these three settings on the connection means key authentication without
            // consulting the linked credential.
            if (!string.IsNullOrWhiteSpace(c.SshPrivateKeyPath) || !string.IsNullOrWhiteSpace(c.SshKey)
                || string.Equals(c.SshAuthMethod, "key", StringComparison.OrdinalIgnoreCase))
                return true;
            return TerminalManager.Services.EffectiveSshKey.For(c, LinkedCredentialFor(c)).FromStore;
        }
    }
    // A key-based connection shows the key, not the password.
	public bool SelectedShowsPassword => SelectedClient is not null && !SelectedHasSshKey;
    public string SelectedSshKeyDisplay
    {
        get
        {
            if (SelectedClient is null) return "";
            // A key taken from a linked SSH-key credential (or stored on the
            // connection) shows its source — the user sees what will actually
            // authenticate, not just a bare "Key authentication".
            var key = TerminalManager.Services.EffectiveSshKey.For(SelectedClient, LinkedCredentialFor(SelectedClient));
            if (key.FromStore)
                return LocalizationService.T("From saved credential \"{0}\"", key.SourceName ?? "");
            var path = SelectedClient.SshPrivateKeyPath;
            if (string.IsNullOrWhiteSpace(path))
                return string.IsNullOrWhiteSpace(SelectedClient.SshKey)
                    ? LocalizationService.T("Key authentication") : LocalizationService.T("Stored in this connection");
            // If GetFileName throws on the stored path, the raw path is shown instead.
            try { return System.IO.Path.GetFileName(path); } catch { return path; }
        }
    }
    private bool CanRevealSelected => _selectedClient is not null && CanRevealPassword(_selectedClient);

    public bool SelectedCredentialIsSshKey => SelectedCredential?.IsSshKey == true;
    /// <summary>
    /// Also true when nothing is selected, because null?.IsSshKey is not true.
    /// </summary>
    public bool SelectedCredentialIsPassword => SelectedCredential?.IsSshKey != true;
    public string SelectedCredentialKeySummary => SelectedCredential?.KeySummary ?? "";
    public bool SelectedCredentialHasCopyableKey => SelectedCredential?.HasCopyableKey ?? false;
	public bool SelectedCredentialHasPublicKey => SelectedCredential?.HasPublicKey ?? false;
	public string SelectedCredentialPublicKey => SelectedCredential?.PublicKey ?? "";
	public bool SelectedCredentialHasComment => SelectedCredential?.HasComment ?? false;
	public string SelectedCredentialComment => SelectedCredential?.Comment ?? "";
    public string SelectedCredentialKindLabel => SelectedCredentialIsSshKey
        ? LocalizationService.T("SSH key") : LocalizationService.T("Credential");
    public string SelectedCredentialGlyph => SelectedCredential?.Glyph ?? Credential.PasswordGlyph;
    public string SelectedPasswordDisplay
    {
        get
        {
            if (!SelectedHasPassword) return "";
            // The mask is always eight dots, whatever the password length.
            return _revealSelectedPassword && CanRevealSelected ? SelectedEffectivePassword : "••••••••";
        }
    }
    public bool RevealSelectedPassword
    {
        // The getter re-checks the reveal right, so losing it hides the password even if the flag
        // is still set. The setter only stores true when the right holds now.
        get => _revealSelectedPassword && CanRevealSelected;
        set
        {
            _revealSelectedPassword = value && CanRevealSelected;
            OnPropertyChanged(nameof(RevealSelectedPassword));
            OnPropertyChanged(nameof(SelectedPasswordDisplay));
        }
    }

    /// <summary>
    /// The reveal flag is cleared first, so every new selection starts masked.
    /// SelectedNeedsMasterPassword is true only when the effective password is unavailable, a vault
    /// is enabled for this database and it is locked. After the values are stored, each dependent
    /// property is raised so bindings re-read them.
    /// </summary>
    private void RefreshSelectedEffectiveCredentials()
    {
        _revealSelectedPassword = false;
        var (username, password) = _selectedClient is null ? ("", "") : GetEffectiveCredentials(_selectedClient);
        SelectedEffectiveUsername = username ?? "";
        SelectedEffectivePassword = password ?? "";
        SelectedNeedsMasterPassword = _selectedClient is not null
                                    && EffectivePasswordUnavailable(_selectedClient)
                                    && _db is not null && VaultService.IsEnabledFor(_db) && !VaultService.IsUnlocked;
        OnPropertyChanged(nameof(SelectedEffectiveUsername));
        OnPropertyChanged(nameof(SelectedEffectivePassword));
        OnPropertyChanged(nameof(SelectedCredentialDisplay));
        OnPropertyChanged(nameof(SelectedJumpHostDisplay));
        OnPropertyChanged(nameof(SelectedUsesJumpHost));
        OnPropertyChanged(nameof(SelectedForwardsDisplay));
        OnPropertyChanged(nameof(SelectedUsesForwards));
        OnPropertyChanged(nameof(SelectedHasUsername));
        OnPropertyChanged(nameof(SelectedHasPassword));
        OnPropertyChanged(nameof(SelectedCanCopyPassword));
        OnPropertyChanged(nameof(SelectedHasSshKey));
        OnPropertyChanged(nameof(SelectedSshKeyDisplay));
        OnPropertyChanged(nameof(SelectedShowsPassword));
        OnPropertyChanged(nameof(SelectedNeedsMasterPassword));
        OnPropertyChanged(nameof(RevealSelectedPassword));
        OnPropertyChanged(nameof(SelectedPasswordDisplay));
    }

    /// <summary>
    /// Works like SelectedClient: clearing an empty selection is skipped, and any other assignment
    /// resets the reveal and re-raises the details.
    /// </summary>
    public Credential SelectedCredential { get => _selectedCredential; set
	
	{
	    if (value == null && _selectedCredential == null) return;
	    _selectedCredential = value;
	    OnPropertyChanged(nameof(SelectedCredential));
	    RefreshSelectedCredentialDetails();
	}
	}
    public string SelectedCredentialUsername => _selectedCredential?.Username ?? "";
    public string SelectedCredentialPassword => _selectedCredential?.Password ?? "";
    /// <summary>
    /// A group that normalizes to empty shows "General (no folder)". Otherwise the raw group text
    /// is shown, not the normalized one.
    /// </summary>
    public string SelectedCredentialGroupDisplay
        => NormalizeFolderPath(_selectedCredential?.Group).Length > 0
            ? _selectedCredential!.Group!
            : LocalizationService.T("General (no folder)");
    /// <summary>
    /// Evaluated on each read, unlike the client's value, which is captured at selection time.
    /// </summary>
    public bool SelectedCredentialNeedsMasterPassword
        => _selectedCredential?.PasswordUnavailable == true
        && _db is not null && VaultService.IsEnabledFor(_db) && !VaultService.IsUnlocked;
    public bool SelectedCredentialHasUsername => SelectedCredentialUsername.Length > 0;
    public bool SelectedCredentialHasPassword => SelectedCredentialPassword.Length > 0;
    public bool SelectedCredentialCanCopyPassword => SelectedCredentialHasPassword
        && _selectedCredential is not null && CanRevealCredentialSecret(_selectedCredential);
    private bool CanRevealSelectedCredential => _selectedCredential is not null
        && CanRevealCredentialSecret(_selectedCredential);
    public string SelectedCredentialPasswordDisplay
    {
        get
        {
            if (!SelectedCredentialHasPassword) return "";
            return _revealSelectedCredentialPassword && CanRevealSelectedCredential
                ? SelectedCredentialPassword : "••••••••";
        }
    }
    public bool RevealSelectedCredentialPassword
    {
        get => _revealSelectedCredentialPassword && CanRevealSelectedCredential;
        set
        {
            _revealSelectedCredentialPassword = value && CanRevealSelectedCredential;
            OnPropertyChanged(nameof(RevealSelectedCredentialPassword));
            OnPropertyChanged(nameof(SelectedCredentialPasswordDisplay));
        }
    }
    /// <summary>
    /// Clears the reveal flag, then raises every credential-detail property. A new property that
    /// depends on SelectedCredential needs a line here or its binding will not update.
    /// </summary>
    private void RefreshSelectedCredentialDetails()
    {
        _revealSelectedCredentialPassword = false;
        OnPropertyChanged(nameof(SelectedCredentialUsername));
        OnPropertyChanged(nameof(SelectedCredentialPassword));
        OnPropertyChanged(nameof(SelectedCredentialGroupDisplay));
        OnPropertyChanged(nameof(SelectedCredentialNeedsMasterPassword));
        OnPropertyChanged(nameof(SelectedCredentialHasUsername));
        OnPropertyChanged(nameof(SelectedCredentialHasPassword));
        OnPropertyChanged(nameof(SelectedCredentialCanCopyPassword));
        OnPropertyChanged(nameof(RevealSelectedCredentialPassword));
        OnPropertyChanged(nameof(SelectedCredentialPasswordDisplay));
        OnPropertyChanged(nameof(SelectedCredentialIsSshKey));
        OnPropertyChanged(nameof(SelectedCredentialIsPassword));
        OnPropertyChanged(nameof(SelectedCredentialKeySummary));
        OnPropertyChanged(nameof(SelectedCredentialHasCopyableKey));
        OnPropertyChanged(nameof(SelectedCredentialHasPublicKey));
        OnPropertyChanged(nameof(SelectedCredentialPublicKey));
        OnPropertyChanged(nameof(SelectedCredentialHasComment));
        OnPropertyChanged(nameof(SelectedCredentialComment));
        OnPropertyChanged(nameof(SelectedCredentialKindLabel));
        OnPropertyChanged(nameof(SelectedCredentialGlyph));
    }
    // ── Search debounce ───────────────────────────────────────────────
    // SearchQuery stays immediate; only the tree rebuild waits for the
    // typing pause.
    private DispatcherTimer? _searchTimer;

    /// <summary>
    /// There is no equality check, so every assignment raises the change and restarts the debounce.
    /// </summary>
    public string SearchQuery { get => _searchQuery; set
	
	{
	    _searchQuery = value;
	    OnPropertyChanged(nameof(SearchQuery));
	    ScheduleSearchRebuild();
	}
	}

    /// <summary>
    /// The timer is created once on the current dispatcher at Input priority. Stop followed by
    /// Start restarts the SearchSettle interval, so the rebuild runs only after typing pauses that
    /// long.
    /// </summary>
    private void ScheduleSearchRebuild()
    {
        _searchTimer ??= new DispatcherTimer(SearchSettle, DispatcherPriority.Input,
            (_, _) => FlushPendingSearch(), Dispatcher.CurrentDispatcher);
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    /// <summary>
    /// Rebuilds only when a rebuild is pending, i.e. the timer is running, and stops the timer so
    /// it fires once. Callers can use it to apply a typed query at once; otherwise it does nothing.
    /// </summary>
    public void FlushPendingSearch()
    {
        if (_searchTimer is { IsEnabled: true })
        {
            _searchTimer.Stop();
            RebuildGroups();
        }
    }

	/// <summary>
	/// Unchanged values are ignored. A real change updates the three filter flags and rebuilds the
	/// tree immediately, with no debounce.
	/// </summary>
	public string ClientFilter { get => _clientFilter; set
	
	{
	    if (_clientFilter == value) return;
	    _clientFilter = value;
	    OnPropertyChanged(nameof(ClientFilter));
	    OnPropertyChanged(nameof(IsAllFilter));
	    OnPropertyChanged(nameof(IsFavoritesFilter));
	    OnPropertyChanged(nameof(IsRecentFilter));
	    RebuildGroups();
	}
	}
	public bool IsAllFilter => ClientFilter == FilterAll;
	public bool IsFavoritesFilter => ClientFilter == FilterFavorites;
	public bool IsRecentFilter => ClientFilter == FilterRecent;
	
	// Writes the sidebar's folder state off the UI thread.
	readonly CoalescingWriter<(DatabaseService Db, string Json)> _folderStateWriter;
	
	bool _drawSavedExpansion;
    bool _drawSavedCredentialExpansion;
	TreeContext _tree;
    /// <summary>
    /// Text for a refused delete of a folder that still holds items.
    /// </summary>
    internal const string FolderNotEmptyMessage = "The folder is not empty. Move or delete the items inside it first.";
	bool _suppressGroupPersist;
	CredentialTreeContext _credTree;
	bool _lastRebuildForcedExpand;
	string _selectedGroupPath = "";
	string _selectedCredentialGroupPath = "";

        /// <summary>
        /// An unchanged value does nothing. The new value is stored even with no database, but both
        /// trees are rebuilt only once a database is loaded.
        /// </summary>
        public void SetShowConnectionMarks(bool show)
        {
            if (ShowConnectionMarks == show) return;
            ShowConnectionMarks = show;
            if (_db == null) return;
            RebuildGroups();
            RebuildCredentialGroups();
        }
}
