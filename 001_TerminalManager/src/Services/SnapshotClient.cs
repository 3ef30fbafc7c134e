namespace TerminalManager.Services;

/// <summary>
/// Snapshot of one profile row. As a positional record it compares by value across every member, so
/// two snapshots are equal only when all fields match, secret fields included. The trailing
/// parameters default to null or 0, so callers that pass only the first fourteen still compile.
/// </summary>
internal sealed record SnapshotClient(
    int Id,
    string Name,
    string Type,
    string Host,
    int Port,
    string Username,
    string Password,
    string GroupName,
    string Notes,
    string CreatedAt,
    int? CredentialId,
    int IsFavorite,
    string Tags,
    string? LastConnectedAt,
    // Per-host SSH override (migrace 10, v5.0.x) — NULL = global SSH settings.
    string? SshAuthMethod = null,
    string? SshPrivateKeyPath = null,
    string? SshKeyPassphrase = null,
    int? SshKeepAliveSeconds = null,
    int? SshConnectTimeoutSeconds = null,
    // v5.0.x — SSH jump host
    int? SshJumpHostId = null,
    int SshIsJumpHost = 0,
    // v5.0.x — terminal right-click
    string? TerminalRightClickMode = null,
    // v5.0.x — RDP options
    string? RdpOptions = null,
    string? ProtocolOptions = null,
    string? ItemUid = null,
    string? SshKey = null,
    int? CreatedBy = null,
    string? CreatedByLabel = null,
    string? UpdatedAt = null,
    // v5.5.10 observability: last-connect provenance
    string? LastConnectedBy = null, string? LastConnectedByAt = null,
    string? LinkAgentId = null,
    // v5.6.0 — cached agent OS.
    string? Os = null,
    int OsManual = 0,
    string? Icon = null, string? IconColor = null);
