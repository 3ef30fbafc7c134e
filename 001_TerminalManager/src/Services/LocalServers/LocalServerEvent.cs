using System;

namespace TerminalManager.Services.LocalServers;

/// <summary>What the activity log shows and the event hook carries. </summary>
public sealed record LocalServerEvent(DateTimeOffset Time, LocalServerKind Kind, LocalServerEventCode Code, string? Client = null, string? File = null, long Bytes = 0, string? Detail = null);
