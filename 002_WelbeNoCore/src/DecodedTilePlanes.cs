namespace WelbeNo.Core;

/// <summary>
/// One decoded tile held in its own planar buffers for the duration of a
/// composite.
/// </summary>
public sealed record DecodedTilePlanes(int TileIndex, ushort Donl, DecodedVideoPlanes Planes)
{
    /// <summary>
    /// Substituted because the receiver is not yet authorized. See
    /// <see cref="DecodedTileFrame.Withheld"/>.
    /// </summary>
    public bool Withheld { get; init; }
}
