using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.ViewModels;

public partial class MainViewModel : INotifyPropertyChanged
{
    /// <summary>Deletes a folder. A folder that still holds connections or
    /// sub-folders is refused. What remains under the path (credential links,
    /// registered sub-paths, colors) moves up to the folder's parent.</summary>
    public void DeleteFolder(string folderPath)
    {
        var path = NormalizeFolderPath(folderPath);
        if (path.Length == 0) throw new ArgumentException("Folder name is required.", nameof(folderPath));
        if (!CanEditConnection(path)) throw new UnauthorizedAccessException("You don't have permission to delete this folder.");

        // A folder with anything in it is refused outright.
        if (CountClientsInFolder(path) > 0 || CountChildFolders(path) > 0)
            throw new InvalidOperationException(FolderNotEmptyMessage);

        // Every connection under the folder is checked for secret escalation before anything is
        // written, so a refusal leaves the database and the in-memory state untouched.
        foreach (var conn in Clients.Where(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), path)))
        {
            var destination = RemoveFolderSegment(NormalizeFolderPath(conn.Group), path);
            if (WouldEscalateConnectionSecrets(conn, conn.Group, destination))
                throw new UnauthorizedAccessException(
                    "Deleting this folder would give you access to passwords you are not allowed to reveal.");
        }

        // Push pending folder state to the database before the delete re-reads it.
        FlushFolderState(TimeSpan.FromSeconds(30));

        // The server may do the whole delete in one call; then only a reload is left.
        if (_db.TryDeleteFolderOnServer("conn", path))
        {
            // The server has already changed folders, order and connections, so all three are
            // re-read. The selection is cleared because it may point at a connection that moved.
            LoadFolderStateFromDb();
            LoadItemOrderFromDb();
            SelectedClient = null;
            LoadClients();
            return;
        }

        try
        {
        // One transaction for all the writes of the delete.
        _db.RunAtomically(() =>
        {
        // Every client under the folder moves up to the folder's own parent.
        foreach (var conn in Clients.Where(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), path)).ToList())
        {
            // The old group is captured before reassignment because the guard compares the
            // connection's previous folder with its new one.
            var oldGroup = conn.Group;
            var newGroup = RemoveFolderSegment(NormalizeFolderPath(conn.Group), path);
            // An empty path means the root, which is stored as a null group rather than an empty
            // string.
            conn.Group = string.IsNullOrEmpty(newGroup) ? null : newGroup;
            // This throws inside the transaction, so one refused connection rolls back every move
            // already made in this delete.
            GuardSecretEscalationFrom(conn, oldGroup);
            _db.Update(conn);
        }

        RemapFolderSettings(existing =>
            IsSameOrDescendant(existing, path) ? RemoveFolderSegment(existing, path) : existing);

        // Credential links: each credential under the folder moves up one level.
        var credentialMoves = _db.GetFolderCredentials()
            .Where(kv => IsSameOrDescendant(kv.Key, path) && !string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase))
            .Select(kv => (Path: RemoveFolderSegment(kv.Key, path), CredentialId: kv.Value))
            .Where(x => x.Path.Length > 0)
            .ToList();

        // Colors are collected before the registry is rewritten, while the old descendant paths
        // still exist to be read.
        var movedColors = MovedFolderColors(FolderTreeKind.Connections,
            p => IsSameOrDescendant(p, path) && !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)
                ? RemoveFolderSegment(p, path) : null);

        // Folder registry: delete this folder and its descendants, then register
        // their paths as they read without the deleted folder.
        var foldersToDelete = _db.GetAllFolderPaths()
            .Where(p => IsSameOrDescendant(p, path))
            .ToList();
        // These new paths are computed from the list read above, before any deletion runs. Reading
        // the registry after the deletes would lose the descendants.
        var parentsToRegister = foldersToDelete
            .Select(p => RemoveFolderSegment(p, path))
            .Where(np => np.Length > 0)
            .ToList();

        // Deletes run before the re-registrations, because a re-registered path can equal one
        // being deleted. Reversing the order would register it and then remove it again.
        foreach (var deletedPath in foldersToDelete)
            _db.DeleteFolderPath(deletedPath);
        foreach (var parent in parentsToRegister)
            _db.AddFolderPathUnchecked(parent);

        // The folder itself is excluded from these moves above. A link whose new path would be
        // empty, that is the root, is dropped instead of being written.
        foreach (var (dir, credentialId) in credentialMoves)
            _db.SetFolderCredential(dir, credentialId);

        foreach (var (p, color) in movedColors)
            _db.SetFolderColor(FolderTreeKind.Connections, p, color);
        });
        }
        catch
        {
            // The transaction rolled back; reload so the local state matches the database.
            ReloadAfterFailedCascade();
            // The exception is rethrown after the reload, so the caller still sees the failure and
            // nothing below runs.
            throw;
        }

        // This runs only after the transaction has committed. A failure rethrows above and never
        // reaches it.
        SaveFolderState();

        // The selection is cleared only if it sat under the deleted folder. Any other selection
        // survives the reload.
        if (SelectedClient != null
            && IsSameOrDescendant(NormalizeFolderPath(SelectedClient.Group), path))
            SelectedClient = null;

        LoadClients();

    }

    /// <summary>
    /// Creates <paramref name="clients"/>, each with its own insert, after
    /// checking that every target folder may be edited.
    /// </summary>
    public void Import(IEnumerable<Client> clients)
    {
        // The input is materialized once so that the permission pass and the insert pass see the
        // same items. Every folder is checked before the first insert, so a refusal writes
        // nothing.
        var list = clients.ToList();
        foreach (var client in list)
        {
            if (!CanEditConnection(client.Group))
                throw new UnauthorizedAccessException("You don't have permission to modify this connection folder.");
        }
        foreach (var client in list)
            _db.Insert(client);
        LoadClients();
    }

    /// <summary>
    /// Applies an <paramref name="import"/> — folders, credentials, the
    /// connections tying them together, snippets and colors — and reloads.
    /// </summary>
    public ImportOutcome Import(ImportService.ImportResult import)
    {
        var outcome = ImportData(import);
        ReloadAfterImport();
        return outcome;
    }

    public void ReloadAfterImport()
    {
        LoadCredentials();
        LoadClients();
    }

    /// <summary>Imports without the trailing reload.</summary>
    public ImportOutcome ImportData(ImportService.ImportResult import, IProgress<ImportProgress>? progress = null)
    {
        // Permissions and path rules are checked before the bulk write opens, so a refused import
        // writes nothing at all.
        EnsureCanImport(import);
        FolderNameRules.AssertImportPaths(import.ClientFolders
            .Concat(import.CredentialFolders)
            .Concat(import.FolderCredentialKeys.Keys)
            .Concat(import.Credentials.Select(c => c.Credential.Group))
            .Concat(import.Clients.Select(c => c.Client.Group)));
        using var bulk = _db.BeginBulkWrite();

        // Without a master key and without a master password, the incoming
        // secrets are held back and returned for saving later. Without a
        // master key but with a master password, the import is refused when
        // a new secret could not be stored.
        List<Models.Credential>? preExisting = null;
        List<HeldSecret> held = new();
        // This path applies when the vault has no key and no master password: secrets are stripped
        // from the rows here and returned to the caller instead of being stored.
        if (!CryptoService.MasterKeyLoaded && _db.HasNoMasterPassword())
        {
            preExisting = _db.GetAllCredentials();
            held = HoldBackSecrets(import, preExisting);
        }
        else if (!CryptoService.MasterKeyLoaded)
        {
            // This path applies when the vault is locked but protected. Only credentials that
            // would actually be inserted count as new, because matched ones reuse an existing row.
            preExisting = _db.GetAllCredentials();
            var fresh = new List<string?>();
            foreach (var entry in import.Credentials)
                if (!preExisting.Any(c => CredentialMatches(c, entry.Credential)))
                {
                    fresh.Add(entry.Credential.Password);
                    fresh.Add(entry.Credential.TotpSecret);
                    fresh.Add(entry.Credential.PrivateKey);
                    fresh.Add(entry.Credential.KeyPassphrase);
                }
            // A connection linked to an imported credential does not keep its
            // own password, so that password is not checked.
            var linked = new HashSet<string?>(
                import.Credentials.Select(c => c.Key).Where(k => k != null), StringComparer.OrdinalIgnoreCase);
            foreach (var c in import.Clients)
            {
                // This mirrors the linking rule in HoldBackSecrets, so both paths treat the same
                // passwords as the connection's own.
                if (c.CredentialKey == null || !linked.Contains(c.CredentialKey)) fresh.Add(c.Client.Password);
                fresh.Add(c.Client.SshKey);
                fresh.Add(c.Client.SshKeyPassphrase);
            }
            _db.AssertNewSecretsStorable(fresh);
        }

        ImportOutcome? imported = null;
        var written = new WrittenRows();
        // Only transactional where the database supports it.
        if (_db.SupportsTransactions)
            _db.RunInTransaction(() => imported = ImportCore(import, preExisting, progress, written, PasswordBeforeHoldBack(held)));
        else
        {
            // Without a transaction, this wrapping applies only when at least one row was written.
            // A failure before any write propagates unchanged.
            try { imported = ImportCore(import, preExisting, progress, written, PasswordBeforeHoldBack(held)); }
            catch (Exception ex) when (written.Count > 0)
            {
                // No transaction to roll back: whatever was written before the
                // failure is committed. Say how much.
                throw new InvalidOperationException(Localization.LocalizationService.P(
                        "The import stopped after {0} of {1} item: {2}|The import stopped after {0} of {1} items: {2}",
                        import.Credentials.Count + import.Clients.Count,
                        written.Count, import.Credentials.Count + import.Clients.Count, ex.Message), ex);
            }
        }
        // A transaction that completes always sets imported. This guard catches the delegate not
        // having run.
        var outcome = imported ?? throw new InvalidOperationException("Import produced no result.");
        // When nothing was held, the outcome passes through unchanged. Otherwise the held values
        // travel with it so SaveSkippedSecrets can write them later.
        return held.Count == 0 ? outcome : outcome with
        {
            Skipped = Count(held), Held = held,
        };
    }

    /// <summary>Takes the secrets off every incoming credential that will be
    /// inserted and off every incoming connection, keeping each one so that
    /// <see cref="SaveSkippedSecrets"/> can store it once a key is present.
    /// A connection linked to an imported credential keeps its password.</summary>
    private static List<HeldSecret> HoldBackSecrets(ImportService.ImportResult import,
        List<Models.Credential> preExisting)
    {
        var held = new List<HeldSecret>();
        // Every credential that already exists here, plus those this import
        // will insert: an incoming row matching one of them is not held.
        var available = new List<Models.Credential>(preExisting);
        var cameWith = new Dictionary<Models.Credential, string?>(ReferenceEqualityComparer.Instance);
        foreach (var entry in import.Credentials)
        {
            var c = entry.Credential;
            // An incoming row that matches an existing or earlier-inserted credential will be
            // reused rather than inserted, so its secrets are never stored and are not held.
            if (available.Any(e => CredentialMatches(e, c))) continue;
            cameWith[c] = c.Password;
            available.Add(c);
            // Each HoldBack records the value in held and returns what is left on the row. The row
            // object itself is kept in the entry, which lets the value be written back after
            // insertion gives it an Id.
            c.Password = HoldBack(held, c, nameof(c.Password), c.Password);
            c.TotpSecret = HoldBack(held, c, nameof(c.TotpSecret), c.TotpSecret);
            c.PrivateKey = HoldBack(held, c, nameof(c.PrivateKey), c.PrivateKey);
            c.KeyPassphrase = HoldBack(held, c, nameof(c.KeyPassphrase), c.KeyPassphrase);
        }
        // A connection linked to an imported credential takes its password
        // from it; every other connection's own password is held.
        var linked = new HashSet<string?>(
            import.Credentials.Select(c => c.Key).Where(k => k != null),
            StringComparer.OrdinalIgnoreCase);
        foreach (var entry in import.Clients)
        {
            var c = entry.Client;
            // A linked connection's password is nulled by ImportCore anyway, so holding it would
            // only produce a value that is never saved.
            if (entry.CredentialKey == null || !linked.Contains(entry.CredentialKey))
                c.Password = HoldBack(held, c, nameof(c.Password), c.Password);
            c.SshKey = HoldBack(held, c, nameof(c.SshKey), c.SshKey);
            c.SshKeyPassphrase = HoldBack(held, c, nameof(c.SshKeyPassphrase), c.SshKeyPassphrase);
        }
        return held;
    }

    /// <summary>The password each imported credential arrived with, keyed by
    /// the row itself; rows without a held password read their current one.</summary>
    private static Func<Models.Credential, string?>? PasswordBeforeHoldBack(
        IReadOnlyList<HeldSecret> held)
    {
        // Keys are compared by reference: two distinct imported rows with equal fields must still
        // map to their own original passwords.
        var map = new Dictionary<Models.Credential, string?>(ReferenceEqualityComparer.Instance);
        foreach (var h in held)
            if (h.Row is Models.Credential c && h.Field == nameof(Models.Credential.Password))
                map[c] = h.Value;
        // Credentials without a held password, including pre-existing rows, fall back to their
        // current Password, so matching still compares like with like.
        return c => map.TryGetValue(c, out var v) ? v : c.Password;
    }

    /// <summary>
    /// Client and credential field names are counted together. For example, one held SshKey and one
    /// held PrivateKey both land in the key total of 2.
    /// </summary>
    private static SkippedSecrets Count(IReadOnlyList<HeldSecret> held)
        => new(held.Count(h => h.Field == nameof(Models.Credential.Password)),
            held.Count(h => h.Field == nameof(Models.Credential.TotpSecret)),
            held.Count(h => h.Field is "SshKey" or "PrivateKey"),
            held.Count(h => h.Field is "SshKeyPassphrase" or "KeyPassphrase"));

    /// <summary>Writes <paramref name="outcome"/>'s held secrets down once a
    /// key is present to store them under. Returns how many were saved; 0
    /// when there are none. Throws while the vault is locked.</summary>
    public int SaveSkippedSecrets(ImportOutcome outcome)
    {
        if (outcome.Held.Count == 0)
            return 0;
        if (!CryptoService.MasterKeyLoaded)
            throw new InvalidOperationException(
                "This password can't be saved while the vault is locked — it would be stored in a form only this computer can read. Unlock the vault (enter your master password) and save again.");
        int saved = 0;
        // The rows the import inserted are found again by Id, read back and
        // updated with their held values.
        var creds = outcome.Held.Where(h => h.Row is Models.Credential c && c.Id > 0)
            .GroupBy(h => ((Models.Credential)h.Row).Id).ToList();
        var clients = outcome.Held.Where(h => h.Row is Models.Client c && c.Id > 0)
            .GroupBy(h => ((Models.Client)h.Row).Id).ToList();
        // Each group becomes one update per row, however many of its fields were held.
        if (creds.Count > 0)
        {
            // The stored row is re-read and only the held fields are overwritten, so other fields
            // keep what the database has now rather than the import-time copy.
            var byId = _db.GetAllCredentials().ToDictionary(c => c.Id);
            foreach (var g in creds)
                if (byId.TryGetValue(g.Key, out var c))
                {
                    foreach (var h in g) Put(c, h);
                    _db.UpdateCredential(c);
                    // Saved counts fields, not rows. For example, a credential with a held
                    // password and a held TOTP secret adds 2.
                    saved += g.Count();
                }
        }
        if (clients.Count > 0)
        {
            var byId = _db.GetAll().ToDictionary(c => c.Id);
            foreach (var g in clients)
                if (byId.TryGetValue(g.Key, out var c))
                {
                    foreach (var h in g) Put(c, h);
                    _db.Update(c);
                    saved += g.Count();
                }
        }
        return saved;
    }

    private static void Put(Models.Credential c, HeldSecret h)
    {
        switch (h.Field)
        {
            case nameof(Models.Credential.Password): c.Password = h.Value; break;
            case nameof(Models.Credential.TotpSecret): c.TotpSecret = h.Value; break;
            case nameof(Models.Credential.PrivateKey): c.PrivateKey = h.Value; break;
            case nameof(Models.Credential.KeyPassphrase): c.KeyPassphrase = h.Value; break;
        }
    }

    private static void Put(Models.Client c, HeldSecret h)
    {
        switch (h.Field)
        {
            case nameof(Models.Client.Password): c.Password = h.Value; break;
            case "SshKey": c.SshKey = h.Value; break;
            case "SshKeyPassphrase": c.SshKeyPassphrase = h.Value; break;
        }
    }

    /// <summary>Whether an incoming credential is one already in the vault,
    /// which the merge reuses rather than adding again.
    /// <paramref name="passwordOf"/>, when given, is what both rows' Password
    /// is compared as, instead of the Password property itself.</summary>
    private static bool CredentialMatches(Models.Credential existing, Models.Credential imported,
        Func<Models.Credential, string?>? passwordOf = null)
        => string.Equals(existing.Name, imported.Name, StringComparison.OrdinalIgnoreCase)
            && string.Equals(existing.Username, imported.Username, StringComparison.OrdinalIgnoreCase)
            && string.Equals(existing.Group ?? "", imported.Group ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals((passwordOf ?? (c => c.Password))(existing) ?? "",
                (passwordOf ?? (c => c.Password))(imported) ?? "", StringComparison.Ordinal);

    private ImportOutcome ImportCore(ImportService.ImportResult import,
        List<Models.Credential>? preExisting, IProgress<ImportProgress>? progress, WrittenRows written,
        Func<Models.Credential, string?>? passwordOf)
    {
        var foldersTotal = import.ClientFolders.Count + import.CredentialFolders.Count;
        int foldersDone = 0, credentialsDone = 0, clientsDone = 0;

        void ReportProgress() => progress?.Report(new ImportProgress(
            foldersDone, foldersTotal,
            credentialsDone, import.Credentials.Count,
            clientsDone, import.Clients.Count));

        foreach (var folder in import.ClientFolders)
        {
            var path = NormalizeFolderPath(folder);
            if (path.Length > 0) _db.AddFolderPath(path);
            foldersDone++;
            ReportProgress();
        }
        foreach (var folder in import.CredentialFolders)
        {
            var path = NormalizeFolderPath(folder);
            if (path.Length > 0) _db.AddCredentialFolderPath(path);
            foldersDone++;
            ReportProgress();
        }

        // Match against the rows already in the destination (preExisting) as
        // well as the rows inserted earlier in this same import.
        var existing = preExisting ?? _db.GetAllCredentials();
        var credentialIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int importedCredentials = 0, skippedCredentials = 0, importedClients = 0;

        // When passwordOf is supplied (a held merge), both sides compare as
        // the password they arrived with rather than what holding back left.
        foreach (var entry in import.Credentials)
        {
            var c = entry.Credential;
            // With passwordOf set, both sides compare by the password they arrived with. Otherwise
            // a held row, whose password is now empty, could wrongly match a stored row without a
            // password.
            Models.Credential? matched = existing.FirstOrDefault(e => CredentialMatches(e, c, passwordOf));
            if (matched != null)
            {
                credentialIds[entry.Key] = matched.Id;
                skippedCredentials++;
                credentialsDone++;
                ReportProgress();
                continue;
            }
            _db.InsertCredential(c);
            var id = c.Id;
            importedCredentials++;
            written.Count++;
            credentialIds[entry.Key] = id;
            // Adding the inserted row lets a later duplicate in the same import reuse this Id. It
            // also means preExisting itself grows, since it is the same list.
            existing.Add(c); // a second incoming row matching this one reuses the id.
            credentialsDone++;
            ReportProgress();
        }

        // A folder link whose credential key was never imported is skipped silently.
        foreach (var (folder, credKey) in import.FolderCredentialKeys)
        {
            if (credentialIds.TryGetValue(credKey, out var credentialId))
                _db.SetFolderCredential(folder, credentialId);
        }

        // The new links must be visible when the clients are inserted.
        _folderCredentials = _db.GetFolderCredentials();

        var connectionIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in import.Clients)
        {
            var client = entry.Client;
            // A connection linked to a credential must not also carry its own
            // password: the link is what keeps the two in step afterwards.
            if (entry.CredentialKey != null && credentialIds.TryGetValue(entry.CredentialKey, out var credentialId))
            {
                client.CredentialId = credentialId;
                // The password is cleared only when the key resolved to a credential. An
                // unresolved key leaves the connection's own password in place.
                client.Password = null;
            }
            _db.Insert(client);
            importedClients++;
            written.Count++;
            // Only rows that got a positive Id can be jump-host targets in the second pass.
            if (entry.Key != null && client.Id > 0) connectionIds[entry.Key] = client.Id;
            clientsDone++;
            ReportProgress();
        }

        // SSH jump hosts are imported as connections of their own, so the
        // links are written once all the rows exist.
        foreach (var entry in import.Clients)
        {
            // The second pass is needed because a jump host may appear later in the list than the
            // connection that uses it.
            if (entry.JumpHostKey != null && entry.Client.Id > 0
                && connectionIds.TryGetValue(entry.JumpHostKey, out var jumpHostId))
            {
                entry.Client.SshJumpHostId = jumpHostId;
                _db.Update(entry.Client);
            }
        }

        // Snippets — duplicates are skipped rather than re-added on every
        // import, and only where the user can manage snippets.
        if (import.Snippets.Count > 0 && _db.CanManageSnippets())
        {
            var snippets = _db.GetAllSnippets();
            foreach (var snippet in import.Snippets)
            {
                // A duplicate snippet needs the exact command, case included, with a name that
                // matches ignoring case. Snippets added in this loop are not in the list, so
                // duplicates within one import are both inserted.
                if (snippets.Any(s => string.Equals(s.Command, snippet.Command, StringComparison.Ordinal)
                                      && string.Equals(s.Name, snippet.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                _db.InsertSnippet(snippet);
            }
        }

        // Colors are applied last, after the folder paths above have been registered, so the
        // existence checks can see them.
        ImportService.ApplyFolderColors(_db, FolderTreeKind.Connections,
            import.ClientFolderColors, import.ClientFolders, p => FolderExists(p));
        ImportService.ApplyFolderColors(_db, FolderTreeKind.Credentials,
            import.CredentialFolderColors, import.CredentialFolders, p => CredentialFolderExists(p));

        return new ImportOutcome(importedClients, importedCredentials, skippedCredentials);
    }

    private void EnsureCanImport(ImportService.ImportResult import)
    {
        // All the checks run before any write. Folder-credential links are checked as connection
        // folders, since that is the tree they attach to.
        foreach (var folder in import.ClientFolders)
        {
            if (!CanEditConnection(folder))
                throw new UnauthorizedAccessException("You don't have permission to modify this connection folder.");
        }
        foreach (var entry in import.Clients)
        {
            if (!CanEditConnection(entry.Client.Group))
                throw new UnauthorizedAccessException("You don't have permission to modify this connection folder.");
        }
        foreach (var folder in import.CredentialFolders)
        {
            if (!CanEditCredential(folder))
                throw new UnauthorizedAccessException("You don't have permission to modify this credential folder.");
        }
        foreach (var entry in import.Credentials)
        {
            if (!CanEditCredential(entry.Credential.Group))
                throw new UnauthorizedAccessException("You don't have permission to modify this credential folder.");
        }
        foreach (var folder in import.FolderCredentialKeys.Keys)
        {
            if (!CanEditConnection(folder))
                throw new UnauthorizedAccessException("You don't have permission to modify this connection folder.");
        }
    }
}
