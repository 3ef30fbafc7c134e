using System.Security.Cryptography;
using System.Text;
using TerminalManager.Models;
using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

public partial class DatabaseService
{
    System.Collections.Generic.List<TerminalManager.Models.Client> PamClients()
    {
        // Callers call this only with a live session; a null _pam throws here.
        var session = _pam!;
        var now = DateTimeOffset.UtcNow;
        // Recorded here so a later retranslation measures every text against this same instant.
        _pamRowsBuiltAt = now;
        // Starred set captured once for the whole build.
        var stars = session.Favourites;
        // One entry per server with a request.
        var requests = PamOnRequestEntries(now).GroupBy(e => e.Server.Id).ToDictionary(g => g.Key, g => g.First());
        // Each catalogue row becomes one Client; favourites and on request rows are appended
        // after, so catalogue rows come first in the list.
        var clients = session.Tree.Rows.Select(row => new TerminalManager.Models.Client
        {
            IsFavorite = PamFavourites.IsStarred(row, stars),
            Id = row.Id,
            Uid = row.ServerId.ToString("N"),
            Name = row.Name,
            Type = TerminalManager.Models.Client.PamRowType(row.Protocol),
            PamProtocol = row.Protocol,
            PamCleartext = row.Cleartext,
            // Only winrm rows can be weak.
            PamWeak = row.Weak && row.Protocol == "winrm",
            PamAppHost = row.App?.Host ?? "",
            Group = row.FolderPath,
            Host = session.Address.Host,
            Port = 0,
            // A single account is offered directly; zero or several resolve at click time.
            Username = row.Accounts.Count == 1 ? row.Accounts[0].Name : "",
            PamUntilText = PamRequestTree.RowUntilText(row, now) ?? "",
            PamChannelOff = PamCatalogMapper.ChannelClosed(row),
            PamNote = PamRequestTree.RowNote(row, now, null, requests.GetValueOrDefault(row.ServerId)),
            PamRowRequestMark = PamRequestTree.RowMark(requests.GetValueOrDefault(row.ServerId)),
        }).ToList();
        // The favourites twin rows, one per starred server.
        clients.AddRange(PamFavouriteClients(clients));
        // The on request rows.
        clients.AddRange(PamOnRequestClients(now));
        return clients;
    }

    // Refreshes the note and countdown texts of rows already built, against
    // the instant those rows were built, so a retranslation never resets the
    // countdown.
    public void RetranslatePamTexts(System.Collections.Generic.IEnumerable<TerminalManager.Models.Client> rows)
    {
        if (_pam == null) return;
        // The build instant, not the current time, so countdowns and notes are recomputed against
        // the same moment the rows were built for.
        var now = _pamRowsBuiltAt;
        var requests = PamOnRequestEntries(now).GroupBy(e => e.Server.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var c in rows)
        {
            // Rows that carry a request server id are on request roots and take a root note; all
            // other rows are matched back to their catalogue row.
            if (c.PamRequestServerId is { } rootId)
            {
                // On request root row: its note is refreshed from its own entry.
                if (requests.TryGetValue(rootId, out var entry))
                    c.PamNote = PamRequestTree.RootNote(entry, now);
            }
            else if (PamRowFor(c) is { } row)
            {
                c.PamUntilText = PamRequestTree.RowUntilText(row, now) ?? "";
                c.PamNote = PamRequestTree.RowNote(row, now, null,
                    requests.GetValueOrDefault(row.ServerId));
            }
            // Runs for every row, even one whose texts were not replaced, so its displayed note is
            // redrawn.
            c.RefreshPamNoteDisplay();
        }
    }

    // The twins of the starred servers: same row data, the favourites group
    // and their own synthetic Id.
    System.Collections.Generic.IReadOnlyList<TerminalManager.Models.Client> PamFavouriteClients(
        System.Collections.Generic.IReadOnlyList<TerminalManager.Models.Client> catalogue)
    {
        var session = _pam!;
        var twins = catalogue.Where(c => c.IsFavorite).ToList();
        // No starred rows means no twins, and the id reservation below is skipped.
        if (twins.Count == 0) return System.Array.Empty<TerminalManager.Models.Client>();
        // Catalogue row ids and on request ids are reserved first, so a twin never reuses the Id
        // of a row that is shown next to it.
        var taken = session.Tree.Rows.Select(r => r.Id).ToHashSet();
        taken.UnionWith(PamOnRequestEntries().Select(e => TerminalManager.Services.PamGateway.PamCatalogMapper.StableId(e.Server.Id)));
        var result = new System.Collections.Generic.List<TerminalManager.Models.Client>(twins.Count);
        foreach (var c in twins)
        {
            // Uid is the server id in "N" format, as written when the catalogue row was built, so
            // ParseExact with "N" reads it back.
            var server = Guid.ParseExact(c.Uid, "N").ToByteArray();
            // The XOR marks the favourite twin's id so it does not derive the same StableId as the
            // catalogue row of the same server; the loop below steps past any id still taken,
            // wrapping from int.MaxValue to 1.
            server[0] ^= 0xFA;     // the favourites id tag
            server[1] ^= 0xCE;
            var id = TerminalManager.Services.PamGateway.PamCatalogMapper.StableId(new Guid(server));
            while (!taken.Add(id)) id = id == int.MaxValue ? 1 : id + 1;
            result.Add(new TerminalManager.Models.Client
            {
                Id = id,
                Uid = c.Uid,
                Name = c.Name,
                Type = c.Type,
                PamProtocol = c.PamProtocol,
                PamCleartext = c.PamCleartext,
                PamWeak = c.PamWeak,
                PamAppHost = c.PamAppHost,
                Group = "\u0001Favourites",
                Host = c.Host,
                Port = 0,
                Username = c.Username,
                PamUntilText = c.PamUntilText,
                PamChannelOff = c.PamChannelOff,
                PamNote = c.PamNote,
                PamRowRequestMark = c.PamRowRequestMark,
                IsFavorite = true,
                PamFavouriteRowId = c.Id,
            });
        }
        return result;
    }

    // The favourites' chosen server set, as a comparable signature.
    public string PamFavouritesSignature() =>
        _pam == null ? "" :
        string.Join("|", _pam.Favourites.Select(p => p.Item1.ToString("N") + p.Item2.ToString("N")).Order(StringComparer.Ordinal));

    // Stars or unstars one PAM server; nothing happens without a live session
    // or a matching catalogue row.
    public async System.Threading.Tasks.Task PamSetFavoriteAsync(TerminalManager.Models.Client c, bool on, System.Threading.CancellationToken ct = default)
    {
        var session = _pam;
        if (session == null || session.IsEnded || PamRowFor(c) is not { } row) return;
        await session.SetFavouriteAsync(row, on, ct).ConfigureAwait(false);
    }

    public PamRequestable PamRequestable =>
        _pamOnRequest.Requestable.Servers.Count > 0 ? _pamOnRequest.Requestable : null!;
    public System.Collections.Generic.IReadOnlyList<TerminalManager.Services.PamGateway.PamRequestInfo> PamMyRequests =>
        _pamOnRequest.Mine;

    // The on request entries, built from one snapshot.
    System.Collections.Generic.IReadOnlyList<PamOnRequestEntry> PamOnRequestEntries(System.Nullable<System.DateTimeOffset> now = null)
    {
        // Without a session there are no entries, so every caller sees an empty list.
        if (_pam is not { } session) return System.Array.Empty<PamOnRequestEntry>();
        // The snapshot is read into a local once so both parts of the build come from the same
        // swap, even if a refresh replaces it meanwhile.
        var snap = _pamOnRequest;
        var tree = session.Tree;
        return PamRequestTree.Build(snap.Requestable, tree, snap.Mine, now ?? DateTimeOffset.UtcNow);
    }

    System.Collections.Generic.IReadOnlyList<TerminalManager.Models.Client> PamOnRequestClients(System.Nullable<System.DateTimeOffset> now = null)
    {
        var entries = PamOnRequestEntries(now);
        return entries.Count > 0
            ? PamRequestTree.ToClients(entries, _pam!.Tree, _pam.Address.Host, now)
            : System.Array.Empty<TerminalManager.Models.Client>();
    }

    // The first entry for a server id, or null.
    public PamOnRequestEntry PamOnRequestEntryFor(System.Guid serverId) =>
        PamOnRequestEntries().FirstOrDefault(e => e.Server.Id == serverId)!;

    // Whether any on request row exists - the folder's own off switch.
    internal bool PamHasOnRequest => PamOnRequestClients().Count > 0;

    // The on request signature is its content, so a requests-only refresh
    // moves it too.
    public string PamOnRequestSignature()
    {
        return string.Join("|",
            PamOnRequestEntries().Select(e =>
                e.Server.Id + "|" + e.Server.Name + "|" + e.Mark + "|" +
                e.PendingRequestId + "|" + e.ScheduledStart + "|" + e.ScheduledRequestId + "|" +
                string.Join(",", e.Server.Accounts.Select(a => a.Id + "=" + a.Name)) + "|" +
                string.Join(",", (e.BusyAccountIds ?? Array.Empty<Guid>()).OrderBy(id => id))));
    }

    // Off with no session or an ended one. The snapshot is swapped whole; a
    // failed read of my requests keeps the fresh requestable set beside an
    // empty list, and a failed requestable read clears the snapshot unless the
    // failure ended the session.
    public void RefreshPamOnRequest()
    {
        if (_pam is not { } session || session.IsEnded) return;
        try
        {
            // The requestable read runs first; its failure skips the requests read and is handled
            // by the outer catches.
            var probe = RunSync(() => session.RequestableAsync(PamCalls.Token), "RefreshPamOnRequest");
            var mine = Array.Empty<TerminalManager.Services.PamGateway.PamRequestInfo>() as System.Collections.Generic.IReadOnlyList<TerminalManager.Services.PamGateway.PamRequestInfo>;
            // A failed read of my requests that does not end the session leaves mine empty and
            // still stores the requestable set.
            try { mine = RunSync(() => session.RequestsAsync(PamCalls.Token), "RefreshPamOnRequest"); }
            catch (PamApiException f) when (!f.EndsTheSession) { AppLog.Write("pam", $"my requests: {f.Code} ({f.Status})"); }
            _pamOnRequest = new PamOnRequestSnapshot(probe, mine);
        }
        catch (System.OperationCanceledException)
        { AppLog.Write("pam", "on request: cancelled by the sign-out"); }
        catch (PamApiException e)
        {
            AppLog.Write("pam", $"on request: {e.Code} ({e.Status})");
            // When the failure ended the session the old snapshot is kept; otherwise it is
            // cleared.
            if (!e.EndsTheSession) _pamOnRequest = PamOnRequestSnapshot.Empty;
        }
        catch (TerminalManager.Services.PamGateway.PamCertificateException e) { AppLog.Write("pam", "on request: " + e.Code); }
        catch (System.ObjectDisposedException)
        { AppLog.Write("pam", "on request: the session was closed meanwhile"); }
    }

    // A fresh catalogue read; only on success does the on request refresh
    // follow in the same pass.
    void PamRefreshCatalog()
    {
        // Any of these failures returns early, so the on request refresh never runs against a
        // catalogue that failed to load.
        try { RunSync(() => _pam!.RefreshCatalogAsync(PamCalls.Token), "PamRefreshCatalog"); }
        catch (System.OperationCanceledException)
        { AppLog.Write("pam", "catalogue refresh: cancelled by the sign-out"); return; }
        catch (PamApiException e) { AppLog.Write("pam", $"catalogue refresh: {e.Code} ({e.Status})"); return; }
        catch (TerminalManager.Services.PamGateway.PamCertificateException e)
        { AppLog.Write("pam", "catalogue refresh: " + e.Code); return; }
        catch (System.ObjectDisposedException)
        { AppLog.Write("pam", "catalogue refresh: the session was closed meanwhile"); return; }
        RefreshPamOnRequest();
    }

    // Folder paths of the PAM catalogue, plus the favourites folder while any
    // server is starred and the on request folder while it has rows.
    List<string> PamFolderPaths()
    {
        var folders = _pam!.Tree.FolderPaths.ToList();
        // The favourites folder is added only while a starred server still has a catalogue row.
        if (PamFavourites.StarredRows(_pam.Tree, _pam.Favourites).Count > 0)
            folders.Add("\u0001Favourites");
        if (PamHasOnRequest)
            folders.Add("\u0001On request");
        return folders;
    }

    // False once PAM is configured, and on the cloud when the portal reports
    // no per-user group support.
    public bool UserGroupsSupported => _pam == null && (_cloud == null || !_cloudUserGroupsUnsupported);

    // The Users & Groups tables. name is case-insensitive unique: COLLATE
    // NOCASE on SQLite, a unique index on lower(name) on PostgreSQL. A member
    // row references either a user_id or a portal_user_id, never both.
    void CreateUserGroupTables(string identity, string createdAtDefault)
    {
        // PostgreSQL needs BIGINT for the reference columns and cannot use COLLATE NOCASE, so
        // uniqueness there comes from the lower(name) index below.
        var pg = _sql.Dialect == SqlDialect.PostgreSql;
        var idType = pg ? "BIGINT" : "INTEGER";
        var nameConstraint = pg ? "" : " COLLATE NOCASE UNIQUE";
        _sql.Execute(
            $"""
            CREATE TABLE IF NOT EXISTS user_groups (
                id                  {identity},
                name                TEXT NOT NULL{nameConstraint},
                description         TEXT,
                can_manage_snippets INTEGER NOT NULL DEFAULT 0,
                source              TEXT NOT NULL DEFAULT 'local',
                external_id         TEXT,
                created_at          TEXT NOT NULL DEFAULT {createdAtDefault}
            )
            """);
        if (pg)
        {
            // Case-insensitive uniqueness on PostgreSQL, matching COLLATE NOCASE on SQLite.
            _sql.Execute("CREATE UNIQUE INDEX IF NOT EXISTS idx_user_groups_name ON user_groups (lower(name))");
        }
        _sql.Execute(
            $"""
            CREATE TABLE IF NOT EXISTS user_group_members (
                group_id       {idType} NOT NULL,
                user_id        {idType},
                portal_user_id {idType},
                source         TEXT NOT NULL DEFAULT 'local',
                CHECK ((user_id IS NULL) <> (portal_user_id IS NULL)),
                UNIQUE (group_id, user_id),
                UNIQUE (group_id, portal_user_id)
            )
            """);
        _sql.Execute(
            $"""
            CREATE TABLE IF NOT EXISTS user_group_permissions (
                group_id             {idType} NOT NULL,
                scope                TEXT NOT NULL,
                path                 TEXT NOT NULL,
                can_view             INTEGER NOT NULL DEFAULT 0,
                can_edit             INTEGER NOT NULL DEFAULT 0,
                can_reveal_passwords INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (group_id, scope, path)
            )
            """);
    }

    // Dialect-aware existence test: sqlite_master on SQLite, the catalog on
    // PostgreSQL.
    private bool TableExists(string table) => _sql.Dialect == SqlDialect.PostgreSql
        ? _sql.Scalar("SELECT 1 FROM information_schema.tables\nWHERE table_schema = current_schema() AND table_name = $t",
            new SqlArg("$t", table)) != null
        : _sql.Scalar("SELECT 1 FROM sqlite_master WHERE type='table' AND name=$t",
            new SqlArg("$t", table)) != null;

    public System.Collections.Generic.List<UserGroup> GetAllUserGroups()
    {
        // With PAM configured groups are not offered, so the list is always empty.
        if (_pam != null) return new System.Collections.Generic.List<UserGroup>();
        if (_cloud != null) return CloudUserGroups();
        var groups = _sql.Query(
                "SELECT id, name, description, can_manage_snippets " +
                "FROM user_groups ORDER BY LOWER(name), id")
            .Select(ReadUserGroup)
            .ToList();
        // No groups means no permission or member reads are needed.
        if (groups.Count == 0) return groups;
        var byId = groups.ToDictionary(g => g.Id);
        foreach (var r in _sql.Query(
            "SELECT group_id, scope, path, can_view, can_edit, can_reveal_passwords " +
            "FROM user_group_permissions ORDER BY scope, path"))
            if (byId.TryGetValue(r.GetInt32("group_id"), out var pg))
                pg.Permissions.Add(ReadPermission(r));
        // Local user ids only.
        foreach (var r in _sql.Query(
            "SELECT group_id, user_id FROM user_group_members " +
            "WHERE user_id IS NOT NULL ORDER BY user_id"))
            if (byId.TryGetValue(r.GetInt32("group_id"), out var g))
                g.UserIds.Add(r.GetInt32("user_id"));
        // Computed after permissions and members are attached, since both feed the version.
        foreach (var g in groups) g.Version = ComputeGroupVersion(g);
        return groups;
    }

    public UserGroup? GetUserGroup(int id) =>
        GetAllUserGroups().FirstOrDefault(g => g.Id == id);

    // The group's version for comparison: a digest of its name, description,
    // snippet flag, permissions, member ids and member emails, each set
    // normalized order-insensitively.
    internal static string ComputeGroupVersion(UserGroup g)
    {
        static string Val(bool b) => b ? "1" : "0";
        var perms = g.Permissions
            .Select(p => $"{p.Scope}|{NormalizeFolderPath(p.Path)}|{Val(p.CanView)}{Val(p.CanEdit)}{Val(p.CanRevealPasswords)}")
            .OrderBy(s => s, StringComparer.Ordinal);
        var users = g.UserIds
            .Distinct()
            .OrderBy(id => id)
            .Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var emails = g.MemberEmails
            .Select(e => e.Trim().ToLowerInvariant())
            .Distinct()
            .OrderBy(e => e, StringComparer.Ordinal);
        var content = string.Join("\n",
            new[] { g.Name.Trim(), g.Description.Trim(), Val(g.CanManageSnippets) }
                .Concat(perms)
                .Concat(users)
                .Concat(emails));
        // The first 8 bytes of the hash: for change detection, not a signature.
        var digest = Convert.ToHexString(
            System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(content)),
            0, 8).ToLowerInvariant();
        return digest;
    }

    static UserGroup ReadUserGroup(SqlRow r) => new UserGroup
    {
        Id = r.GetInt32("id"),
        Name = r.GetString("name"),
        Description = r.IsNull("description") ? "" : r.GetString("description"),
        CanManageSnippets = !r.IsNull("can_manage_snippets") && r.GetInt32("can_manage_snippets") == 1,
    };

    // The group rights of the given users, or of every member when userIds is
    // null; an empty list matches nobody.
    internal static (string Sql, SqlArg[] Args) GroupRightsQuery(System.Collections.Generic.IReadOnlyCollection<int>? userIds)
    {
        var filter = "m.user_id IS NOT NULL";
        var args = Array.Empty<SqlArg>();
        if (userIds != null)
        {
            // Ids are deduplicated and sorted so the same set produces the same SQL text and
            // parameters.
            var ids = userIds.Distinct().OrderBy(id => id).ToArray();
            filter = ids.Length == 0
                ? "1 = 0"
                : "m.user_id IN (" + string.Join(", ", ids.Select((_, i) => "$gu" + i)) + ")";
            // Parameter names $gu0, $gu1, ... line up by index with the placeholders above; e.g.
            // ids {7, 3} become $gu0=3, $gu1=7.
            args = ids.Select((id, i) => new SqlArg("$gu" + i, id)).ToArray();
        }
        return ("SELECT m.user_id, g.id AS group_id, g.can_manage_snippets,\n" +
                "       p.scope, p.path, p.can_view, p.can_edit, p.can_reveal_passwords\n" +
                "FROM user_group_members m\n" +
                "JOIN user_groups g ON g.id = m.group_id\n" +
                "LEFT JOIN user_group_permissions p ON p.group_id = g.id\n" +
                "WHERE " + filter + "\n" +
                "ORDER BY m.user_id, g.id, p.scope, p.path", args);
    }

    void AttachGroupRights(System.Collections.Generic.IEnumerable<AppUser> users, bool everyUser = false)
    {
        // Users with an id of zero or less are never saved, so they get no group rights reset or
        // attached.
        var byId = users.Where(u => u.Id > 0).ToDictionary(u => u.Id);
        if (byId.Count == 0) return;
        foreach (var user in byId.Values)
        {
            // Rights are reset before the query so a user who left every group ends with none.
            user.GroupIds = new System.Collections.Generic.List<int>();
            user.GroupPermissions = new System.Collections.Generic.List<AccessPermission>();
            user.GroupCanManageSnippets = false;
        }
        // With everyUser the query is unfiltered, though rows for users not in the given list are
        // still skipped.
        var (sql, args) = GroupRightsQuery(everyUser ? null : byId.Keys);
        foreach (var r in _sql.Query(sql, args))
        {
            if (!byId.TryGetValue(r.GetInt32("user_id"), out var user)) continue;
            var groupId = r.GetInt32("group_id");
            // The LEFT JOIN yields one row per permission, so the group id repeats and is added
            // once.
            if (!user.GroupIds.Contains(groupId)) user.GroupIds.Add(groupId);
            if (!r.IsNull("can_manage_snippets") && r.GetInt32("can_manage_snippets") == 1)
                user.GroupCanManageSnippets = true;
            // A group without permissions still produces one row with a null scope; it counts for
            // membership but adds no permission.
            if (!r.IsNull("scope")) user.GroupPermissions.Add(ReadPermission(r));
        }
    }

    static void AttachCloudGroupRights(AppUser u, System.Collections.Generic.IReadOnlyList<int>? groupIds,
        System.Collections.Generic.IReadOnlyList<UserGroup> groups)
    {
        // Groups absent from the given list contribute nothing, even if their id is listed.
        u.GroupIds = groupIds?.ToList() ?? new System.Collections.Generic.List<int>();
        u.GroupPermissions = new System.Collections.Generic.List<AccessPermission>();
        u.GroupCanManageSnippets = false;
        foreach (var group in groups.Where(g => u.GroupIds.Contains(g.Id)))
        {
            u.GroupPermissions.AddRange(group.Permissions);
            if (group.CanManageSnippets) u.GroupCanManageSnippets = true;
        }
    }

    public int SaveUserGroup(UserGroup g) =>
        this.PgServerOrNothing(UserManagementOffline, () => SaveUserGroupUnguarded(g));
}
