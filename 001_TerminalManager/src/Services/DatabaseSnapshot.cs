using System.Collections.Generic;

namespace TerminalManager.Services;

/// <summary>
/// In-memory representation of one user's database payload, decoupled from any
/// particular client instance so it can be stored once, merged, and applied to
/// any number of clients.
/// Collections and the metadata map are read-only by convention; callers must not
/// mutate the instances handed to them.
/// </summary>
internal sealed record DatabaseSnapshot(
    IReadOnlyList<SnapshotClient> Clients,
    IReadOnlyList<SnapshotCredential> Credentials,
    IReadOnlyList<SnapshotFolder> Folders,
    IReadOnlyList<SnapshotUser> Users,
    IReadOnlyList<SnapshotPermission> Permissions,
    IReadOnlyDictionary<string, string> Meta,
    IReadOnlyList<SnapshotSnippet>? Snippets = null,
    IReadOnlyList<string>? CredFolders = null,
    // Optional additions; all default to null so call sites that don't pass them
    // still construct a valid snapshot.
    IReadOnlyList<SnapshotAiKey>? AiKeys = null,
    IReadOnlyList<SnapshotUserGroup>? UserGroups = null,
    IReadOnlyList<SnapshotUserGroupMember>? UserGroupMembers = null,
    IReadOnlyList<SnapshotUserGroupPermission>? UserGroupPermissions = null,
    IReadOnlyDictionary<string, string>? CredFolderColors = null);

/// <summary>An AI provider API key as stored in a snapshot.</summary>
internal sealed record SnapshotAiKey(
    int Id,
    string Uid,
    int UserId,
    string Provider,
    string Label,
    string BaseUrl,
    string Model,
    string KeyCiphertext,
    int IsActive,
    string CreatedAt);
