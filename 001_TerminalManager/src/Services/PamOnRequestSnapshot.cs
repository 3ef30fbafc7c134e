using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// What the PAM gateway last said about access on request: the servers that can be requested,
/// and the requests of the signed-in person. Swapped whole, so readers never see half of a refresh.
/// </summary>
public sealed record PamOnRequestSnapshot(PamRequestable Requestable, IReadOnlyList<PamRequestInfo> Mine)
{
    /// <summary>Nothing requestable and no requests: the state before the first read and after a failed one.</summary>
    public static PamOnRequestSnapshot Empty { get; } = new(
        PamRequestable.Empty, Array.Empty<PamRequestInfo>());
}
