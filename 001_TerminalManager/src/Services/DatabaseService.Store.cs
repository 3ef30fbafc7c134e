using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/* The store a DatabaseService works on (local file, PostgreSQL with its offline mirror, the hosted
   cloud database, or the PAM gateway), its state, and the helpers every piece shares. */
public partial class DatabaseService : IDisposable
{
    /// <summary>Schema version written by InitializeDatabase; a lower stored version runs the full migration.</summary>
    private const long SchemaVersion = 15;

    /// <summary>How many times a throttled write of a bulk import is retried on its own thread.</summary>
    private const int BulkWriteRetries = 5;

    /// <summary>Marks a queued layout op's base as "the layout blob seen when the edit was made".</summary>
    private const string PgLayoutBasePrefix = "layout:";

    /// <summary>The base of an unstamped form whose row was stamped meanwhile: matches no stamp, so the replay conflicts.</summary>
    private const string UnknownBase = "\u0001unknown";

    /// <summary>The base of a row that had no stamp when the edit was made: the row must still carry none.</summary>
    private const string NoVersionBase = "\u0001none";

    /// <summary>The app_meta keys of the master-password vault start with this.</summary>
    private const string VaultMetaPrefix = "vault.";

    private const string UserManagementOffline =
        "Users and their rights can only be changed while the database server is reachable.";
    private const string MasterPasswordOffline =
        "The master password can only be set up or changed while the database server is reachable.";
    private const string AiKeysOffline =
        "AI keys can only be changed while the database server is reachable.";
    private const string FolderRightsOffline =
        "Folder credentials can only be changed while the database server is reachable.";
    private const string LastUsedNotRecorded =
        "The database server is not reachable, so this use was not recorded.";
    private const string DetectedOsNotRecorded =
        "The database server is not reachable, so the detected system was not recorded.";
    private const string DeletedHereRefusal =
        "This item was deleted on this computer while offline, so it can no longer be changed.";

    /// <summary>Every statement of this database goes through here.</summary>
    private readonly ISqlExecutor _sql;
    /// <summary>The PostgreSQL server itself when _sql is the failover pair, else null.</summary>
    private readonly ISqlExecutor? _pgPrimary;
    /// <summary>The local SQLite copy of the PostgreSQL data, opened on demand.</summary>
    private DatabaseService? _pgMirrorDb;
    private readonly object _pgMirrorLock = new();
    private OfflineCacheStore? _store;
    private SyncEngine? _sync;
    private readonly BraromexCloudAccountClient? _cloud;
    private readonly long _cloudDbId;
    private readonly string? _cloudOwnerEmail;
    private bool _cloudUserGroupsUnsupported;
    private readonly PamGatewaySession? _pam;
    private PamOnRequestSnapshot _pamOnRequest = PamOnRequestSnapshot.Empty;
    private DateTimeOffset _pamRowsBuiltAt;
    private static IReadOnlySet<Guid>? s_pamFoldsRead;
    private static string? s_pamFolderState;
    private static string? s_pamItemOrder;
    private BraromexCloudCatalog? _catalogCache;
    private readonly object _catalogLock = new();
    /// <summary>The store generation the in-memory catalog was built from.</summary>
    private long _catalogGen;
    private int _cloudInvalidations;
    private Action? _localCatalogChanged;
    private long _perItemRevealGen = -1;
    private bool _perItemRevealVal;
    private readonly object _perItemRevealMemoLock = new();
    /// <summary>Saves queued for the server, by entity and row, until their answer is known.</summary>
    private readonly Dictionary<(string Entity, int Id), (WeakReference<object> Model, string Stamp, string Payload)> _pgQueuedSaves = new();
    /// <summary>The models this session wrote, by entity and row, so a later answer can update their version.</summary>
    private readonly Dictionary<(string Entity, int Id), WeakReference<object>> _ownObjects = new();
    /// <summary>Store ops held back until the transaction of RunAtomically commits.</summary>
    private List<Action>? _deferredQueue;
    private int _bulkWriteDepth;
    private int _bulkWriteThreadId;
    private readonly bool _sealsLegacySecrets;
    /// <summary>The key under which this database's schema counts as verified for the run.</summary>
    private readonly string? _schemaKey;

    /// <summary>
    /// Opens the store the settings choose: the local SQLite file; PostgreSQL with its local
    /// mirror and failover; the hosted cloud database; or the signed-in PAM gateway (read-only).
    /// </summary>
    public DatabaseService(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _sealsLegacySecrets = true;
        if (settings.IsPamGatewayMode)
        {
            _pam = PamGatewaySession.Current
                ?? throw new InvalidOperationException(LocalizationService.T("Sign in to the PAM gateway first."));
            _sql = new PamRefusingSqlExecutor(settings.GetActiveDatabaseDisplayName());
            return;
        }
        if (settings.IsBraromexCloudMode)
        {
            var token = settings.GetBraromexCloudApiToken();
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException(LocalizationService.T("Sign in to the cloud account first."));
            _cloud = new BraromexCloudAccountClient(settings.BraromexCloudPortalUrl, token);
            _cloudDbId = settings.BraromexCloudDatabaseId;
            _cloudOwnerEmail = string.IsNullOrWhiteSpace(settings.BraromexCloudAccountEmail) ? null : settings.BraromexCloudAccountEmail.Trim();
            _sql = new PamRefusingSqlExecutor("bursucloud:" + _cloudDbId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            OfflineIdentity = DatabasePath;
            InitOfflineCloud();
            return;
        }
        if (settings.IsPostgreSqlMode)
        {
            _pgPrimary = new PostgreSqlExecutor(settings.GetPostgreSqlConnectionString() ?? "");
            OfflineIdentity = _pgPrimary.DisplayPath!;
            _store = OfflineCacheStore.For(OfflineIdentity);
            _sync = SyncEngine.For(OfflineIdentity);
            _sql = new FailoverSqlExecutor(_pgPrimary, () => PgMirrorSql(false), () => _sync!);
            InitializeDatabase();
            var primary = _pgPrimary;
            _sync.Attach(() => Task.Run(() => { primary.Scalar("SELECT 1"); }), ReplayPgOpAsync, PullPgAsync);
            // The first flush brings the engine online and fills the mirror (PullPgAsync), so the
            // data stays readable if the server goes away later.
            _sync.RequestFlushSoon();
            return;
        }
        _sql = new LocalSqlExecutor(settings.DatabasePath);
        InitializeDatabase();
    }

    /// <summary>A database on a store the caller built (setup decisions and migration targets): no mirror, no sync.</summary>
    private DatabaseService(ISqlExecutor sql, bool sealsLegacySecrets)
    {
        _sealsLegacySecrets = sealsLegacySecrets;
        _sql = sql;
        InitializeDatabase();
    }

    /// <summary>Opens the configured database for the first-run / switch decision, without sealing legacy passwords and without the offline mirror.</summary>
    internal static DatabaseService OpenForSetupDecision(AppSettings settings)
        => settings.IsPostgreSqlMode
            ? new DatabaseService(new PostgreSqlExecutor(settings.GetPostgreSqlConnectionString() ?? ""), sealsLegacySecrets: false)
            : OpenFileForSetupDecision(settings.DatabasePath);

    /// <summary>Whether the PostgreSQL database of the settings already holds this program's tables. Creates nothing.</summary>
    internal static bool PostgreSqlHoldsCatalogue(AppSettings settings)
    {
        var sql = new PostgreSqlExecutor(settings.GetPostgreSqlConnectionString() ?? "");
        return sql.Scalar(@"
    SELECT 1 FROM information_schema.tables
    WHERE table_schema = current_schema() AND table_name = 'app_meta'
    LIMIT 1") is not null;
    }

    /// <summary>Checks that a migration target can be reached before the user is asked to confirm; opens nothing for good.</summary>
    internal static void ProbeMigrationTarget(AppSettings target)
    {
        if (target.IsPostgreSqlMode)
        {
            new PostgreSqlExecutor(target.GetPostgreSqlConnectionString() ?? "").Scalar("SELECT 1");
            return;
        }
        if (target.IsBraromexCloudMode || target.IsPamGatewayMode)
            throw new InvalidOperationException(LocalizationService.T("Data can only be moved to a database file or a PostgreSQL server."));
        var full = RealProfileGuard.Check(Path.GetFullPath(target.DatabasePath));
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
    }

    /// <summary>Opens a migration target directly on its store, with its schema in place and without any offline mirror.</summary>
    internal static DatabaseService OpenMigrationTarget(AppSettings target)
    {
        ProbeMigrationTarget(target);
        return target.IsPostgreSqlMode
            ? new DatabaseService(new PostgreSqlExecutor(target.GetPostgreSqlConnectionString() ?? ""), sealsLegacySecrets: true)
            : new DatabaseService(target.DatabasePath);
    }

    /// <summary>True when the failure means the cloud account must sign in again (the token was refused).</summary>
    public static bool IsSignInRequired(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
            if (e is BraromexCloudApiException api)
                return api.StatusCode == 401;
        return false;
    }

    /// <summary>The file path or server address of this database, as shown to the user.</summary>
    public string DatabasePath => _sql.DisplayPath ?? "";

    /// <summary>
    /// The identity of the offline store and sync engine of a PostgreSQL or cloud database (its
    /// address, the same identity the vault stamps its key with); null for a local file.
    /// </summary>
    public string? OfflineIdentity { get; }

    /// <summary>True for every store except the local file.</summary>
    public bool IsCloud => _sql.IsCloud;

    /// <summary>True on the hosted cloud database.</summary>
    public bool IsBraromexCloud => _cloud != null;

    /// <summary>True when the signed-in account owns the hosted database it works on.</summary>
    public bool IsBraromexCloudOwner =>
        _cloud != null && string.Equals(CloudCatalog().Access?.Role, "owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>The id of the hosted database, 0 outside cloud mode.</summary>
    public long CloudDatabaseId => _cloudDbId;

    // ---- PostgreSQL routing -------------------------------------------------------------------

    /// <summary>True while the PostgreSQL server is unreachable and reads come from the mirror.</summary>
    private bool PgOffline => _pgPrimary != null && (_sync?.IsOffline ?? false);

    /// <summary>True when the write under way on this thread lands on the mirror rather than the server.</summary>
    private bool PgWriteOnMirror =>
        _pgPrimary != null && _sql is FailoverSqlExecutor f && (f.CurrentWrite?.OnMirror ?? PgOffline);

    /// <summary>True when the write under way moved to the mirror after the server failed mid-write, so it may have reached the server.</summary>
    private bool PgWriteFailedOver =>
        _sql is FailoverSqlExecutor f && (f.CurrentWrite?.FailedOver ?? false);

    /// <summary>Opens the write scope of one save on the failover pair (null elsewhere or when one is open already).</summary>
    private IDisposable? PgWrite() => (_sql as FailoverSqlExecutor)?.BeginWrite();

    /// <summary>Whether this status belongs to the offline store of this database.</summary>
    public bool OwnsSyncStatus(SyncStatus status) =>
        status != null && OfflineIdentity != null && string.Equals(status.Identity, OfflineIdentity, StringComparison.Ordinal);

    // ---- Secrets --------------------------------------------------------------------------------

    /// <summary>True when the database has no master password (vault).</summary>
    public bool HasNoMasterPassword() => GetMetaValue(VaultMetaPrefix + "enabled") != "1";

    /// <summary>True when saved secrets exist in a form other than the master-password one.</summary>
    public bool HasSecretsWithoutMasterPassword() =>
        GetAllSecrets().Any(s => !string.IsNullOrEmpty(s.Blob) && !CryptoService.IsMasterKeyProtected(s.Blob));

    /// <summary>Refuses new secrets that could not be stored now (the vault exists but is locked).</summary>
    public void AssertNewSecretsStorable(IEnumerable<string?> secrets) => AssertSecretsStorable(secrets.ToArray());

    /// <summary>
    /// A secret on a database with a master password is sealed under the master key; while that
    /// key is not loaded a new secret cannot be stored and the save is refused.
    /// </summary>
    private void AssertSecretsStorable(params string?[] secrets)
    {
        if (CryptoService.MasterKeyLoaded) return;
        if (!secrets.Any(s => !string.IsNullOrEmpty(s) && !CryptoService.IsProtected(s))) return;
        if (!HasNoMasterPassword()) throw new SecretNeedsMasterKeyException();
    }

    /// <summary>
    /// Before a secret is sealed, checks that the loaded key still belongs to this database: a
    /// key loaded for a database with a vault must not seal into one without (and the reverse).
    /// </summary>
    private void RecheckVaultBeforeSealing(params string?[] secrets)
    {
        if (!secrets.Any(s => !string.IsNullOrEmpty(s))) return;
        CryptoService.AssertOpKeyFor(!HasNoMasterPassword());
    }

    /// <summary>
    /// The secrets of a local row that differ from what is stored. A column whose stored value
    /// holds the same secret keeps its stored form (handed back through the setter) and is left
    /// out of the result.
    /// </summary>
    private string?[] ChangedLocalSecrets(string table, int id, string uid,
        params (string Column, string Slot, string? Value, Action<string?> KeepStored)[] columns)
    {
        SqlRow? row = null;
        if (id > 0)
            foreach (var r in _sql.Query($"SELECT {string.Join(", ", columns.Select(c => c.Column))} FROM {table} WHERE id=$id", new SqlArg("$id", id)))
            { row = r; break; }
        var changed = new List<string?>();
        foreach (var (column, slot, value, keepStored) in columns)
        {
            var stored = row == null || row.IsNull(column) ? null : row.GetString(column);
            if (stored != null && !string.IsNullOrEmpty(value)
                && CryptoService.TryUnprotectLocal(stored, out var plain) && plain == value)
            {
                keepStored(stored);
                continue;
            }
            if (stored != null && !string.IsNullOrEmpty(value) && SameSecret(stored, value, new SecretRef(slot, uid)))
            {
                keepStored(stored);
                continue;
            }
            changed.Add(value);
        }
        return changed.ToArray();
    }

    /// <summary>
    /// The stored form of one secret column: the kept protected value when it could not be read
    /// here or still holds the same secret; otherwise the plain value sealed under the master key,
    /// or for the current Windows user without one.
    /// </summary>
    private static object? PasswordDbValue(string? plain, string? protectedBlob, bool unavailable, SecretRef secret)
    {
        if (unavailable) return string.IsNullOrEmpty(protectedBlob) ? null : protectedBlob;
        if (string.IsNullOrEmpty(plain)) return null;
        if (CryptoService.IsProtected(plain)) return plain;
        if (!string.IsNullOrEmpty(protectedBlob)
            && ((CryptoService.TryUnprotectLocal(protectedBlob, out var local) && local == plain)
                || (CryptoService.TryUnprotect(protectedBlob, secret, out var opened) && opened == plain))
            && (CryptoService.IsMasterKeyProtected(protectedBlob) || !CryptoService.MasterKeyLoaded))
            return protectedBlob;
        return CryptoService.MasterKeyLoaded
            ? CryptoService.Protect(plain, secret)
            : CryptoService.ProtectForCurrentWindowsUser(plain);
    }

    /// <summary>A legacy plaintext password sealed under the vault key, or for the current Windows user without one.</summary>
    private static string SealLegacyPassword(byte[]? key, string password, SecretRef secret)
        => key != null ? CryptoService.ProtectWith(key, password, secret) : CryptoService.ProtectForCurrentWindowsUser(password);

    /// <summary>The secret as the catalog cache and outbox keep it (sealed), with the plain value never written to disk.</summary>
    private static string? ReadSecret(SqlRow r, string column, SecretRef secret, out string? stored, out bool unavailable)
    {
        stored = r.IsNull(column) ? null : r.GetString(column);
        unavailable = false;
        if (string.IsNullOrEmpty(stored)) return null;
        if (CryptoService.IsMasterKeyProtected(stored))
        {
            if (CryptoService.TryUnprotect(stored, secret, out var plain)) return plain;
            unavailable = true;
            return null;
        }
        if (CryptoService.IsProtected(stored))
        {
            if (CryptoService.TryUnprotectLocal(stored, out var plain)) return plain;
            unavailable = true;
            return null;
        }
        return stored;
    }

    // ---- Rows -----------------------------------------------------------------------------------

    private static Client ReadClient(SqlRow r)
    {
        var uid = StringOrNull(r, "item_uid") ?? "";
        var c = new Client
        {
            Id = r.GetInt32("id"),
            Name = r.GetString("name"),
            Type = r.GetString("type"),
            Host = r.GetString("host"),
            Port = r.GetInt32("port"),
            Username = r.GetString("username"),
            Group = StringOrNull(r, "group_name"),
            Notes = StringOrNull(r, "notes"),
            CredentialId = IntOrNull(r, "credential_id"),
            IsFavorite = !r.IsNull("is_favorite") && r.GetInt32("is_favorite") != 0,
            Tags = StringOrNull(r, "tags"),
            LastConnectedAt = ParseStamp(StringOrNull(r, "last_connected_at")),
            LastConnectedBy = StringOrNull(r, "last_connected_by"),
            SshAuthMethod = StringOrNull(r, "ssh_auth_method"),
            SshPrivateKeyPath = StringOrNull(r, "ssh_private_key_path"),
            SshKeepAliveSeconds = IntOrNull(r, "ssh_keepalive_seconds"),
            SshConnectTimeoutSeconds = IntOrNull(r, "ssh_connect_timeout_seconds"),
            SshJumpHostId = IntOrNull(r, "ssh_jump_host_id"),
            SshIsJumpHost = !r.IsNull("ssh_is_jump_host") && r.GetInt32("ssh_is_jump_host") != 0,
            TerminalRightClickMode = StringOrNull(r, "terminal_right_click_mode"),
            LinkAgentId = StringOrNull(r, "link_agent_id"),
            Rdp = DeserializeOrNew<RdpOptions>(StringOrNull(r, "rdp_options")),
            Protocol = DeserializeOrNew<ProtocolOptions>(StringOrNull(r, "protocol_options")),
            Uid = uid,
            CreatedBy = IntOrNull(r, "created_by"),
            CreatedByName = StringOrNull(r, "created_by_label"),
            RowVersion = StringOrNull(r, "updated_at"),
            Os = StringOrNull(r, "os"),
            OsManual = !r.IsNull("os_manual") && r.GetInt32("os_manual") != 0,
            Icon = StringOrNull(r, "icon"),
            IconColor = StringOrNull(r, "icon_color"),
        };
        c.Password = ReadSecret(r, "password", new SecretRef("clients", uid), out var pw, out var pwOut);
        c.ProtectedPassword = pw; c.PasswordUnavailable = pwOut;
        c.SshKeyPassphrase = ReadSecret(r, "ssh_key_passphrase", new SecretRef("clients#keypass", uid), out var kp, out var kpOut);
        c.ProtectedKeyPassphrase = kp; c.KeyPassphraseUnavailable = kpOut;
        c.SshKey = ReadSecret(r, "ssh_key", new SecretRef("clients#sshkey", uid), out var key, out var keyOut);
        c.ProtectedSshKey = key; c.SshKeyUnavailable = keyOut;
        c.MarksEdited = false;
        return c;
    }

    private static DateTime? ParseStamp(string? s) =>
        DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;

    private static Credential ReadCredential(SqlRow r)
    {
        var uid = StringOrNull(r, "item_uid") ?? "";
        var c = new Credential
        {
            Id = r.GetInt32("id"),
            Name = r.GetString("name"),
            Username = r.GetString("username"),
            Group = StringOrNull(r, "group_name"),
            Uid = uid,
            Kind = CredentialKinds.Parse(StringOrNull(r, "kind")),
            PublicKey = StringOrNull(r, "public_key"),
            Comment = StringOrNull(r, "comment"),
            CreatedBy = IntOrNull(r, "created_by"),
            CreatedByName = StringOrNull(r, "created_by_label"),
            RowVersion = StringOrNull(r, "updated_at"),
        };
        c.Password = ReadSecret(r, "password", new SecretRef("credentials", uid), out var pw, out var pwOut);
        c.ProtectedPassword = pw; c.PasswordUnavailable = pwOut;
        c.TotpSecret = ReadSecret(r, "totp_secret", new SecretRef("credentials#totp", uid), out var totp, out var totpOut);
        c.ProtectedTotpSecret = totp; c.TotpUnavailable = totpOut;
        c.PrivateKey = ReadSecret(r, "private_key", new SecretRef("credentials#privkey", uid), out var key, out var keyOut);
        c.ProtectedPrivateKey = key; c.PrivateKeyUnavailable = keyOut;
        c.KeyPassphrase = ReadSecret(r, "key_passphrase", new SecretRef("credentials#keypass", uid), out var kp, out var kpOut);
        c.ProtectedKeyPassphrase = kp; c.KeyPassphraseUnavailable = kpOut;
        return c;
    }

    /// <summary>The bound values of a credential row's columns, with each secret sealed under its own slot.</summary>
    private static SqlArg[] CredentialArgs(Credential c) =>
    [
        new("$name", c.Name), new("$username", c.Username ?? ""),
        new("$password", PasswordDbValue(c.Password, c.ProtectedPassword, c.PasswordUnavailable, new("credentials", c.Uid))),
        new("$group", string.IsNullOrWhiteSpace(c.Group) ? null : c.Group),
        new("$totp", PasswordDbValue(c.TotpSecret, c.ProtectedTotpSecret, c.TotpUnavailable, new("credentials#totp", c.Uid))),
        new("$kind", CredentialKinds.ToStorage(c.Kind)),
        new("$privateKey", PasswordDbValue(c.PrivateKey, c.ProtectedPrivateKey, c.PrivateKeyUnavailable, new("credentials#privkey", c.Uid))),
        new("$keyPass", PasswordDbValue(c.KeyPassphrase, c.ProtectedKeyPassphrase, c.KeyPassphraseUnavailable, new("credentials#keypass", c.Uid))),
        new("$publicKey", string.IsNullOrWhiteSpace(c.PublicKey) ? null : c.PublicKey),
        new("$comment", string.IsNullOrWhiteSpace(c.Comment) ? null : c.Comment),
        new("$itemUid", c.Uid),
    ];

    private const string CredentialColumns =
        "id, name, username, password, group_name, totp_secret, kind, private_key, key_passphrase, public_key, comment, item_uid, created_by, created_by_label, updated_at";

    // ---- Credentials ----------------------------------------------------------------------------

    public List<Credential> GetAllCredentials()
    {
        if (_pam != null) return new List<Credential>();
        if (_cloud != null)
        {
            var canReveal = CloudCanReveal();
            var cat = CloudCatalog();
            return (cat.Credentials ?? new List<BraromexCloudCredentialDto>())
                .Select(d =>
                {
                    var c = CloudToCredential(d, canReveal);
                    c.ServerCanEdit = cat.EditRightOf(d.Id, d.CanEdit);
                    return c;
                })
                .ToList();
        }
        return _sql.Query($"SELECT {CredentialColumns} FROM credentials ORDER BY group_name, name")
            .Select(ReadCredential).ToList();
    }

    public void InsertCredential(Credential c)
    {
        using var _ = PgWrite();
        RecheckVaultBeforeSealing(c.Password, c.TotpSecret, c.PrivateKey, c.KeyPassphrase);
        AssertSecretsStorable(c.Password, c.TotpSecret, c.PrivateKey, c.KeyPassphrase);
        if (string.IsNullOrEmpty(c.Uid)) c.Uid = NewItemUid();
        if (_cloud is not null) { CloudInsertCredential(c); return; }
        var rv = DateTime.UtcNow.ToString("O");
        c.Id = Convert.ToInt32(_sql.Scalar(@"
    INSERT INTO credentials (name, username, password, group_name, totp_secret, kind, private_key,
                             key_passphrase, public_key, comment, item_uid, created_by, created_by_label, updated_at)
    VALUES ($name,$username,$password,$group,$totp,$kind,$privateKey,
            $keyPass,$publicKey,$comment,$itemUid,$createdBy,$createdByLabel,$rowVersion)
    RETURNING id",
            CredentialArgs(c).Concat(OwnerArgs(c.CreatedBy, c.CreatedByName, isInsert: true))
                .Append(new SqlArg("$rowVersion", rv)).ToArray())!, System.Globalization.CultureInfo.InvariantCulture);
        c.RowVersion = rv;
        PgQueueCreate("cred", "credentials", c, id => c.Id = id, c.Id);
    }

    public void UpdateCredential(Credential c, bool secretsEdited = true)
    {
        using var attempt = PgWrite();
        c.Id = PgRealId("cred", c.Id);
        if (_cloud != null)
        {
            var stored = CachedCredDto(c.Id);
            if (secretsEdited) RecheckVaultBeforeSealing(c.Password, c.TotpSecret, c.PrivateKey, c.KeyPassphrase);
            if (!CryptoService.MasterKeyLoaded && secretsEdited)
                AssertSecretsStorable(
                    UnchangedToNull(c.Password, stored?.PasswordState != "plain" ? null : stored!.Password),
                    UnchangedToNull(c.TotpSecret, PlainOrNull(stored?.TotpSecret)),
                    UnchangedToNull(c.PrivateKey, PlainOrNull(stored?.PrivateKey)),
                    UnchangedToNull(c.KeyPassphrase, PlainOrNull(stored?.KeyPassphrase)));
        }
        else if (!CryptoService.MasterKeyLoaded && secretsEdited)
            AssertSecretsStorable(ChangedLocalSecrets("credentials", c.Id, c.Uid,
                ("password", "credentials", c.Password, v => c.ProtectedPassword = v),
                ("totp_secret", "credentials#totp", c.TotpSecret, v => c.ProtectedTotpSecret = v),
                ("private_key", "credentials#privkey", c.PrivateKey, v => c.ProtectedPrivateKey = v),
                ("key_passphrase", "credentials#keypass", c.KeyPassphrase, v => c.ProtectedKeyPassphrase = v)));
        else if (secretsEdited)
            RecheckVaultBeforeSealing(c.Password, c.TotpSecret, c.PrivateKey, c.KeyPassphrase);
        c.Uid = StoredUid("credentials", c.Id, c.Uid);
        if (_cloud != null) { CloudUpdateCredential(c); return; }

        var now = DateTime.UtcNow.ToString("O");
        var formBase = PgQueuedBase("credentials", c.Id, c.RowVersion);
        var onlineBase = PgOnlineFormBase("credentials", c.Id, c.RowVersion);
        var args = CredentialArgs(c)
            .Concat(OwnerArgs(c.CreatedBy, c.CreatedByName, isInsert: false))
            .Append(new SqlArg("$id", c.Id)).Append(new SqlArg("$rowVersion", now))
            .Append(new SqlArg("$baseVersion", BaseRowVersion ?? onlineBase)).ToArray();
        const string update = """
                UPDATE credentials SET name=$name, username=$username, password=$password, group_name=$group,
                totp_secret=$totp, kind=$kind, private_key=$privateKey, key_passphrase=$keyPass,
                public_key=$publicKey, comment=$comment, created_by=$createdBy, created_by_label=$createdByLabel,
                updated_at=$rowVersion
            WHERE id=$id AND (CAST($baseVersion AS TEXT) IS NULL OR updated_at IS NULL OR updated_at=$baseVersion)
            """;
        var n = _sql.Execute(update, args);
        string? takenAt = null;
        if (n == 0 && BaseRowVersion != null)
            takenAt = VersionIfRowAlreadyAsWritten("credentials", c.Id, update, args, CredentialSecretColumns(c.Uid))
                      ?? throw new SyncConflictException(CurrentRowVersion("credentials", c.Id),
                          !RowExists("credentials", c.Id));
        var cutSavedOnMirror = n == 0 && onlineBase != null && PgCutSaveTakenByTheMirror(update, args);
        if (n == 0 && onlineBase != null && !cutSavedOnMirror) throw ChangedWhileOpen();
        c.RowVersion = takenAt ?? now;
        if (PgWriteOnMirror || cutSavedOnMirror)
            PgQueueUpdate("cred", c.Id, JsonSerializer.Serialize(SealedForOutbox(c)), formBase, cutSavedOnMirror, c);
        else PgMirrorFollowsOnlineWrite();
    }

    public void DeleteCredential(int id)
    {
        using var attempt = PgWrite();
        id = PgRealId("cred", id);
        if (_cloud != null) { CloudDeleteCredential(id); return; }
        var baseAt = PgQueuedDeleteBase("credentials", id);
        RunAtomically(() =>
        {
            // Connections and folders that used the credential keep working without it.
            _sql.Execute("UPDATE clients SET credential_id=NULL WHERE credential_id=$id", new SqlArg("$id", id));
            _sql.Execute("UPDATE folders SET credential_id=NULL WHERE credential_id=$id", new SqlArg("$id", id));
            if (_sql.Execute("DELETE FROM credentials WHERE id=$id AND (CAST($baseVersion AS TEXT) IS NULL OR updated_at IS NULL OR updated_at=$baseVersion)",
                    new SqlArg("$id", id), new SqlArg("$baseVersion", BaseRowVersion)) == 0
                && BaseRowVersion != null && RowExists("credentials", id))
                throw new SyncConflictException(CurrentRowVersion("credentials", id), false);
        });
        PgQueueDelete("cred", id, baseAt);
    }

    // ---- Folders --------------------------------------------------------------------------------

    /// <summary>Every connection folder path: the stored folders and the groups connections use.</summary>
    public List<string> GetAllFolderPaths()
    {
        if (_pam != null) return PamFolderPaths();
        if (_cloud != null)
            return (CloudCatalog().ConnFolders ?? new List<string>())
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        return _sql.Query("SELECT path FROM folders ORDER BY path").Select(r => r.GetString("path")).ToList();
    }

    /// <summary>The credential set on each connection folder, by folder path.</summary>
    public Dictionary<string, int> GetFolderCredentials()
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (_pam != null) return result;
        if (_cloud != null)
        {
            foreach (var fc in CloudCatalog().FolderCredentials ?? new List<BraromexCloudFolderCredential>())
                result[fc.Path] = fc.CredentialId;
            return result;
        }
        foreach (var r in _sql.Query("SELECT path, credential_id FROM folders WHERE credential_id IS NOT NULL"))
            result[r.GetString("path")] = r.GetInt32("credential_id");
        return result;
    }

    /// <summary>Whether a stored group path is the folder itself or lies below it (ignoring case).</summary>
    private static bool PathReachesFolder(string stored, string norm)
    {
        var match = new FolderPathMatch { Normalized = norm };
        return IsAtOrUnderFolder(stored, ref match);
    }

    /// <summary>Replaces the row with the same id (or adds it), keeping the list's order.</summary>
    private static List<T> ReplaceRow<T>(List<T>? rows, T row)
    {
        var list = rows == null ? new List<T>() : new List<T>(rows);
        var id = RowIdOf(row);
        var i = list.FindIndex(r => RowIdOf(r) == id);
        if (i >= 0) list[i] = row; else list.Add(row);
        return list;
    }

    private static int RowIdOf(object? row) => row switch
    {
        BraromexCloudConnectionDto d => d.Id,
        BraromexCloudCredentialDto d => d.Id,
        BraromexCloudSnippetDto d => d.Id,
        _ => throw new ArgumentException("Unknown row type", nameof(row)),
    };

    /// <summary>A log line for a refused owner listing, without secrets.</summary>
    private static string OwnerListFailureLine(Exception ex) =>
        ex is BraromexCloudApiException api
            ? $"owner candidates refused: HTTP {api.StatusCode} {api.Message}"
            : "owner candidates failed: " + ex.GetType().Name + ": " + ex.Message;

    /// <summary>
    /// Closes what this instance opened for itself: the local mirror of a PostgreSQL database.
    /// Statements open and close their own connections, so nothing else is held.
    /// </summary>
    public void Dispose()
    {
        DatabaseService? mirror;
        lock (_pgMirrorLock)
        {
            mirror = _pgMirrorDb;
            _pgMirrorDb = null;
        }
        mirror?.Dispose();
    }

    /// <summary>Runs an async call to completion on the calling (non-UI) thread; <paramref name="what"/> names it in the log.</summary>
    private static T RunSync<T>(Func<Task<T>> call, string? what = null)
    {
        try
        {
            return Task.Run(call).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (what != null && ex is not OperationCanceledException)
        {
            AppLog.Write("sync", what + " failed: " + ex.GetType().Name + ": " + ex.Message);
            throw;
        }
    }

    private static void RunSync(Func<Task> call, string? what = null)
        => RunSync<object?>(async () => { await call().ConfigureAwait(false); return null; }, what);
}
