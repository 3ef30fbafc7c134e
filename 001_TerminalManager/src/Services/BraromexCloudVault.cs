using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// The hosted database's vault as the portal keeps it: whether it is on, and the salt, verifier and
/// key-derivation name a device needs to prove it holds the vault key.
/// </summary>
public sealed record BraromexCloudVault(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("salt")] string? Salt,
    [property: JsonPropertyName("verifier")] string? Verifier,
    [property: JsonPropertyName("kdf")] string? Kdf,
    [property: JsonPropertyName("wrap_recovery")] string? WrapRecovery = null);
