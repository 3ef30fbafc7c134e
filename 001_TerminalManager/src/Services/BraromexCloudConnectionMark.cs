namespace TerminalManager.Services;

/// <summary>The portal's answer to "this connection was just opened": when and by whom it was last used.</summary>
public sealed record BraromexCloudConnectionMark(int Id, string? LastConnectedAt, string? LastConnectedBy);
