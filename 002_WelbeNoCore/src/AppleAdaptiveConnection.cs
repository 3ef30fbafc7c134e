/*
 * Holds the parts of one established adaptive connection: the control session, the media session,
 * the negotiation result and the attempt number. Disposal releases the media session first, then
 * the control session, awaiting each in turn.
 */
namespace WelbeNo.Core;

public sealed record AdaptiveMediaStartResult(
    byte[] ServerAnswer,
    Guid SessionId,
    AdaptiveCanvasInfo Canvas);

public sealed record AdaptiveConnectionProgress(
    int Attempt,
    int MaximumAttempts,
    string Stage);

public sealed record VideoDatagramSummary(int Length, byte PayloadType, bool IsRtcp, bool Authenticated);

public sealed class AppleAdaptiveConnection : IAsyncDisposable
{
    internal AppleAdaptiveConnection(AppleSession control, AppleAdaptiveMediaSession media,
        AdaptiveMediaStartResult negotiation, int attempt)
    {
        Control = control;
        Media = media;
        Negotiation = negotiation;
        Attempt = attempt;
    }

    public AppleSession Control { get; }
    /// <summary>
    /// The constructor does not take this value, so it can only be set through an object
    /// initializer.
    /// </summary>
    public bool MacDrawsCursor { get; init; }
    public AppleAdaptiveMediaSession Media { get; }
    public AdaptiveMediaStartResult Negotiation { get; }
    public int Attempt { get; }

    public async ValueTask DisposeAsync()
    {
        await Media.DisposeAsync().ConfigureAwait(false);
        await Control.DisposeAsync().ConfigureAwait(false);
    }
}
