/*
 * Describes one saved command snippet in JSON, with each snake_case key mapped to a record
 * property through JsonPropertyName.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// Only the last three fields are optional, and each defaults to null when the payload leaves it
/// out.
/// </summary>
public sealed record BraromexCloudSnippetDto(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("command")] string Command,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("group")] string Group,
    [property: JsonPropertyName("updated_at")] string UpdatedAt = null,
    [property: JsonPropertyName("item_uid")] string ItemUid = null,
    [property: JsonPropertyName("created_stamp")] string CreatedStamp = null);
