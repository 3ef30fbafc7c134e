using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// One AI provider key of the hosted database; the key itself only as ciphertext.
/// </summary>
public sealed record BraromexCloudAiKey(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("uid")] string Uid,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("base_url")] string? BaseUrl,
    [property: JsonPropertyName("model")] string? Model,
    [property: JsonPropertyName("is_active")] bool IsActive,
    [property: JsonPropertyName("key_ciphertext")] string? KeyCiphertext);
