/*
 * Results from video work: decoded tiles (frames or planes) with the indices of tiles that
 * changed, or encoded bytes with a key flag.
 */
using System.Collections.Generic;

namespace WelbeNo.Core;

public sealed record DecodedVideoUpdate(
    IReadOnlyList<DecodedVideoFrame> Tiles,
    IReadOnlyList<int> ChangedTileIndices);

public sealed record DecodedPlanesUpdate(
    IReadOnlyList<DecodedVideoPlanes> Tiles,
    IReadOnlyList<int> ChangedTileIndices);

public sealed record EncodedVideoUpdate(
    byte[] AnnexB,
    bool IsKey);
