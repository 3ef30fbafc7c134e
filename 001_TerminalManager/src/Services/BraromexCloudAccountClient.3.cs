using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// The hosted database's data: its catalogue, connections, credentials and snippets, folders and
/// their layout, AI keys, the vault, user groups, program users and members, and owners. Every
/// route is under <c>api/databases/{id}/</c>; a write answers with the row's new version.
/// </summary>
public sealed partial class BraromexCloudAccountClient
{
    /// <summary>
    /// Set while many writes go out in a row (an import); the portal then defers its change
    /// notifications to the end of the batch.
    /// </summary>
    public bool BulkWrite { get; set; }

    public Task<BraromexCloudCatalog> CatalogAsync(long databaseId) =>
        SendAsync<BraromexCloudCatalog>(HttpMethod.Get, Db(databaseId, "catalog"), null);

    public Task PingDatabaseAsync(long databaseId) =>
        SendAsync<JsonElement>(HttpMethod.Get, Db(databaseId, "ping"), null);

    public Task<BraromexCloudConnectionDto> CreateConnectionAsync(long databaseId, object payload) =>
        SendAsync<BraromexCloudConnectionDto>(HttpMethod.Post, Db(databaseId, "connections"), payload);

    public Task<CloudWriteResult> UpdateConnectionAsync(long databaseId, int id, object payload) =>
        SendAsync<CloudWriteResult>(HttpMethod.Put, Db(databaseId, $"connections/{id}"), payload);

    public Task DeleteConnectionAsync(long databaseId, int id, string? baseUpdatedAt) =>
        SendAsync<JsonElement>(HttpMethod.Delete, Db(databaseId, $"connections/{id}") + Base(baseUpdatedAt), null);

    public Task<BraromexCloudCredentialDto> CreateCredentialAsync(long databaseId, object payload) =>
        SendAsync<BraromexCloudCredentialDto>(HttpMethod.Post, Db(databaseId, "credentials"), payload);

    public Task<CloudWriteResult> UpdateCredentialAsync(long databaseId, int id, object payload) =>
        SendAsync<CloudWriteResult>(HttpMethod.Put, Db(databaseId, $"credentials/{id}"), payload);

    public Task DeleteCredentialAsync(long databaseId, int id, string? baseUpdatedAt) =>
        SendAsync<JsonElement>(HttpMethod.Delete, Db(databaseId, $"credentials/{id}") + Base(baseUpdatedAt), null);

    public Task<BraromexCloudSnippetDto> CreateSnippetAsync(long databaseId, object payload) =>
        SendAsync<BraromexCloudSnippetDto>(HttpMethod.Post, Db(databaseId, "snippets"), payload);

    public Task<CloudWriteResult> UpdateSnippetAsync(long databaseId, int id, object payload) =>
        SendAsync<CloudWriteResult>(HttpMethod.Put, Db(databaseId, $"snippets/{id}"), payload);

    public Task DeleteSnippetAsync(long databaseId, int id, string? baseUpdatedAt) =>
        SendAsync<JsonElement>(HttpMethod.Delete, Db(databaseId, $"snippets/{id}") + Base(baseUpdatedAt), null);

    /// <summary>Records that this account just connected to the connection; the answer says when and as whom.</summary>
    public Task<BraromexCloudConnectionUse> MarkConnectedAsync(long databaseId, int id) =>
        SendAsync<BraromexCloudConnectionUse>(HttpMethod.Post, Db(databaseId, $"connections/{id}/connected"), null);

    /// <summary>Adds a folder path to the connection ("conn") or credential ("cred") tree.</summary>
    public Task AddFolderAsync(long databaseId, string kind, string path) =>
        SendAsync<JsonElement>(HttpMethod.Post, Db(databaseId, "folders"), new { kind, path });

    public Task DeleteFolderAsync(long databaseId, string kind, string path) =>
        SendAsync<JsonElement>(HttpMethod.Post, Db(databaseId, "folders/delete"), new { kind, path });

    public Task RenameFolderAsync(long databaseId, string kind, string oldPath, string newPath) =>
        SendAsync<JsonElement>(HttpMethod.Post, Db(databaseId, "folders/rename"), new { kind, old_path = oldPath, new_path = newPath });

    /// <summary>Deletes a folder with everything under it.</summary>
    public Task DeleteFolderCascadeAsync(long databaseId, string kind, string path) =>
        SendAsync<JsonElement>(HttpMethod.Post, Db(databaseId, "folders/delete"), new { kind, path, cascade = true });

    /// <summary>Sets (or with null clears) the credential a connection folder hands down.</summary>
    public Task SetFolderCredentialAsync(long databaseId, string path, int? credentialId) =>
        SendAsync<JsonElement>(HttpMethod.Put, Db(databaseId, "folders/credential"), new { path, credential_id = credentialId });

    public Task SetFolderColorAsync(long databaseId, string kind, string path, string? color) =>
        SendAsync<JsonElement>(HttpMethod.Put, Db(databaseId, "folders/color"), new { kind, path, color });

    /// <summary>Stores the folder open/closed state against the version last seen; the answer is the new version.</summary>
    public async Task<string?> SetFolderStateAsync(long databaseId, string value, string? baseVersion) =>
        (await SendAsync<BlobAnswer>(HttpMethod.Put, Db(databaseId, "folder-state"), new { value, @base = baseVersion })
            .ConfigureAwait(false)).Base;

    /// <summary>Stores the item order against the version last seen; the answer is the new version.</summary>
    public async Task<string?> SetItemOrderAsync(long databaseId, string value, string? baseVersion) =>
        (await SendAsync<BlobAnswer>(HttpMethod.Put, Db(databaseId, "item-order"), new { value, @base = baseVersion })
            .ConfigureAwait(false)).Base;

    public Task<CloudWriteResult> UpsertAiKeyAsync(long databaseId, object payload) =>
        SendAsync<CloudWriteResult>(HttpMethod.Post, Db(databaseId, "ai-keys"), payload);

    public Task SetActiveAiKeyAsync(long databaseId, int keyId) =>
        SendAsync<JsonElement>(HttpMethod.Post, Db(databaseId, $"ai-keys/{keyId}/active"), null);

    public Task DeleteAiKeyAsync(long databaseId, int keyId) =>
        SendAsync<JsonElement>(HttpMethod.Delete, Db(databaseId, $"ai-keys/{keyId}"), null);

    /// <summary>Turns the vault on with every secret sealed under the new key.</summary>
    public Task VaultEnableAsync(long databaseId, object body) =>
        SendAsync<JsonElement>(HttpMethod.Post, Db(databaseId, "vault/enable"), body);

    /// <summary>Replaces the vault key, with every secret sealed again under the new one.</summary>
    public Task VaultRekeyAsync(long databaseId, object body) =>
        SendAsync<JsonElement>(HttpMethod.Post, Db(databaseId, "vault/rekey"), body);

    /// <summary>Moves the given secrets under the vault key; the answer is the portal's report, if any.</summary>
    public async Task<string?> VaultSealAsync(long databaseId, object body)
    {
        var answer = await SendAsync<JsonElement>(HttpMethod.Post, Db(databaseId, "vault/seal"), body).ConfigureAwait(false);
        return answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("report", out var report)
            && report.ValueKind == JsonValueKind.String ? report.GetString() : null;
    }

    public Task VaultRecoveryWrapAsync(long databaseId, string saltHex, string wrap) =>
        SendAsync<JsonElement>(HttpMethod.Put, Db(databaseId, "vault/recovery"), new { salt_hex = saltHex, wrap });

    public Task<List<BraromexCloudUserGroup>> UserGroupsAsync(long databaseId) =>
        SendAsync<List<BraromexCloudUserGroup>>(HttpMethod.Get, Db(databaseId, "user-groups"), null);

    /// <summary>Creates or updates a user group; the answer is its id.</summary>
    public async Task<int> UpsertUserGroupAsync(long databaseId, object payload) =>
        (await SendAsync<CloudWriteResult>(HttpMethod.Post, Db(databaseId, "user-groups"), payload).ConfigureAwait(false)).Id
        ?? throw new JsonException("The portal answered without the group's id.");

    public Task DeleteUserGroupAsync(long databaseId, int id) =>
        SendAsync<JsonElement>(HttpMethod.Delete, Db(databaseId, $"user-groups/{id}"), null);

    public Task<List<BraromexCloudProgramUser>> ProgramUsersAsync(long databaseId) =>
        SendAsync<List<BraromexCloudProgramUser>>(HttpMethod.Get, Db(databaseId, "program-users"), null);

    public Task<List<BraromexCloudMember>> MembersAsync(long databaseId) =>
        SendAsync<List<BraromexCloudMember>>(HttpMethod.Get, Db(databaseId, "members"), null);

    /// <summary>Who a folder's (scope "conn_folder") or group's ("cred_group") records may be handed to, and who holds them now.</summary>
    internal Task<OwnerCandidatesResult> OwnerCandidatesAsync(long databaseId, string scope, string folder, CancellationToken ct) =>
        SendAsync<OwnerCandidatesResult>(HttpMethod.Get,
            Db(databaseId, $"owners?scope={Uri.EscapeDataString(scope)}&folder={Uri.EscapeDataString(folder)}"), null, ct: ct);

    private static string Db(long databaseId, string rest) => $"api/databases/{databaseId}/{rest}";

    private static string Base(string? baseUpdatedAt) =>
        string.IsNullOrEmpty(baseUpdatedAt) ? "" : "?base=" + Uri.EscapeDataString(baseUpdatedAt);

    private sealed record BlobAnswer([property: JsonPropertyName("base")] string? Base);
}
