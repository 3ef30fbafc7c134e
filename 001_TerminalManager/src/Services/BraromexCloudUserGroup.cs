using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>One user group of a cloud database: its members (program users and portal e-mails) and folder grants.</summary>
public sealed record BraromexCloudUserGroup(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("version")] string? Version,
    [property: JsonPropertyName("members")] List<string>? Members,
    [property: JsonPropertyName("users")] List<BraromexCloudUserGroupUser>? Users,
    [property: JsonPropertyName("grants")] List<BraromexCloudGrant>? Grants,
    [property: JsonPropertyName("can_manage_snippets")] bool CanManageSnippets);

/// <summary>A program user in a cloud user group.</summary>
public sealed record BraromexCloudUserGroupUser(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("login")] string? Login = null);
