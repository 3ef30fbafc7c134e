/*
 * Describes one credential entry in JSON, with each property bound to a snake_case key through
 * JsonPropertyName. The first seven fields have no default. The later fields are optional
 * constructor parameters, so a payload that leaves them out still binds through the record's
 * constructor.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// CreatedByExists defaults to true rather than false. Revealed and CanEdit are nullable, so an
/// absent key stays distinct from an explicit false.
/// </summary>
public sealed record BraromexCloudCredentialDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("group")] string Group,
    [property: JsonPropertyName("password_state")] string PasswordState,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("item_uid")] string ItemUid,
    [property: JsonPropertyName("totp_secret")] string TotpSecret = null,
    [property: JsonPropertyName("updated_at")] string UpdatedAt = null,
    [property: JsonPropertyName("created_by")] int? CreatedBy = null,
    [property: JsonPropertyName("created_by_name")] string CreatedByName = null,
    [property: JsonPropertyName("created_by_exists")] bool CreatedByExists = true,
    [property: JsonPropertyName("revealed")] bool? Revealed = null,
    [property: JsonPropertyName("kind")] string Kind = null,
    [property: JsonPropertyName("private_key")] string PrivateKey = null,
    [property: JsonPropertyName("key_passphrase")] string KeyPassphrase = null,
    [property: JsonPropertyName("public_key")] string PublicKey = null,
    [property: JsonPropertyName("comment")] string Comment = null,
    [property: JsonPropertyName("created_stamp")] string CreatedStamp = null,
    [property: JsonPropertyName("can_edit")] bool? CanEdit = null);
