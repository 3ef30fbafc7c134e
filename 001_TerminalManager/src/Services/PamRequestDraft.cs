namespace TerminalManager.Services;

/// <summary>
/// What the member asks for: the server and account, the reason, the minutes (null for the
/// account's default), an optional start, an optional change ticket and the access it extends.
/// </summary>
public sealed record PamRequestDraft(
    Guid Server,
    Guid Account,
    string Reason,
    int? DurationMinutes,
    DateTimeOffset? StartAt,
    string? Ticket,
    Guid? Extends);
