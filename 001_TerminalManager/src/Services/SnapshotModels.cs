using System.Text.Json.Serialization;

namespace TerminalManager.Services;

// Wire shapes of the gateway snapshot export: user permissions, user groups, group memberships
// and group permissions.
internal sealed record SnapshotPermission
    (int UserId, string Scope, string Path, int CanView, int CanEdit, int CanRevealPasswords);

/// <summary>
/// Source and ExternalId may be null for groups not linked to an external directory.
/// </summary>
internal sealed record SnapshotUserGroup
    (int Id, string Name, string Description, int CanManageSnippets, string? Source, string? ExternalId);

/// <summary>
/// A member is identified by UserId or PortalUserId, so either may be null.
/// </summary>
internal sealed record SnapshotUserGroupMember(int GroupId, int? UserId, long? PortalUserId, string? Source);

internal sealed record SnapshotUserGroupPermission
    (int GroupId, string Scope, string Path, int CanView, int CanEdit, int CanRevealPasswords);
