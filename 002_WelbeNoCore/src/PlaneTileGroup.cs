/*
 * Keeps the latest decoded planes for each tile of a picture, plus a sorted set of tile indexes
 * changed since the last Take. Add stores tiles, Take releases a full set once every slot is
 * filled, and a shape mismatch empties the group so mixed sizes never combine.
 */
using System.Collections.Generic;
using System.Linq;

namespace WelbeNo.Core;

internal sealed class PlaneTileGroup
{
    private readonly DecodedVideoPlanes?[] _planes;
    private readonly SortedSet<int> _changed = new();

    public PlaneTileGroup(int tileCount)
    {
        _planes = new DecodedVideoPlanes?[tileCount];
    }

    public bool HasChanges => _changed.Count > 0;

    /// <summary>
    /// True when a pending change already covers this index or a later one; with changes {0, 1},
    /// index 1 gives true and index 2 false.
    /// </summary>
    public bool StartsNewFrame(int tileIndex)
        => (uint)tileIndex < (uint)_planes.Length
           && _changed.Count > 0 && tileIndex <= _changed.Max;

    public bool Add(int tileIndex, DecodedVideoPlanes planes)
    {
        if ((uint)tileIndex >= (uint)_planes.Length)
        {
            return false;
        }

        var existing = _planes[tileIndex];
        var changedShape = _planes.Any(plane => plane is not null
                                                && (plane.Width != planes.Width
                                                    || plane.Layout != planes.Layout))
                           || existing is not null && existing.Height != planes.Height;
        if (changedShape)
        {
            Reset();
        }

        _planes[tileIndex] = planes;
        _changed.Add(tileIndex);
        return changedShape;
    }

    public DecodedPlanesUpdate? Take()
    {
        if (_changed.Count == 0 || _planes.Any(plane => plane is null))
        {
            return null;
        }

        var update = new DecodedPlanesUpdate(
            _planes.Select(plane => plane!).ToArray(),
            _changed.ToArray());
        // Only the change set is cleared; stored planes stay for later partial updates.
        _changed.Clear();
        return update;
    }

    public void Reset()
    {
        System.Array.Clear(_planes);
        _changed.Clear();
    }
}
