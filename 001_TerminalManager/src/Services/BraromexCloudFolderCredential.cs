using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>
/// The credential a connection folder hands to the connections inside it.
/// </summary>
public sealed record BraromexCloudFolderCredential(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("credential_id")] int CredentialId);
