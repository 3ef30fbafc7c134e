using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// The master-password vault of a cloud database as the catalog carries it: whether it is on,
/// its salt, verifier and key derivation, and the recovery wrap of its key.
/// </summary>
public sealed record BraromexCloudVault(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("salt")] string? Salt,
    [property: JsonPropertyName("verifier")] string? Verifier,
    [property: JsonPropertyName("kdf")] string? Kdf,
    [property: JsonPropertyName("wrap_recovery")] string? WrapRecovery = null);
