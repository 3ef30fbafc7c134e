using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Npgsql;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.ViewModels;

// Connection saving, favourites, last-used stamps and folders.
public partial class MainViewModel
{
    // Re-reads the credentials after someone else changed the row, so the open form is saved
    // against the version that is stored now.
    public async Task RebaseAfterChangedElsewhereAsync(Credential form)
    {
        // _db is read once, so a database switched during the await cannot be mixed with the form
        // read from the earlier one.
        var db = _db;
        if (db == null)
            return;

        await Task.Run(() => db.GetAllCredentials());
        LoadCredentials();
        var stored = _credentialsById.GetValueOrDefault(form.Id);
        // NextBase is told whether the row still exists here, so a deleted row and a changed row
        // can be rebased differently.
        form.RowVersion = RowChangedElsewhere.NextBase(form.RowVersion, stored != null, stored?.RowVersion);
    }

    private void GuardSecretEscalation(Client client)
    {
        var stored = Clients.FirstOrDefault(c => c.Id == client.Id);
        if (stored == null)
            return;

        GuardSecretEscalationFrom(client, stored.Group);
    }

    // True when moving a connection that carries secrets would let a non-admin reveal them in the
    // target folder although the source folder did not allow it.
    private bool WouldEscalateConnectionSecrets(Client client, string from, string to)
    {
        // Admins and unsaved rows (Id 0) are never checked, because an unsaved row has no stored
        // secrets to expose.
        if (_currentUser == null || _currentUser.IsAdmin)
            return false;
        if (client.Id == 0)
            return false;

        // A password is not counted when the connection uses a stored credential and
        // IsBraromexCloud is set. This matches GuardSecretEscalationFrom, which keeps the password
        // in that same case.
        var hasPassword = (!client.CredentialId.HasValue || !_db.IsBraromexCloud) &&
                          (!string.IsNullOrEmpty(client.Password) ||
                           !string.IsNullOrEmpty(client.ProtectedPassword) ||
                           client.PasswordUnavailable);
        var hasKey = !string.IsNullOrEmpty(client.SshKey) ||
                     !string.IsNullOrEmpty(client.ProtectedSshKey) ||
                     client.SshKeyUnavailable ||
                     !string.IsNullOrEmpty(client.SshKeyPassphrase) ||
                     !string.IsNullOrEmpty(client.ProtectedKeyPassphrase) ||
                     client.KeyPassphraseUnavailable;
        if (!hasPassword && !hasKey)
            return false;

        // Only an upgrade counts: the target folder must allow revealing and the source must not.
        // A move between two folders with the same right is never blocked.
        return _currentUser.CanRevealConnectionPassword(NormalizeFolderPath(to)) &&
               !_currentUser.CanRevealConnectionPassword(NormalizeFolderPath(from));
    }

    internal bool WouldEscalateCredentialSecrets(Credential cred, string from, string to)
    {
        if (_currentUser == null || _currentUser.IsAdmin)
            return false;
        if (cred.Id == 0)
            return false;

        var hasSecrets = !string.IsNullOrEmpty(cred.Password) ||
                         !string.IsNullOrEmpty(cred.ProtectedPassword) ||
                         cred.PasswordUnavailable ||
                         !string.IsNullOrEmpty(cred.TotpSecret) ||
                         !string.IsNullOrEmpty(cred.ProtectedTotpSecret) ||
                         cred.TotpUnavailable ||
                         !string.IsNullOrEmpty(cred.PrivateKey) ||
                         !string.IsNullOrEmpty(cred.ProtectedPrivateKey) ||
                         cred.PrivateKeyUnavailable ||
                         !string.IsNullOrEmpty(cred.KeyPassphrase) ||
                         !string.IsNullOrEmpty(cred.ProtectedKeyPassphrase) ||
                         cred.KeyPassphraseUnavailable;
        if (!hasSecrets)
            return false;

        return _currentUser.CanRevealCredentialPassword(NormalizeFolderPath(to)) &&
               !_currentUser.CanRevealCredentialPassword(NormalizeFolderPath(from));
    }

    // Drops the secrets a connection carries when it moves from a folder whose passwords the user
    // may not reveal into one where they could.
    private void GuardSecretEscalationFrom(Client client, string fromGroup)
    {
        if (_currentUser == null || _currentUser.IsAdmin)
            return;
        if (client.Id == 0)
            return;
        // The guard acts only when the new folder (client.Group, already changed by the caller)
        // allows revealing and the old one did not.
        if (!_currentUser.CanRevealConnectionPassword(NormalizeFolderPath(client.Group)))
            return;
        if (_currentUser.CanRevealConnectionPassword(NormalizeFolderPath(fromGroup)))
            return;

        // With a linked credential, the connection's own key and passphrase are always dropped.
        // Its password is kept only under IsBraromexCloud, the same case
        // WouldEscalateConnectionSecrets ignores.
        if (client.CredentialId.HasValue)
        {
            client.SshKeyPassphrase = null;
            client.ProtectedKeyPassphrase = null;
            client.KeyPassphraseUnavailable = false;
            client.SshKey = null;
            client.ProtectedSshKey = null;
            client.SshKeyUnavailable = false;
            if (!_db.IsBraromexCloud)
            {
                client.Password = null;
                client.ProtectedPassword = null;
                client.PasswordUnavailable = false;
            }
            // The flag tells later code that the blanks were set by this guard and not typed by
            // the user.
            client.SecretsDroppedByGuard = true;
            return;
        }

        client.Password = null;
        client.ProtectedPassword = null;
        client.PasswordUnavailable = false;
        client.SshKeyPassphrase = null;
        client.ProtectedKeyPassphrase = null;
        client.KeyPassphraseUnavailable = false;
        client.SshKey = null;
        client.ProtectedSshKey = null;
        client.SshKeyUnavailable = false;
        client.SecretsDroppedByGuard = true;
    }

    // The address the published version of this connection is dialled on, if it has one yet.
    private (string Host, int Port, string Type)? AddressOnScreen(Client client)
    {
        if (client.Id > 0 && ShownVersionOf(client) is { } shown)
            return (shown.Host, shown.Port, shown.Type);
        return null;
    }

    public void Save(Client client, bool secretsEdited = true)
    {
        if (!CanEditRow(client))
            throw new UnauthorizedAccessException("You don't have permission to modify this connection folder.");

        // The guard runs before the write, so stripped secrets are what reach the database.
        GuardSecretEscalation(client);
        // The address is read before the write and the reload, because afterwards the published
        // version already carries the new host.
        var shownBefore = AddressOnScreen(client);

        if (client.Id == 0)
            _db.Insert(client);
        else
            _db.Update(client, secretsEdited);

        AskTheServerAgainAfterASave(client, shownBefore);

        LoadClients();
        if (client.Id != 0)
            SelectedClient = Clients.FirstOrDefault(c => c.Id == client.Id);
    }

    // The fingerprint is taken from the address the connection is dialled on, so when that
    // address changes the saved one describes a server that is no longer there and asking again
    // is what is owed.
    private void AskTheServerAgainAfterASave(Client client, (string Host, int Port, string Type)? shownBefore)
    {
        if (client.Id <= 0)
            return;
        // A null shownBefore (a new or unpublished row) always forgets, because there is no
        // earlier address to compare with.
        if (shownBefore is { } b && b.Host == client.Host && b.Port == client.Port && b.Type == client.Type)
            return;

        ServerOsProbe.ForgetNoAnswer(client, _db.OfflineIdentity);
    }

    // Marking a favourite is an edit of the row, so it hits the same right.
    public async Task ToggleFavoriteAsync(Client client)
    {
        if (_db.IsPamGateway)
        {
            await ToggleFavoritePamAsync(client);
            return;
        }

        if (!CanEditRow(client))
            throw new UnauthorizedAccessException("You don't have permission to modify this connection folder.");

        // A second click before the first has finished would write twice and flip it twice over.
        if (!_favoriteWrites.Add(client.Id))
            return;

        // The flip is shown at once and undone in the catch if the write fails. The exception is
        // still rethrown to the caller.
        client.IsFavorite = !client.IsFavorite;
        RebuildGroups();
        RefreshSelection();

        try
        {
            await Task.Run(() => _db.Update(client, false));
        }
        catch
        {
            client.IsFavorite = !client.IsFavorite;
            RebuildGroups();
            RefreshSelection();
            throw;
        }
        finally
        {
            // The id is released on success and on failure alike, or the favourite could never be
            // toggled again.
            _favoriteWrites.Remove(client.Id);
        }
    }

    // On a PAM gateway the favourite is stored by the gateway, and the listing is reloaded from it.
    private async Task ToggleFavoritePamAsync(Client client)
    {
        var db = _db;
        if (db.PamRowFor(client) is null)
            return;
        // The same per-id lock as the local path, so a double click sends one request to the
        // gateway.
        if (!_favoriteWrites.Add(client.Id))
            return;

        var favorite = !client.IsFavorite;
        try
        {
            await db.PamSetFavoriteAsync(client, favorite, default);
        }
        finally
        {
            _favoriteWrites.Remove(client.Id);
        }
        // The listing is reloaded only when the gateway call succeeded, because an exception
        // leaves before this line.
        LoadClients();
    }

    // A duplicate of a not yet saved duplicate points at the original source.
    public void RegisterDuplicate(int duplicateId, int sourceId)
    {
        // Chains collapse to a saved source. Example: -3 is a copy of 12, so -3 maps to 12. A copy
        // -5 of -3 then also maps to 12. A negative source that was never registered is stored as
        // it is.
        _duplicateOf[duplicateId] = sourceId > 0 || !_duplicateOf.TryGetValue(sourceId, out var o) ? sourceId : o;
    }

    public int? DuplicateSourceOf(int duplicateId) =>
        _duplicateOf.TryGetValue(duplicateId, out var sourceId) ? sourceId : null;

    // Does not edit the row's settings, so no right is needed to record that a connection was made.
    public void MarkConnected(Client client)
    {
        // A duplicate that has not been saved yet stamps the connection it was copied from.
        if (client.Id <= 0 && _duplicateOf.TryGetValue(client.Id, out var sourceId))
            client = Clients.FirstOrDefault(x => x.Id == sourceId && x.Uid == client.Uid) ?? client;
        if (client.Id <= 0)
            return;

        // PAM marks its local listing and the server; the gateway updates its own and the
        // listing here follows. There is no row of ours to stamp either way.
        if (client.Type == "pam-db")
            return;

        // `client` is whatever reference the connection holds, and that reference may outlive
        // the published version. So the stamp follows the client onto whatever the tree holds now.
        var current = ShownVersionOf(client);
        if (current is null)
            return;
        client = current;

        // The local clock gives an immediate stamp. RecordConnectAsync later replaces it with the
        // time and user the database returns.
        var guess = DateTime.UtcNow;
        SetLastUsed(client, guess, by: null);
        LastUsedMoved();

        // The task is kept, not awaited, so connecting is never held up by the database write.
        _lastRecord = RecordConnectAsync(_db, client, guess);
    }

    // Records what a reachable host has let the client see of its own system.
    public async Task<bool> RecordServerOsAsync(Client client, Func<bool> detectSetting, bool gatewaySession,
        Func<CancellationToken, Task<ServerOsProbe.Detection>> detect)
    {
        try
        {
            var db = _db;
            // The reachable-host check happens before probing, and again on the now-current row
            // after it.
            if (db is null || ShownVersionOf(client) is not { } shown ||
                !ShouldRecordServerOs(db, shown, detectSetting, gatewaySession))
                return false;

            ServerOsProbe.Detection probed;
            try
            {
                probed = await detect(CancellationToken.None);
            }
            catch
            {
                // A probe that throws is treated as a default Detection, so it follows the
                // no-answer rules below.
                probed = default;
            }
            var detected = probed.System;

            if (detected is null)
            {
                if (!probed.RemembersNoAnswer)
                    return false;

                // Only an explicit false blocks this; a null right lets the note through.
                if (db.ConnectionEditRight(shown.Id) is false)
                    return false;
                // The no-answer note is kept even when StoresNoAnswer is false and nothing is
                // written.
                ServerOsProbe.NoteNoAnswer(shown, db.OfflineIdentity);
                if (!probed.StoresNoAnswer)
                    return false;
            }

            // The list may have been reloaded while the probe ran, so the row and the settings are
            // looked up again.
            if (ShownVersionOf(client) is not { } now ||
                !StillRecordsServerOs(db, now, detectSetting, gatewaySession))
                return false;

            var stamp = detected is null ? ServerOsProbe.MarksForNoAnswer(now) : ServerOsProbe.MarksToSave(now, detected);
            if (stamp is not { } marks)
                return false;

            // This is a snapshot of every field SaveServerOs may change, so a failed write puts
            // the row back as it was.
            var before = (now.Os, now.OsManual, now.Icon, now.IconColor, now.MarksEdited);

            try
            {
                var written = await Task.Run(() => SaveServerOs(db, now, marks));

                if (written && detected is null)
                    ServerOsProbe.ForgetNoAnswer(now, db.OfflineIdentity);

                return written;
            }
            catch
            {
                now.Os = before.Os;
                now.OsManual = before.OsManual;
                now.Icon = before.Icon;
                now.IconColor = before.IconColor;
                now.MarksEdited = before.MarksEdited;
                throw;
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and every failure ends as false.
            AppLog.Write("ssh", "server system not recorded: " + ex.GetType().Name);
            return false;
        }
    }

    private void LastUsedMoved()
    {
        // The tree is rebuilt only under the Recent filter, where the order depends on the stamp.
        if (ClientFilter == FilterRecent)
            RebuildGroups();
        OnPropertyChanged(nameof(RecentClientCount));
        OnPropertyChanged(nameof(RecentConnections));
        LastUsedShown?.Invoke();
    }

    // After the list itself has been rebuilt around the new stamp, so whatever is following the
    // connection finds it in place rather than where it was a moment ago.
    public event Action? LastUsedShown;

    public Client CurrentVersionOf(Client c) => ShownVersionOf(c) ?? c;

    // The published row with this id AND uid.
    private Client? ShownVersionOf(Client client) =>
        Clients.FirstOrDefault(x => x.Id == client.Id && x.Uid == client.Uid);

    // Sets both holders of the stamp, the reference the connection carries and the published
    // version that is rendered, so the slower one cannot be left showing something older.
    private void SetLastUsed(Client client, DateTime? at, string? by)
    {
        client.LastConnectedAt = at;
        client.LastConnectedBy = by;

        var shown = ShownVersionOf(client);
        if (shown != null && !ReferenceEquals(shown, client))
        {
            shown.LastConnectedAt = at;
            shown.LastConnectedBy = by;
        }
    }

    // Runs against the database it was started on even if another one has been opened since, and
    // drops its answer then: the id was read there, and the current database's row with that id is
    // another connection entirely.
    private async Task RecordConnectAsync(DatabaseService db, Client client, DateTime guess)
    {
        var use = await db.MarkConnectedAsync(client.Id);
        // The path comparison is how a reopened database is detected. An id from the old file must
        // not stamp a row in the new one.
        if (use is null || db.DatabasePath != _db?.DatabasePath || ShownVersionOf(client) is null)
            return;

        // A second stamp can be taken while the first is still in flight, so this answer only
        // counts while nothing later has taken hold.
        var held = ShownVersionOf(client)?.LastConnectedAt;
        // The stamp currently held decides this: a newer guess from a later connect keeps the
        // later value.
        if (!LastUsedText.AnswerApplies(held ?? client.LastConnectedAt, guess, use.AtUtc))
            return;

        SetLastUsed(client, use.AtUtc, use.By);
        LastUsedMoved();
    }

    // Language is a display option only; the stored times stay as they are.
    public void RefreshLastUsedTexts()
    {
        foreach (var c in Clients)
            c.RefreshLastConnectedDisplay();
    }

    // The short notes under PAM users and groups are asked for again when the language turns.
    public void RefreshPamTexts()
    {
        if (_db is { IsPamGateway: true } pam)
            pam.RetranslatePamTexts(Clients);
    }

    public void ApplyConnectionUsage()
    {
        var usage = _db.ConnectionUsage();
        foreach (var c in Clients)
        {
            // Connections missing from the usage map keep whatever stamp they already had.
            if (usage.TryGetValue(c.Id, out var at))
            {
                c.LastConnectedAt = at?.AtUtc;
                c.LastConnectedBy = at?.By;
            }
        }

        if (ClientFilter == FilterRecent)
            RebuildGroups();

        OnPropertyChanged(nameof(RecentClientCount));
        OnPropertyChanged(nameof(RecentConnections));
    }

    public void Delete(Client client)
    {
        if (!CanEditRow(client))
            throw new UnauthorizedAccessException("You don't have permission to modify this connection folder.");

        _db.Delete(client.Id);
        var local = Clients.FirstOrDefault(c => c.Id == client.Id);
        if (local != null)
            Clients.Remove(local);
        if (SelectedClient != null && SelectedClient.Id == client.Id)
            SelectedClient = null;

        RebuildGroups();
    }

    private void RefreshSelection()
    {
        var selected = _selectedClient;
        if (selected == null)
            return;

        // Setting null first and then back to the same reference makes bindings re-read it.
        // Assigning the same object alone would not refresh them.
        _selectedClient = null;
        OnPropertyChanged(nameof(SelectedClient));
        _selectedClient = selected;
        OnPropertyChanged(nameof(SelectedClient));
        RefreshSelectedEffectiveCredentials();
    }

    public bool FolderExists(string folderPath)
    {
        var path = NormalizeFolderPath(folderPath);
        // An empty path never exists, so the root is never reported as a folder.
        return path.Length > 0 && GetKnownFolderPaths()
            .Any(p => FolderNameRules.SameFolder(p, path));
    }

    // For the confirmation before recursively deleting a folder.
    public int CountClientsInFolder(string folderPath)
    {
        var path = NormalizeFolderPath(folderPath);
        return Clients.Count(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), path));
    }

    public int CountChildFolders(string folderPath)
    {
        var path = NormalizeFolderPath(folderPath);
        // The folder itself is excluded, and only its descendants are counted.
        return GetKnownFolderPaths().Count(p =>
            !string.Equals(p, path, StringComparison.OrdinalIgnoreCase) &&
            IsSameOrDescendant(p, path));
    }

    public void CreateFolder(string folderPath)
    {
        var path = NormalizeFolderPath(folderPath);
        if (path.Length == 0)
            throw new ArgumentException("Folder name is required.", nameof(folderPath));
        if (!CanEditConnection(path))
            throw new UnauthorizedAccessException("You don't have permission to create this folder.");
        if (FolderExists(path))
            throw new InvalidOperationException("Folder already exists.");

        FolderNameRules.AssertNewPath(path);
        _db.AddFolderPath(path);
        _settings.CollapsedGroups.Remove(path);
        SaveFolderState();
        OnPropertyChanged(nameof(Groups));
        RebuildGroups();
    }

    // The stored folder colours of a tree, each mapped to the path it lands on; colours whose
    // folder lands nowhere are left out.
    private List<(string, string)>? MovedFolderColors(FolderTreeKind tree, Func<string, string?> landing)
    {
        return _db.GetFolderColors(tree)
            .Select(kv => (P: landing(NormalizeFolderPath(kv.Key)), Color: kv.Value))
            .Where(x => !string.IsNullOrEmpty(x.P))
            .Select(x => (x.P, x.Color))
            .ToList();
    }

    public void RenameFolder(string oldFolderPath, string newFolderPath)
    {
        var oldPath = NormalizeFolderPath(oldFolderPath);
        var newPath = NormalizeFolderPath(newFolderPath);
        if (oldPath.Length == 0)
            throw new ArgumentException("Folder name is required.", nameof(oldFolderPath));
        if (newPath.Length == 0)
            throw new ArgumentException("Folder name is required.", nameof(newFolderPath));
        DatabaseService.AssertFolderNameUsable(newPath);
        if (!CanEditConnection(oldPath) || !CanEditConnection(newPath))
            throw new UnauthorizedAccessException("You don't have permission to rename this folder.");
        // Retyping the same path is the cheapest mistake to make in a rename prompt, so it is
        // checked before any of the cascade work below runs, including the database write.
        if (string.Equals(oldPath, newPath, StringComparison.Ordinal))
            return;

        var renamingOntoItself = FolderNameRules.SameFolder(oldPath, newPath);
        if (!renamingOntoItself && IsSameOrDescendant(newPath, oldPath))
            throw new InvalidOperationException("You can't move a folder into itself or one of its subfolders.");
        if (!renamingOntoItself && FolderExists(newPath))
            throw new InvalidOperationException("Folder already exists.");

        // Only the folders actually being renamed are checked against the naming rules.
        FolderNameRules.AssertRenameFits(oldPath, newPath,
            GetKnownFolderPaths().Where(p => IsSameOrDescendant(p, oldPath)));

        // A folder can only be moved somewhere whose password is readable too; otherwise its
        // contents would be handed from one reading to the other without anyone being asked.
        if (_currentUser is { IsAdmin: false } &&
            _currentUser.CanRevealConnectionPassword(newPath) &&
            !_currentUser.CanRevealConnectionPassword(oldPath))
            throw new UnauthorizedAccessException(
                "Moving this folder there would give you access to passwords you are not allowed to reveal.");

        // Every affected connection is checked before anything is written, so a refused move
        // leaves nothing half moved.
        foreach (var c in Clients.Where(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), oldPath)))
            if (WouldEscalateConnectionSecrets(c, c.Group,
                    ReplaceFolderPrefix(NormalizeFolderPath(c.Group), oldPath, newPath)))
                throw new UnauthorizedAccessException(
                    "Moving this folder there would give you access to passwords you are not allowed to reveal.");

        // Folder settings still waiting for their delayed write must be stored before the
        // rename copies them.
        FlushFolderState(TimeSpan.FromSeconds(30));

        // When the server performs the rename, all local state is reloaded from it and the local
        // cascade below is skipped.
        if (_db.TryRenameFolderOnServer("conn", oldPath, newPath))
        {
            LoadFolderStateFromDb();
            LoadItemOrderFromDb();
            _folderCredentials = _db.GetFolderCredentials();
            LoadClients();
            return;
        }

        try
        {
            _db.RunAtomically(() =>
            {
                // ToList is needed because each c.Group changes inside the loop, which would
                // change what the Where yields.
                foreach (var c in Clients.Where(c => IsSameOrDescendant(NormalizeFolderPath(c.Group), oldPath)).ToList())
                {
                    var from = c.Group;
                    c.Group = ReplaceFolderPrefix(NormalizeFolderPath(c.Group), oldPath, newPath);
                    // The guard receives the old group while c.Group already holds the new one,
                    // the order GuardSecretEscalationFrom expects.
                    GuardSecretEscalationFrom(c, from);
                    _db.Update(c, false);
                }

                RemapFolderSettings(path => IsSameOrDescendant(path, oldPath) ? ReplaceFolderPrefix(path, oldPath, newPath) : path);
                RemapItemOrder(_connItemOrder, oldPath, newPath);

                // Credentials and colours are read before the folder rows are deleted, then
                // written back under the new paths.
                var creds = _db.GetFolderCredentials()
                    .Where(kv => IsSameOrDescendant(kv.Key, oldPath))
                    .Select(kv => (P: ReplaceFolderPrefix(kv.Key, oldPath, newPath), Id: kv.Value))
                    .ToList();
                var oldFolderColors = MovedFolderColors(FolderTreeKind.Connections, p =>
                    !IsSameOrDescendant(p, oldPath) ? null : ReplaceFolderPrefix(p, oldPath, newPath));

                var existing = _db.GetAllFolderPaths().Where(p => IsSameOrDescendant(p, oldPath)).ToList();
                var moved = existing.Select(p => ReplaceFolderPrefix(p, oldPath, newPath)).ToList();

                // The old paths are deleted before the moved ones are added, so a moved path equal
                // to an old one is not refused.
                foreach (var p in existing)
                    _db.DeleteFolderPath(p);
                foreach (var p in moved)
                    _db.AddFolderPathUnchecked(p);
                foreach (var (p, id) in creds)
                    _db.SetFolderCredential(p, id);
                foreach (var (p, color) in oldFolderColors!)
                    _db.SetFolderColor(FolderTreeKind.Connections, p, color);
                _db.RepathPermissions("connections", oldPath, newPath);
            });
        }
        catch
        {
            // Inside the failed block c.Group and the folder settings were already changed in
            // memory. The reload brings them back in line with the database that was rolled back.
            ReloadAfterFailedCascade();
            throw;
        }

        SaveFolderState();
        _folderCredentials = _db.GetFolderCredentials();
        LoadClients();
    }
}
