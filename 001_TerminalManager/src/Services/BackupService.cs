/*
 * Declares immutable positional records with value-based equality that carry credential, folder,
 * snippet and user data, where omitted trailing parameters fall back to null or fixed defaults.
 */
namespace TerminalManager.Services;

internal sealed record SnapshotCredential(int Id, string Name, string Username, string Password,
    string GroupName, string? TotpSecret = null, string? ItemUid = null, int? CreatedBy = null,
    string? CreatedByLabel = null, string? UpdatedAt = null,
    string? Kind = null, string? PrivateKey = null, string? KeyPassphrase = null,
    string? PublicKey = null, string? Comment = null);

/// <summary>
/// CredentialId is nullable, so a folder entry may carry a path with no credential id.
/// </summary>
internal sealed record SnapshotFolder(string Path, int? CredentialId, string? Color = null);

internal sealed record SnapshotSnippet(int Id, string Name, string Command, string Description, string GroupName,
    string? UpdatedAt = null);

/// <summary>
/// Flags are stored as ints rather than bools; CanManageSnippets defaults to 0 and AiEnabled to 1
/// when not supplied.
/// </summary>
internal sealed record SnapshotUser(int Id, string Username, string PasswordHash, string Salt, int IsAdmin,
    string AllowedGroups, int MustChangePassword, int CanEdit, int CanRevealPasswords,
    int CanManageSnippets = 0,
    int AiEnabled = 1);
