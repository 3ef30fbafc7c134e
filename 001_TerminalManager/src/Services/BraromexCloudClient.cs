/*
 * Declares immutable records whose positional properties System.Text.Json binds to snake_case JSON
 * fields through JsonPropertyName attributes. BraromexCloudDatabaseInfo also derives a login
 * handle and a display string from its fields.
 */
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

public sealed record ApiSession(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("token_type")] string TokenType,
    [property: JsonPropertyName("expires_in_days")] int ExpiresInDays);

public sealed record BraromexCloudDatabaseInfo(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("db_name")] string DbName,
    [property: JsonPropertyName("handle")] string Handle,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("can_edit")] bool CanEdit,
    [property: JsonPropertyName("can_reveal_passwords")] bool CanRevealPasswords)
{
    /// <summary>
    /// Uses DbName when Handle is null, empty or whitespace, and otherwise trims Handle, so a
    /// Handle of " ops " gives "ops".
    /// </summary>
    public string LoginHandle => !string.IsNullOrWhiteSpace(Handle) ? Handle.Trim() : DbName;

    public override string ToString()
        => $"{Label} (@{LoginHandle}, {Status})";
}

/// <summary>
/// AiEnabled is nullable and defaults to null, so JSON without ai_enabled leaves it null rather
/// than false.
/// </summary>
public sealed record BraromexCloudAccess(
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("is_admin")] bool IsAdmin,
    [property: JsonPropertyName("can_edit")] bool CanEdit,
    [property: JsonPropertyName("can_reveal_passwords")] bool CanRevealPasswords,
    [property: JsonPropertyName("ai_enabled")] bool? AiEnabled = null);
