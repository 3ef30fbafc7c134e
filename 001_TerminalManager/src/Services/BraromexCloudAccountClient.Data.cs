using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// The data API of one hosted database (api/databases/{id}/...): the catalog it answers reads
/// from, the writes of connections, credentials, snippets, folders, layout blobs and AI keys,
/// user groups and users, the vault, and the owner list. Updates and deletes carry the version
/// they were made against, so the portal refuses (409) a change to a row that moved since.
/// </summary>
public sealed partial class BraromexCloudAccountClient
{
    /// <summary>Set while a bulk write (an import) runs, so the portal may pace it instead of refusing it.</summary>
    public bool BulkWrite { get; set; }

    private static string Db(long databaseId) =>
        "api/databases/" + databaseId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string Row(long databaseId, string list, int id) =>
        Db(databaseId) + "/" + list + "/" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string WithBaseQuery(string path, string? baseUpdatedAt) =>
        baseUpdatedAt is null ? path : path + "?base=" + Uri.EscapeDataString(baseUpdatedAt);

    private Task<T> DataAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct = default) =>
        SendAsync<T>(method, BulkWrite && method != HttpMethod.Get ? path + (path.Contains('?') ? "&" : "?") + "bulk=1" : path, body, ct: ct);

    /// <summary>Everything the program shows of the database, with the caller's access.</summary>
    public Task<BraromexCloudCatalog> CatalogAsync(long databaseId) =>
        DataAsync<BraromexCloudCatalog>(HttpMethod.Get, Db(databaseId) + "/catalog", null);

    /// <summary>A cheap authenticated read of the database, to tell reachable from not.</summary>
    public Task PingDatabaseAsync(long databaseId) =>
        DataAsync<JsonElement>(HttpMethod.Get, Db(databaseId), null);

    public Task<BraromexCloudCreatedRow> CreateConnectionAsync(long databaseId, object payload) =>
        DataAsync<BraromexCloudCreatedRow>(HttpMethod.Post, Db(databaseId) + "/connections", payload);

    public Task<CloudWriteResult> UpdateConnectionAsync(long databaseId, int id, object payload) =>
        DataAsync<CloudWriteResult>(HttpMethod.Put, Row(databaseId, "connections", id), payload);

    public Task DeleteConnectionAsync(long databaseId, int id, string? baseUpdatedAt) =>
        DataAsync<JsonElement>(HttpMethod.Delete, WithBaseQuery(Row(databaseId, "connections", id), baseUpdatedAt), null);

    /// <summary>Records that the signed-in account opened the connection now; answers when and by whom it was last used.</summary>
    public async Task<BraromexCloudConnectionMark> MarkConnectedAsync(long databaseId, int id)
    {
        var use = await DataAsync<BraromexCloudConnectionUse>(HttpMethod.Post, Row(databaseId, "connections", id) + "/connected", new { })
            .ConfigureAwait(false);
        return new BraromexCloudConnectionMark(id, use.LastConnectedAt, use.LastConnectedBy);
    }

    public Task<BraromexCloudCreatedRow> CreateCredentialAsync(long databaseId, object payload) =>
        DataAsync<BraromexCloudCreatedRow>(HttpMethod.Post, Db(databaseId) + "/credentials", payload);

    public Task<CloudWriteResult> UpdateCredentialAsync(long databaseId, int id, object payload) =>
        DataAsync<CloudWriteResult>(HttpMethod.Put, Row(databaseId, "credentials", id), payload);

    public Task DeleteCredentialAsync(long databaseId, int id, string? baseUpdatedAt) =>
        DataAsync<JsonElement>(HttpMethod.Delete, WithBaseQuery(Row(databaseId, "credentials", id), baseUpdatedAt), null);

    public Task<BraromexCloudCreatedRow> CreateSnippetAsync(long databaseId, object payload) =>
        DataAsync<BraromexCloudCreatedRow>(HttpMethod.Post, Db(databaseId) + "/snippets", payload);

    public Task<CloudWriteResult> UpdateSnippetAsync(long databaseId, int id, object payload) =>
        DataAsync<CloudWriteResult>(HttpMethod.Put, Row(databaseId, "snippets", id), payload);

    public Task DeleteSnippetAsync(long databaseId, int id, string? baseUpdatedAt) =>
        DataAsync<JsonElement>(HttpMethod.Delete, WithBaseQuery(Row(databaseId, "snippets", id), baseUpdatedAt), null);

    /// <summary>Adds an empty folder to the "conn" or "cred" tree.</summary>
    public Task AddFolderAsync(long databaseId, string kind, string path) =>
        DataAsync<JsonElement>(HttpMethod.Post, Db(databaseId) + "/folders", new { kind, path });

    /// <summary>Removes an empty folder from the "conn" or "cred" tree.</summary>
    public Task DeleteFolderAsync(long databaseId, string kind, string path) =>
        DataAsync<JsonElement>(HttpMethod.Post, Db(databaseId) + "/folders/delete", new { kind, path });

    /// <summary>Removes a folder with everything in it.</summary>
    public Task DeleteFolderCascadeAsync(long databaseId, string kind, string path) =>
        DataAsync<JsonElement>(HttpMethod.Post, Db(databaseId) + "/folders/delete", new { kind, path, cascade = true });

    public Task RenameFolderAsync(long databaseId, string kind, string oldPath, string newPath) =>
        DataAsync<JsonElement>(HttpMethod.Post, Db(databaseId) + "/folders/rename", new { kind, oldPath, newPath });

    /// <summary>Sets (or with null clears) the credential a connection folder hands to its connections.</summary>
    public Task SetFolderCredentialAsync(long databaseId, string path, int? credentialId) =>
        DataAsync<JsonElement>(HttpMethod.Put, Db(databaseId) + "/folders/credential", new { path, credentialId });

    public Task SetFolderColorAsync(long databaseId, string kind, string path, string? color) =>
        DataAsync<JsonElement>(HttpMethod.Put, Db(databaseId) + "/folders/color", new { kind, path, color });

    /// <summary>Saves the folded-folder blob against the base last seen; answers the new base.</summary>
    public async Task<string?> SetFolderStateAsync(long databaseId, string value, string? baseFingerprint) =>
        (await DataAsync<LayoutAnswer>(HttpMethod.Put, Db(databaseId) + "/folder-state",
            new { value, @base = baseFingerprint }).ConfigureAwait(false)).Base;

    /// <summary>Saves the manual item order against the base last seen; answers the new base.</summary>
    public async Task<string?> SetItemOrderAsync(long databaseId, string value, string? baseFingerprint) =>
        (await DataAsync<LayoutAnswer>(HttpMethod.Put, Db(databaseId) + "/item-order",
            new { value, @base = baseFingerprint }).ConfigureAwait(false)).Base;

    public Task<CloudWriteResult> UpsertAiKeyAsync(long databaseId, object payload) =>
        DataAsync<CloudWriteResult>(HttpMethod.Post, Db(databaseId) + "/ai-keys", payload);

    public Task SetActiveAiKeyAsync(long databaseId, int keyId) =>
        DataAsync<JsonElement>(HttpMethod.Post, Row(databaseId, "ai-keys", keyId) + "/activate", new { });

    public Task DeleteAiKeyAsync(long databaseId, int keyId) =>
        DataAsync<JsonElement>(HttpMethod.Delete, Row(databaseId, "ai-keys", keyId), null);

    public Task<List<BraromexCloudUserGroup>> UserGroupsAsync(long databaseId) =>
        DataAsync<List<BraromexCloudUserGroup>>(HttpMethod.Get, Db(databaseId) + "/user-groups", null);

    /// <summary>Creates (no id) or updates a user group; answers its id.</summary>
    public async Task<int> UpsertUserGroupAsync(long databaseId, object payload) =>
        (await DataAsync<CloudWriteResult>(HttpMethod.Post, Db(databaseId) + "/user-groups", payload).ConfigureAwait(false)).Id
            ?? throw new JsonException("The portal saved the group without answering its id.");

    public Task DeleteUserGroupAsync(long databaseId, int id) =>
        DataAsync<JsonElement>(HttpMethod.Delete, Row(databaseId, "user-groups", id), null);

    public Task<List<BraromexCloudProgramUser>> ProgramUsersAsync(long databaseId) =>
        DataAsync<List<BraromexCloudProgramUser>>(HttpMethod.Get, Db(databaseId) + "/program-users", null);

    public Task<List<BraromexCloudMember>> MembersAsync(long databaseId) =>
        DataAsync<List<BraromexCloudMember>>(HttpMethod.Get, Db(databaseId) + "/members", null);

    /// <summary>The users a record in <paramref name="folder"/> can be handed to, and the caller's own id.</summary>
    public async Task<(List<BraromexCloudOwner> Owners, int? Self)> OwnerCandidatesAsync(long databaseId, string scope,
        string folder, CancellationToken ct = default)
    {
        var answer = await DataAsync<OwnerCandidatesResult>(HttpMethod.Get,
            Db(databaseId) + "/owner-candidates?scope=" + Uri.EscapeDataString(scope) + "&folder=" + Uri.EscapeDataString(folder),
            null, ct).ConfigureAwait(false);
        return (answer.Owners ?? new List<BraromexCloudOwner>(), answer.Self);
    }

    /// <summary>Turns the master-password vault on: its salt, derivation and verifier, and every secret sealed under it.</summary>
    public Task VaultEnableAsync(long databaseId, object body) =>
        DataAsync<JsonElement>(HttpMethod.Post, Db(databaseId) + "/vault/enable", body);

    /// <summary>Changes the vault key: new salt and verifier, and every secret re-sealed under the new key.</summary>
    public Task VaultRekeyAsync(long databaseId, object body) =>
        DataAsync<JsonElement>(HttpMethod.Post, Db(databaseId) + "/vault/rekey", body);

    /// <summary>Moves secrets the portal holds in the clear under the vault key; answers the portal's report.</summary>
    public async Task<string?> VaultSealAsync(long databaseId, object body) =>
        (await DataAsync<JsonElement>(HttpMethod.Post, Db(databaseId) + "/vault/seal", body).ConfigureAwait(false)).GetRawText();

    /// <summary>Stores the recovery wrap of the vault key made for <paramref name="saltHex"/>.</summary>
    public Task VaultRecoveryWrapAsync(long databaseId, string saltHex, string wrap) =>
        DataAsync<JsonElement>(HttpMethod.Put, Db(databaseId) + "/vault/recovery", new { saltHex, wrap });

    private sealed record LayoutAnswer([property: JsonPropertyName("base")] string? Base);
}
