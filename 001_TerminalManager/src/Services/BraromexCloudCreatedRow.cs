using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>The portal's answer to a created connection, credential or snippet: its id, version and owner.</summary>
public sealed record BraromexCloudCreatedRow(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("updated_at")] string? UpdatedAt,
    [property: JsonPropertyName("created_by")] int? CreatedBy = null,
    [property: JsonPropertyName("created_by_name")] string? CreatedByName = null,
    [property: JsonPropertyName("created_by_exists")] bool CreatedByExists = true,
    [property: JsonPropertyName("type")] string? Type = null,
    [property: JsonPropertyName("logon_name_template")] string? LogonNameTemplate = null);
