using System.Text.Json.Serialization;

namespace TerminalManager.Services;

/// <summary>The credential a connection folder of a cloud database hands to the connections in it.</summary>
public sealed record BraromexCloudFolderCredential(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("credential_id")] int CredentialId);
