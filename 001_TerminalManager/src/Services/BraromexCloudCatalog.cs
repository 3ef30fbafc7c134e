using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// The data the Cloud page loads: read access, the vault, and the secret lists.
/// </summary>
public sealed record BraromexCloudCatalog(
    [property: JsonPropertyName("access")] BraromexCloudAccess Access,
    [property: JsonPropertyName("vault")] BraromexCloudVault Vault,
    [property: JsonPropertyName("connections")] List<BraromexCloudConnectionDto> Connections,
    [property: JsonPropertyName("credentials")] List<BraromexCloudCredentialDto> Credentials,
    [property: JsonPropertyName("snippets")] List<BraromexCloudSnippetDto> Snippets,
    [property: JsonPropertyName("can_manage_snippets")] bool CanManageSnippets,
    [property: JsonPropertyName("ai_keys")] List<BraromexCloudAiKey> AiKeys,
    [property: JsonPropertyName("conn_folders")] List<string> ConnFolders,
    [property: JsonPropertyName("cred_folders")] List<string> CredFolders,
    [property: JsonPropertyName("folder_credentials")] List<BraromexCloudFolderCredential> FolderCredentials,
    [property: JsonPropertyName("folder_state")] string? FolderState,
    [property: JsonPropertyName("item_order")] string? ItemOrder,
    [property: JsonPropertyName("server_time")] string? ServerTime = null,
    [property: JsonPropertyName("deleted")] List<BraromexCloudDeletedItem>? Deleted = null,
    [property: JsonPropertyName("folder_state_base")] string? FolderStateBase = null,
    [property: JsonPropertyName("item_order_base")] string? ItemOrderBase = null,
    [property: JsonPropertyName("per_item_reveal")] bool? PerItemReveal = null,
    [property: JsonPropertyName("snippet_uids")] bool? SnippetUids = null,
    // The user's standing database binding. Null when the user never bound one.
    [property: JsonPropertyName("database")] BraromexCloudCatalogDatabase? Database = null,
    [property: JsonPropertyName("folder_colors")] List<BraromexCloudFolderColor>? FolderColors = null,      // target color of every conn_folders path
    [property: JsonPropertyName("cred_folder_colors")] List<BraromexCloudFolderColor>? CredFolderColors = null, // target color of every cred_folders path
    [property: JsonPropertyName("per_item_edit")] bool? PerItemEdit = null
)
{
    /// <summary>Whether the asker may edit the row with this id. Null when the
    /// per-item rule is off or the id is not positive.</summary>
    public bool? EditRightOf(int id, bool? rowCanEdit)
        => PerItemEdit == true && id > 0 ? rowCanEdit : null;

    // Per-item edit right of a connection from the catalog's own list. Null means no per-item
    // answer: the rule is off (PerItemEdit null or false), the id is zero or negative, or no
    // connection with that id is listed.
    public bool? ConnectionEditRight(int id)
    {
        if (PerItemEdit != true || id <= 0) return null;
        // With duplicate ids the first match wins. A null Connections list, as deserialization can
        // leave it, yields null here rather than throwing.
        var r = Connections?.FirstOrDefault(d => d.Id == id);
        // A found row passes its CanEdit through as is, so a row without its own flag can still
        // give null.
        return r is null ? null : r.CanEdit;
    }

    // Same rule as ConnectionEditRight, looked up in Credentials instead.
    public bool? CredentialEditRight(int id)
    {
        // The per-item switch is checked first, so with the rule off the lists are never searched
        // and every id answers null.
        if (PerItemEdit != true || id <= 0) return null;
        var r = Credentials?.FirstOrDefault(d => d.Id == id);
        return r is null ? null : r.CanEdit;
    }
}

/// <summary>The user's standing database binding: its record id.</summary>
public sealed record BraromexCloudCatalogDatabase(
    [property: JsonPropertyName("id")] long? Id
);
