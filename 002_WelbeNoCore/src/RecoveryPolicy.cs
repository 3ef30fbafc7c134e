namespace WelbeNo.Core;

/// <summary>
/// The decision of whether the connection should be recovered now, factored
/// out of ConnectionSession so it can be verified directly.
///
/// Stream recovery is only meaningful once the stream has started: the update
/// request it needs names the framebuffer size announced at start-up.
/// </summary>
public static class RecoveryPolicy
{
    /// <summary>
    /// Whether recovery should run.
    /// </summary>
    public static bool NeedsRecovery(
        bool streamStarted,
        bool explicitlyRequested,
        bool videoSilent,
        bool decoderStalled)
        => streamStarted && (explicitlyRequested || videoSilent || decoderStalled);
}
