using System.Text.Json;

namespace TerminalManager.Services.BraromexLink;

public sealed class BraromexLinkException : Exception
{
    /// <summary>
    /// The message always starts with "BURSUlink:" and the failure name, adding the detail only
    /// when it is non-empty.
    /// </summary>
    public BraromexLinkException(BraromexLinkFailure failure, string? detail = null)
        : base($"BURSUlink: {failure}{(string.IsNullOrEmpty(detail) ? "" : ": " + detail)}")
    {
        Failure = failure;
        Detail = detail;
    }

    public BraromexLinkFailure Failure { get; }
    public string? Detail { get; }

    /// <summary>
    /// What is known about the agent when it could not be reached, so these travel with the
    /// error instead of being looked up again.
    /// </summary>
    public string? AgentName { get; init; }
    /// <summary>
    /// Null when the agent was never seen; the message then says only that it is offline.
    /// </summary>
    public DateTime? AgentLastSeenUtc { get; init; }

    /// <summary>
    /// Whether the agent was believed to be online at the time.
    /// </summary>
    public bool AgentOnline { get; init; } = true;
}
