// Stands in for the BURSUcloud portal's data API of a hosted database (/api/databases/{id}/...): the catalog, the writes of its connections, credentials, snippets, folders, layout and AI keys, and its vault.
using System.Text.Json;
using System.Text.Json.Nodes;
using Stubs.PamGateway;

namespace Stubs.BraromexCloud;

/// <summary>
/// The rows of each database, kept in memory in the shape the catalog lists them. Every write
/// stamps its row with a new updated_at; an update or delete whose base is not the row's stamp is
/// refused with the conflict answer (409, error "conflict", the row's stamp, whether it is gone).
/// </summary>
public sealed partial class BraromexCloudStandIn
{
    /// <summary>The secret fields of connection and credential rows, withheld from a reader who may not reveal.</summary>
    private static readonly string[] SecretFields = ["password", "ssh_key", "ssh_key_passphrase", "totp_secret", "private_key", "key_passphrase"];

    private DateTime _lastStamp;

    /// <summary>
    /// The connection row with this id in the database, as the catalog lists it: host, port,
    /// link_agent_id, ...; null when it has none.
    /// </summary>
    internal JsonObject? FindConnection(long databaseId, int connectionId)
    {
        lock (_gate)
            return _databases.FirstOrDefault(d => d.Id == databaseId)?.Data.Connections.GetValueOrDefault(connectionId)
                ?.DeepClone().AsObject();
    }

    private LoopbackResponse HandleData(LoopbackRequest request, JsonObject body, Account me, Database db, string[] route)
    {
        var data = db.Data;
        if (request.Method != "GET" && db.Role == "viewer" && route is not [_, _, "connected"])
            return Error(403, "forbidden", "This database may only be viewed.");
        var rowId = route.Length > 1 && int.TryParse(route[1], out var n) ? n : (int?)null;
        switch (request.Method, route.Length > 0 ? route[0] : "", route.Length)
        {
            case ("GET", "", 0):
                return Ok(new { id = db.Id, label = db.Label, handle = db.Handle, role = db.Role });
            case ("GET", "catalog", 1):
                return Ok(Catalog(db));
            case ("POST", "connections" or "credentials" or "snippets", 1):
            {
                var stamp = NewStamp();
                var row = new JsonObject { ["id"] = NewId(), ["created_by"] = (int)me.Id, ["created_stamp"] = stamp };
                Apply(row, body, route[0]);
                row["item_uid"] ??= Guid.NewGuid().ToString("N");
                row["updated_at"] = stamp;
                data.Table(route[0])[(int)row["id"]!] = row;
                return Ok(WriteAnswer(db, row));
            }
            case ("PUT", "connections" or "credentials" or "snippets", 2) when rowId is { } id:
            {
                if (!data.Table(route[0]).TryGetValue(id, out var row)) return Conflict(route[0], id, null);
                if (IsStale(row, (string?)body["base_updated_at"])) return Conflict(route[0], id, row);
                if (body["created_by"] is { } owner) row["created_by"] = owner.DeepClone();
                Apply(row, body, route[0]);
                row["updated_at"] = NewStamp();
                return Ok(WriteAnswer(db, row));
            }
            case ("DELETE", "connections" or "credentials" or "snippets", 2) when rowId is { } id:
            {
                if (!data.Table(route[0]).TryGetValue(id, out var row)) return Error(404, "not_found", "No such item.");
                if (IsStale(row, request.Query.GetValueOrDefault("base"))) return Conflict(route[0], id, row);
                data.Table(route[0]).Remove(id);
                // Connections that used the credential (or jumped through the connection) keep working without it.
                var link = route[0] == "credentials" ? "credential_id" : "ssh_jump_host_id";
                foreach (var other in data.Connections.Values.Where(c => (int?)c[link] == id))
                {
                    other[link] = null;
                    other["updated_at"] = NewStamp();
                }
                if (route[0] == "credentials")
                    foreach (var path in data.FolderCredentials.Where(f => f.Value == id).Select(f => f.Key).ToList())
                        data.FolderCredentials.Remove(path);
                return Ok(new { ok = true });
            }
            case ("POST", "connections", 3) when rowId is { } id && route[2] == "connected":
            {
                if (!data.Connections.TryGetValue(id, out var row)) return Error(404, "not_found", "No such connection.");
                row["last_connected_at"] = DateTime.UtcNow.ToString("O");
                row["last_connected_by"] = me.Email;
                return Ok(new { last_connected_at = (string?)row["last_connected_at"], last_connected_by = me.Email });
            }
            case ("POST", "folders", 1):
                if (!data.Folders.TryGetValue((string?)body["kind"] ?? "", out var added)) return Error(400, "bad_kind", "No such folder tree.");
                added.Add((string?)body["path"] ?? "");
                return Ok(new { ok = true });
            case ("POST", "folders", 2) when route[1] == "delete":
                return DeleteFolder(data, (string?)body["kind"] ?? "", (string?)body["path"] ?? "", (bool?)body["cascade"] == true);
            case ("POST", "folders", 2) when route[1] == "rename":
                return RenameFolder(data, (string?)body["kind"] ?? "", (string?)body["old_path"] ?? "", (string?)body["new_path"] ?? "");
            case ("PUT", "folders", 2) when route[1] == "credential":
            {
                var path = (string?)body["path"] ?? "";
                if ((int?)body["credential_id"] is not { } credential) data.FolderCredentials.Remove(path);
                else if (!data.Credentials.ContainsKey(credential)) return Error(404, "not_found", "No such credential.");
                else data.FolderCredentials[path] = credential;
                return Ok(new { ok = true });
            }
            case ("PUT", "folders", 2) when route[1] == "color":
            {
                var tree = (string?)body["kind"] == "credentials" ? "cred" : "conn";
                var path = (string?)body["path"] ?? "";
                if ((string?)body["color"] is { } color) data.Colors[tree][path] = color;
                else data.Colors[tree].Remove(path);
                return Ok(new { ok = true });
            }
            case ("PUT", "folder-state" or "item-order", 1):
            {
                var seen = data.Layout.GetValueOrDefault(route[0]);
                if ((string?)body["base"] != seen.Base) return Error(409, "conflict", "The layout was changed elsewhere.");
                var next = NewStamp();
                data.Layout[route[0]] = ((string?)body["value"], next);
                return Ok(new { @base = next });
            }
            case ("POST", "ai-keys", 1):
            {
                JsonObject? key;
                if ((int?)body["id"] is { } keyId)
                {
                    if (!data.AiKeys.TryGetValue(keyId, out key)) return Error(404, "not_found", "No such AI key.");
                }
                else
                {
                    if (data.AiKeys.Values.Any(k => (string?)k["uid"] == (string?)body["uid"]))
                        return Error(409, "conflict", "An AI key with this uid exists.");
                    key = new JsonObject { ["id"] = NewId(), ["is_active"] = false };
                    data.AiKeys[(int)key["id"]!] = key;
                }
                Apply(key, body, route[0]);
                key["updated_at"] = NewStamp();
                return Ok(new { ok = true, id = (int)key["id"]!, updated_at = (string?)key["updated_at"] });
            }
            case ("POST", "ai-keys", 3) when rowId is { } id && route[2] == "activate":
                if (!data.AiKeys.ContainsKey(id)) return Error(404, "not_found", "No such AI key.");
                foreach (var (keyId, key) in data.AiKeys) key["is_active"] = keyId == id;
                return Ok(new { ok = true });
            case ("DELETE", "ai-keys", 2) when rowId is { } id:
            {
                if (!data.AiKeys.Remove(id, out var gone)) return Error(404, "not_found", "No such AI key.");
                // The lowest remaining key takes over as the active one.
                if ((bool?)gone["is_active"] == true && data.AiKeys.Count > 0) data.AiKeys[data.AiKeys.Keys.Min()]["is_active"] = true;
                return Ok(new { ok = true });
            }
            case ("POST", "vault", 2) when route[1] is "enable" or "rekey":
            {
                var on = (bool?)data.Vault["enabled"] == true;
                if (route[1] == "enable" && on) return Error(409, "vault_changed", "The vault is already on.");
                if (route[1] == "rekey" && !on) return Error(409, "vault_required", "The vault is not on.");
                foreach (var item in body.Where(p => p.Value is JsonArray).SelectMany(p => p.Value!.AsArray().OfType<JsonObject>()
                             .Select(item => (List: p.Key, Item: item))).ToList())
                    if (SecretCell(data, item.List, item.Item) is { } cell)
                    {
                        cell.Row[cell.Column] = item.Item[cell.Column]?.DeepClone();
                        cell.Row["updated_at"] = NewStamp();
                    }
                data.Vault["enabled"] = true;
                data.Vault["salt"] = (string?)body["salt_hex"];
                data.Vault["kdf"] = (string?)body["kdf"];
                data.Vault["verifier"] = (string?)body["verifier"];
                data.Vault["wrap_recovery"] = (string?)body["wrap_recovery"];
                return Ok(new { ok = true });
            }
            case ("POST", "vault", 2) when route[1] == "seal":
                return Seal(data, body);
            case ("PUT", "vault", 2) when route[1] == "recovery":
                if ((bool?)data.Vault["enabled"] != true || (string?)body["salt_hex"] != (string?)data.Vault["salt"])
                    return Error(409, "vault_changed", "The vault was changed elsewhere.");
                data.Vault["wrap_recovery"] = (string?)body["wrap"];
                return Ok(new { ok = true });
        }
        return HandlePeople(request, body, me, db, route);
    }

    /// <summary>Everything the program shows of the database, with the caller's access; secrets only for a reader who may reveal them.</summary>
    private object Catalog(Database db)
    {
        var data = db.Data;
        var admin = db.IsAdmin;
        return new
        {
            access = new { role = db.Role, is_admin = admin, can_edit = db.Role != "viewer", can_reveal_passwords = admin },
            vault = data.Vault,
            connections = data.Connections.Values.Select(row =>
            {
                var listed = Listed(db, row, admin);
                // A connection with a credential hands on the credential's password, under the credential's slot.
                var credential = (int?)row["credential_id"] is { } cid ? data.Credentials.GetValueOrDefault(cid) : null;
                var source = credential ?? row;
                listed["credential_name"] = credential?["name"]?.DeepClone();
                listed["secret_slot"] = credential is null ? "clients" : "credentials";
                listed["secret_uid"] = source["item_uid"]?.DeepClone();
                listed["password"] = admin ? source["password"]?.DeepClone() : null;
                listed["password_state"] = SecretState((string?)source["password"]);
                return listed;
            }).ToArray(),
            credentials = data.Credentials.Values.Select(row =>
            {
                var listed = Listed(db, row, admin);
                listed["password_state"] = SecretState((string?)row["password"]);
                return listed;
            }).ToArray(),
            snippets = data.Snippets.Values.ToArray(),
            can_manage_snippets = admin,
            ai_keys = data.AiKeys.Values.ToArray(),
            conn_folders = FolderPaths(data, "conn"),
            cred_folders = FolderPaths(data, "cred"),
            folder_credentials = data.FolderCredentials.Select(f => new { path = f.Key, credential_id = f.Value }).ToArray(),
            folder_state = data.Layout.GetValueOrDefault("folder-state").Value,
            item_order = data.Layout.GetValueOrDefault("item-order").Value,
            server_time = DateTime.UtcNow.ToString("O"),
            folder_state_base = data.Layout.GetValueOrDefault("folder-state").Base,
            item_order_base = data.Layout.GetValueOrDefault("item-order").Base,
            folder_colors = data.Colors["conn"].Select(c => new { path = c.Key, color = c.Value }).ToArray(),
            cred_folder_colors = data.Colors["cred"].Select(c => new { path = c.Key, color = c.Value }).ToArray(),
        };
    }

    /// <summary>A connection or credential row as listed: its owner's name, and its secrets only when the reader may reveal them.</summary>
    private JsonObject Listed(Database db, JsonObject row, bool reveal)
    {
        var listed = row.DeepClone().AsObject();
        var (name, exists) = OwnerName(db, row["created_by"]);
        listed["created_by_name"] = name;
        listed["created_by_exists"] = exists;
        listed["revealed"] = reveal;
        if (!reveal)
            foreach (var secret in SecretFields.Where(listed.ContainsKey))
                listed[secret] = null;
        return listed;
    }

    private static string SecretState(string? stored) =>
        string.IsNullOrEmpty(stored) ? "empty" : stored.StartsWith("mp:", StringComparison.Ordinal) ? "encrypted" : "plain";

    /// <summary>The stored folders of a tree and the folders its rows sit in.</summary>
    private static string[] FolderPaths(DataRows data, string tree) =>
        data.Folders[tree].Concat((tree == "conn" ? data.Connections : data.Credentials).Values.Select(r => (string?)r["group"] ?? ""))
            .Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Takes what the request names into the row (a field left out keeps its value); the wire's names become the catalog's.</summary>
    private static void Apply(JsonObject row, JsonObject body, string list)
    {
        foreach (var (key, value) in body)
        {
            var name = key switch { "group_name" => "group", "uid" when list == "snippets" => "item_uid", _ => key };
            if (name is "id" or "base_updated_at" or "created_by" or "created_stamp" or "updated_at") continue;
            row[name] = name == "ssh_is_jump_host" ? (JsonNode)(value is not null && (int)value != 0) : value?.DeepClone();
        }
    }

    private static bool IsStale(JsonObject row, string? baseUpdatedAt) =>
        baseUpdatedAt is not null && baseUpdatedAt != (string?)row["updated_at"];

    /// <summary>The answer the client reads as "changed (or deleted) elsewhere".</summary>
    private static LoopbackResponse Conflict(string entity, int id, JsonObject? row) =>
        new(409, JsonSerializer.Serialize(new
        {
            message = row is null ? "This item was deleted elsewhere." : "This item was changed elsewhere.",
            error = "conflict", entity, id, updated_at = (string?)row?["updated_at"], deleted = row is null,
        }, Json));

    private object WriteAnswer(Database db, JsonObject row)
    {
        var (name, exists) = OwnerName(db, row["created_by"]);
        return new
        {
            ok = true, id = (int)row["id"]!, updated_at = (string?)row["updated_at"], created_by = (int?)row["created_by"],
            created_by_name = name, created_by_exists = exists, created_stamp = (string?)row["created_stamp"],
        };
    }

    /// <summary>An owner id names the database's account or one of its program users.</summary>
    private static (string? Name, bool Exists) OwnerName(Database db, JsonNode? createdBy)
    {
        if ((int?)createdBy is not { } id) return (null, false);
        if (id == db.Owner.Id) return (db.Owner.Email, true);
        return db.Data.ProgramUsers.TryGetValue(id, out var user) ? ((string?)user["login"], true) : (null, false);
    }

    private LoopbackResponse DeleteFolder(DataRows data, string tree, string path, bool cascade)
    {
        if (!data.Folders.TryGetValue(tree, out var folders)) return Error(400, "bad_kind", "No such folder tree.");
        if (!cascade)
        {
            folders.Remove(path);
            return Ok(new { ok = true });
        }
        folders.RemoveWhere(p => IsUnder(p, path));
        var rows = tree == "conn" ? data.Connections : data.Credentials;
        foreach (var id in rows.Where(r => IsUnder((string?)r.Value["group"] ?? "", path)).Select(r => r.Key).ToList())
            rows.Remove(id);
        foreach (var colored in data.Colors[tree].Keys.Where(p => IsUnder(p, path)).ToList())
            data.Colors[tree].Remove(colored);
        if (tree == "conn")
            foreach (var credited in data.FolderCredentials.Keys.Where(p => IsUnder(p, path)).ToList())
                data.FolderCredentials.Remove(credited);
        return Ok(new { ok = true });
    }

    /// <summary>Moves a folder with everything under it: its rows, colours, folder credentials and the rights granted on it.</summary>
    private LoopbackResponse RenameFolder(DataRows data, string tree, string oldPath, string newPath)
    {
        if (!data.Folders.TryGetValue(tree, out var folders)) return Error(400, "bad_kind", "No such folder tree.");
        if (oldPath.Length == 0 || newPath.Length == 0) return Error(400, "bad_path", "A folder path is required.");
        string Move(string p) => newPath + p[oldPath.Length..];
        foreach (var p in folders.Where(p => IsUnder(p, oldPath)).ToList())
        {
            folders.Remove(p);
            folders.Add(Move(p));
        }
        foreach (var row in (tree == "conn" ? data.Connections : data.Credentials).Values.Where(r => IsUnder((string?)r["group"] ?? "", oldPath)))
        {
            row["group"] = Move((string)row["group"]!);
            row["updated_at"] = NewStamp();
        }
        MoveKeys(data.Colors[tree]);
        if (tree == "conn") MoveKeys(data.FolderCredentials);
        foreach (var grant in data.Grants().Where(g => (string?)g["scope"] == tree && IsUnder((string?)g["path"] ?? "", oldPath)))
            grant["path"] = Move((string)grant["path"]!);
        return Ok(new { ok = true });

        void MoveKeys<T>(Dictionary<string, T> map)
        {
            foreach (var p in map.Keys.Where(p => IsUnder(p, oldPath)).ToList())
            {
                map.Remove(p, out var value);
                map[Move(p)] = value!;
            }
        }
    }

    /// <summary>A path is under a folder when it is the folder or lies below it (ignoring case).</summary>
    private static bool IsUnder(string path, string folder) =>
        folder.Length > 0 && (string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
                              || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Replaces stored secrets with the values sealed under the vault, row by row: only a value
    /// that is still the one the caller read, and not sealed already.
    /// </summary>
    private LoopbackResponse Seal(DataRows data, JsonObject body)
    {
        if ((bool?)data.Vault["enabled"] != true) return Error(409, "vault_required", "Turn the vault on first.");
        if ((string?)body["salt"] != (string?)data.Vault["salt"]) return Error(409, "vault_changed", "The vault was changed elsewhere.");
        var items = body.Where(p => p.Value is JsonArray)
            .SelectMany(p => p.Value!.AsArray().OfType<JsonObject>().Select(item => (List: p.Key, Item: item))).ToList();
        if (items.Any(i => !((string?)i.Item[SecretColumn(i.Item) ?? ""] ?? "").StartsWith("mp:", StringComparison.Ordinal)))
            return Error(400, "vault_seal_required", "Only values sealed under the vault are taken.");
        var sealedCount = 0;
        var uncovered = new List<object>();
        foreach (var (list, item) in items)
        {
            var cell = SecretCell(data, list, item);
            var now = cell is { } c ? (string?)c.Row[c.Column] : null;
            var reason = cell is null ? "not_found"
                : now != (string?)item["old"] ? "changed"
                : now is not null && now.StartsWith("mp:", StringComparison.Ordinal) ? "already_sealed"
                : null;
            if (reason is not null)
            {
                uncovered.Add(new { slot = list, id = (int?)item["id"], reason });
                continue;
            }
            cell!.Value.Row[cell.Value.Column] = item[cell.Value.Column]!.DeepClone();
            cell.Value.Row["updated_at"] = NewStamp();
            sealedCount++;
        }
        return Ok(new { @sealed = sealedCount, uncovered });
    }

    /// <summary>The row and column a vault list item writes: the list names the table, the item's one value field the column.</summary>
    private static (JsonObject Row, string Column)? SecretCell(DataRows data, string list, JsonObject item)
    {
        var table = list.StartsWith("client", StringComparison.Ordinal) ? data.Connections
            : list.StartsWith("credential", StringComparison.Ordinal) ? data.Credentials
            : list == "ai_keys" ? data.AiKeys : null;
        return table is not null && SecretColumn(item) is { } column && (int?)item["id"] is { } id && table.TryGetValue(id, out var row)
            ? (row, column) : null;
    }

    private static string? SecretColumn(JsonObject item) => item.Select(p => p.Key).FirstOrDefault(k => k is not ("id" or "old"));

    private static int NewId() => (int)Interlocked.Increment(ref s_ids);

    /// <summary>A new version stamp: the time, always later than the last one given.</summary>
    private string NewStamp()
    {
        var now = DateTime.UtcNow;
        _lastStamp = now > _lastStamp ? now : _lastStamp.AddTicks(1);
        return _lastStamp.ToString("O");
    }

    /// <summary>What one database holds.</summary>
    private sealed class DataRows
    {
        public Dictionary<int, JsonObject> Connections { get; } = new();
        public Dictionary<int, JsonObject> Credentials { get; } = new();
        public Dictionary<int, JsonObject> Snippets { get; } = new();
        public Dictionary<int, JsonObject> AiKeys { get; } = new();

        /// <summary>The stored folders of the "conn" and "cred" trees.</summary>
        public Dictionary<string, HashSet<string>> Folders { get; } = new()
        {
            ["conn"] = new(StringComparer.OrdinalIgnoreCase), ["cred"] = new(StringComparer.OrdinalIgnoreCase),
        };

        public Dictionary<string, Dictionary<string, string>> Colors { get; } = new()
        {
            ["conn"] = new(StringComparer.OrdinalIgnoreCase), ["cred"] = new(StringComparer.OrdinalIgnoreCase),
        };

        public Dictionary<string, int> FolderCredentials { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The folder-state and item-order blobs with the base each was saved under.</summary>
        public Dictionary<string, (string? Value, string? Base)> Layout { get; } = new();

        public JsonObject Vault { get; } = new() { ["enabled"] = false };

        public Dictionary<int, JsonObject> ProgramUsers { get; } = new();
        public Dictionary<string, JsonObject> Members { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<int, UserGroup> Groups { get; } = new();

        public Dictionary<int, JsonObject> Table(string list) => list switch
        {
            "connections" => Connections,
            "credentials" => Credentials,
            _ => Snippets,
        };

        /// <summary>Every folder grant of the program users, members and groups.</summary>
        public IEnumerable<JsonObject> Grants() =>
            ProgramUsers.Values.Concat(Members.Values).Select(p => p["grants"] as JsonArray ?? [])
                .Concat(Groups.Values.Select(g => g.Grants))
                .SelectMany(grants => grants.OfType<JsonObject>());
    }
}
