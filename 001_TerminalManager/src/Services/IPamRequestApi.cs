using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// The gateway's request calls as the request windows and the flow use them.
/// </summary>
public interface IPamRequestApi
{
    Task<PamCreatedRequest> CreateAsync(PamRequestDraft draft, CancellationToken ct);

    Task<PamRequestInfo> GetAsync(Guid id, CancellationToken ct);

    /// <summary>Waits up to <paramref name="wait"/> for the request to change from the version <paramref name="since"/>.</summary>
    Task<PamRequestInfo> WaitAsync(Guid id, string? since, TimeSpan wait, CancellationToken ct);

    Task<PamRequestStateAnswer> CancelAsync(Guid id, CancellationToken ct);

    Task<PamRequestStateAnswer> ReleaseAsync(Guid id, CancellationToken ct);

    Task<IReadOnlyList<PamRequestInfo>> ListAsync(CancellationToken ct);

    Task<PamRequestable> RequestableAsync(CancellationToken ct);
}
