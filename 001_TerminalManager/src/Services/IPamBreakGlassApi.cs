using TerminalManager.Services.PamGateway;

namespace TerminalManager.Services;

/// <summary>
/// The gateway's break glass call.
/// </summary>
public interface IPamBreakGlassApi
{
    Task<PamBreakGlassResult> BreakGlassAsync(PamBreakGlassDraft draft, CancellationToken ct);
}
