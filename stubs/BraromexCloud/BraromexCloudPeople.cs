// Stands in for the BURSUcloud portal's people of a hosted database (/api/databases/{id}/members, program-users, user-groups, owner-candidates) and its support desk (/api/support/report).
using System.Text.Json.Nodes;
using Stubs.PamGateway;

namespace Stubs.BraromexCloud;

/// <summary>
/// Members (portal accounts, by e-mail) and program users (by login, with an id) of a database,
/// each with a role, rights and folder grants; user groups holding both; and the reports sent to
/// support, each answered with its own ticket number.
/// </summary>
public sealed partial class BraromexCloudStandIn
{
    private readonly List<(string Email, JsonObject Report)> _reports = new();

    private LoopbackResponse SupportReport(JsonNode? body, Account me)
    {
        if (body is not JsonObject report) return Error(400, "bad_request", "The report is empty.");
        _reports.Add((me.Email, report));
        return Ok(new { id = "R-" + _reports.Count.ToString("D5", System.Globalization.CultureInfo.InvariantCulture) });
    }

    private LoopbackResponse HandlePeople(LoopbackRequest request, JsonObject body, Account me, Database db, string[] route)
    {
        var data = db.Data;
        var named = route.Length == 2 ? Uri.UnescapeDataString(route[1]) : "";
        switch (request.Method, route.Length > 0 ? route[0] : "", route.Length)
        {
            case ("GET", "members", 1):
                return Ok(data.Members.Values.Select(m => ListedPerson(data, m, g => g.Members.Contains((string)m["email"]!))).ToArray());
            case ("POST", "members", 1):
            {
                var email = ((string?)body["username"] ?? "").Trim();
                if (email.Length == 0) return Error(400, "bad_request", "An e-mail is required.");
                if (!data.Members.TryGetValue(email, out var member)) data.Members[email] = member = new JsonObject { ["email"] = email };
                TakeRights(member, body);
                foreach (var group in data.Groups.Values)
                    if (GroupIds(body).Contains(group.Id)) group.Members.Add(email); else group.Members.Remove(email);
                return Ok(new { ok = true });
            }
            case ("DELETE", "members", 2):
                if (!data.Members.Remove(named)) return Error(404, "not_found", "No such member.");
                foreach (var group in data.Groups.Values) group.Members.Remove(named);
                return Ok(new { ok = true });
            case ("GET", "program-users", 1):
                return Ok(data.ProgramUsers.Values.Select(u => ListedPerson(data, u, g => g.Users.Contains((int)u["id"]!))).ToArray());
            case ("POST", "program-users", 1):
            {
                var login = ((string?)body["username"] ?? "").Trim();
                if (login.Length == 0) return Error(400, "bad_request", "A login is required.");
                var user = ProgramUser(data, login);
                if (user is null)
                {
                    user = new JsonObject { ["id"] = NewId(), ["login"] = login };
                    data.ProgramUsers[(int)user["id"]!] = user;
                }
                TakeRights(user, body);
                var id = (int)user["id"]!;
                foreach (var group in data.Groups.Values)
                    if (GroupIds(body).Contains(group.Id)) group.Users.Add(id); else group.Users.Remove(id);
                return Ok(new { ok = true, id });
            }
            case ("DELETE", "program-users", 2):
            {
                if (ProgramUser(data, named) is not { } user) return Error(404, "not_found", "No such program user.");
                var id = (int)user["id"]!;
                data.ProgramUsers.Remove(id);
                foreach (var group in data.Groups.Values) group.Users.Remove(id);
                return Ok(new { ok = true });
            }
            case ("GET", "user-groups", 1):
                return Ok(data.Groups.Values.Select(g => new
                {
                    id = g.Id, name = g.Name, description = g.Description, version = g.Version,
                    members = g.Members.ToArray(),
                    users = g.Users.Select(u => new { id = u, login = (string?)data.ProgramUsers.GetValueOrDefault(u)?["login"] }).ToArray(),
                    grants = g.Grants, can_manage_snippets = g.CanManageSnippets,
                }).ToArray());
            case ("POST", "user-groups", 1):
            {
                UserGroup? group;
                if ((int?)body["id"] is { } id)
                {
                    if (!data.Groups.TryGetValue(id, out group)) return Error(404, "not_found", "No such group.");
                    if ((string?)body["version"] is { } version && version != group.Version)
                        return Error(409, "conflict", "This group was changed elsewhere.");
                }
                else
                {
                    group = new UserGroup(NewId());
                    data.Groups[group.Id] = group;
                }
                group.Name = (string?)body["name"] ?? "";
                group.Description = (string?)body["description"] ?? "";
                group.CanManageSnippets = (bool?)body["can_manage_snippets"] == true;
                group.Grants = new JsonArray((body["grants"] as JsonArray ?? []).OfType<JsonObject>().Select(g => (JsonNode)new JsonObject
                {
                    ["scope"] = (string?)g["scope"], ["path"] = (string?)g["path"], ["view"] = (bool?)g["view"] == true,
                    ["edit"] = (bool?)g["edit"] == true, ["reveal"] = (bool?)g["reveal"] == true, ["wildcard"] = (bool?)g["wildcard"] == true,
                }).ToArray());
                group.Users = (body["users"] as JsonArray ?? []).Select(u => (int)u!).ToHashSet();
                group.Members = new HashSet<string>((body["members"] as JsonArray ?? []).Select(m => (string)m!), StringComparer.OrdinalIgnoreCase);
                group.Version = NewStamp();
                return Ok(new { ok = true, id = group.Id, updated_at = group.Version });
            }
            case ("DELETE", "user-groups", 2) when int.TryParse(route[1], out var id):
                return data.Groups.Remove(id) ? Ok(new { ok = true }) : Error(404, "not_found", "No such group.");
            case ("GET", "owner-candidates", 1):
            {
                // The account itself, and the program users who may edit in the folder (an admin anywhere).
                var tree = request.Query.GetValueOrDefault("scope") == "cred_group" ? "cred" : "conn";
                var folder = request.Query.GetValueOrDefault("folder") ?? "";
                var owners = new[] { new { id = (int)db.Owner.Id, name = db.Owner.Email } }
                    .Concat(data.ProgramUsers.Values
                        .Where(u => (string?)u["role"] == "admin" || MayEdit(data, u, tree, folder))
                        .Select(u => new { id = (int)u["id"]!, name = (string)u["login"]! }));
                return Ok(new { owners = owners.ToArray(), self = (int)me.Id });
            }
        }
        return Error(404, "not_found", "No such route.");
    }

    private static JsonObject? ProgramUser(DataRows data, string login) =>
        data.ProgramUsers.Values.FirstOrDefault(u => string.Equals((string?)u["login"], login, StringComparison.OrdinalIgnoreCase));

    private static HashSet<int> GroupIds(JsonObject body) =>
        (body["group_ids"] as JsonArray ?? []).Select(g => (int)g!).ToHashSet();

    /// <summary>A member or program user as listed: their own row and the groups they are in.</summary>
    private static JsonObject ListedPerson(DataRows data, JsonObject person, Func<UserGroup, bool> isIn)
    {
        var listed = person.DeepClone().AsObject();
        listed["groups"] = new JsonArray(data.Groups.Values.Where(isIn).Select(g => (JsonNode)g.Id).ToArray());
        return listed;
    }

    /// <summary>The role, rights and grants the Users window sends, in the names the lists answer with.</summary>
    private static void TakeRights(JsonObject person, JsonObject body)
    {
        person["role"] = (string?)body["role"] ?? "member";
        person["can_edit"] = (bool?)body["update"] == true;
        person["can_reveal"] = (bool?)body["show_passwords"] == true;
        person["can_manage_snippets"] = (bool?)body["send_snippets"] == true;
        person["ai_enabled"] = (bool?)body["enable_ai"];
        person["grants"] = new JsonArray((body["permissions"] as JsonArray ?? []).OfType<JsonObject>().Select(p => (JsonNode)new JsonObject
        {
            ["scope"] = (string?)p["type"], ["path"] = (string?)p["name"], ["view"] = (bool?)p["view"] == true,
            ["edit"] = (bool?)p["update"] == true, ["reveal"] = (bool?)p["show"] == true, ["wildcard"] = (bool?)p["wildcard"] == true,
        }).ToArray());
    }

    /// <summary>Whether a program user's own grants, or their groups', let them edit in the folder.</summary>
    private static bool MayEdit(DataRows data, JsonObject user, string tree, string folder)
    {
        var id = (int)user["id"]!;
        return (user["grants"] as JsonArray ?? []).OfType<JsonObject>()
            .Concat(data.Groups.Values.Where(g => g.Users.Contains(id)).SelectMany(g => g.Grants.OfType<JsonObject>()))
            .Any(g => (string?)g["scope"] == tree && (bool?)g["edit"] == true
                      && ((bool?)g["wildcard"] == true || string.IsNullOrEmpty((string?)g["path"]) || IsUnder(folder, (string)g["path"]!)));
    }

    private sealed class UserGroup(int id)
    {
        public int Id { get; } = id;
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public bool CanManageSnippets { get; set; }
        public string Version { get; set; } = "";
        public JsonArray Grants { get; set; } = [];
        public HashSet<int> Users { get; set; } = new();
        public HashSet<string> Members { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
