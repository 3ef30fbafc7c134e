namespace WelbeNo.Core;

// Reusable plane storage, filled frame after frame.
public sealed class PlaneBuffers
{
    /// <summary>
    /// Start empty rather than null so the first fill can compare lengths and grow without a null
    /// check; arrays are replaced, not shrunk, as frame sizes change.
    /// </summary>
    internal byte[] Y = Array.Empty<byte>();
    internal byte[] U = Array.Empty<byte>();
    internal byte[] V = Array.Empty<byte>();
}
