namespace WelbeNo.Core;

/// <summary>
/// One decoded tile, BGRA and display-sized, in tile-index order. A tile that
/// lost packets or references withheld by authorization is substituted from
/// the previous composite and flagged rather than dropped.
/// </summary>
public sealed record DecodedTileFrame(int TileIndex, ushort Donl, DecodedVideoFrame Frame)
{
    /// <summary>
    /// Concealed from the previous composite because its payload did not
    /// survive the network or the decoder.
    /// </summary>
    public bool Corrupt { get; init; }

    /// <summary>
    /// Substituted because the receiver is not yet authorized.
    /// </summary>
    public bool Withheld { get; init; }
}
