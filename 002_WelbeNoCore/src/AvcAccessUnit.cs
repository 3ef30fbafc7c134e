namespace WelbeNo.Core;

/// <summary>
/// One access unit of an H.264 stream: a single frame's worth of NAL units, sharing
/// one RTP timestamp.
/// </summary>
/// <param name="Timestamp">90 kHz RTP timestamp shared by every NAL unit in the AU.</param>
/// <param name="TileIndex">Apple static-wall tile index; -1 for a non-tiled stream.</param>
/// <param name="Units">Parameter sets and coded slices, in bitstream order.</param>
/// <param name="Ssrcs">Distinct SSRCs the units arrived by - >1 means real interleave.</param>
public sealed record AvcAccessUnit(
    uint Timestamp,
    int TileIndex,
    IReadOnlyList<AvcNalUnit> Units,
    IReadOnlyList<uint> Ssrcs)
{
    /// <summary>Set on the first AU decoded after a detected RTP sequence gap.</summary>
    public bool FollowsLoss { get; init; }
}
