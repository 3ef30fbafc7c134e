namespace WelbeNo.Core;

/// <summary>Canvas description supplied by an Apple inbound answer.</summary>
public sealed record AdaptiveCanvasInfo(int Width, int Height, int TileCount)
{
    /// <summary>
    /// All three values must be positive; a zero from a missing field means the canvas is not
    /// usable yet.
    /// </summary>
    public bool IsReady => Width > 0 && Height > 0 && TileCount > 0;
}

/// <summary>Diagnostic counters for Apple's multiplexed answer SDP.</summary>
public sealed record AdaptiveAnswerDiagnostics(
    int PlistMarkers,
    int ParsedPlists,
    int MediaBlobs,
    AdaptiveCanvasInfo Canvas);
