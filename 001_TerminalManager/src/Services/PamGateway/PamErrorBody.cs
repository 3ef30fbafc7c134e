namespace TerminalManager.Services.PamGateway;

/// <summary>
/// The standardized PAM error body: a code and message, with an optional fix hint, reason
/// and request id.
/// </summary>
internal sealed record PamErrorBody(
    string Code,
    string Message,
    string? Fix = null,
    string? Reason = null,
    string? RequestId = null);
