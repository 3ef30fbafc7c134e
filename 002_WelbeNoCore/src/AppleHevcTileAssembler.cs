namespace WelbeNo.Core;

/// <summary>
/// Groups RTP packets from independently encoded multi-stream UDP ports
/// by SSRC and RTP timestamp, ordering each group by sequence number and
/// releasing an access unit once its marker packet has arrived and its
/// sequence run is contiguous.
/// </summary>
public sealed class AppleHevcTileAssembler
{
    /// <summary>
    /// Caps one timestamp group at 8 MiB; the group is dropped once its payload bytes pass this.
    /// </summary>
    public const int MaximumAccessUnitBytes = 8 * 1024 * 1024;
    public const int MaximumPendingBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Caps one group at 4096 distinct sequence numbers, so a single runaway timestamp cannot fill
    /// the pending pool.
    /// </summary>
    public const int MaximumAccessUnitPackets = 4096;
    public const int MaximumPendingPackets = 16 * 1024;

    private readonly AppleHevcDepayloader _depayloader = new();
    private readonly Dictionary<(uint Ssrc, uint Timestamp), PendingAccessUnit> _pending = [];
    private readonly Queue<HevcAccessUnit> _ready = [];
    private readonly HashSet<uint> _observedSsrcs = [];
    private readonly Dictionary<uint, int> _ssrcToTile = [];
    private readonly int _tileCount;
    private long _arrivalCounter;
    private long _droppedIncompleteAccessUnits;
    private int _recoveryNeeded;

    public long DroppedIncompleteAccessUnits =>
        Interlocked.Read(ref _droppedIncompleteAccessUnits);

    public long PendingBytes =>
        _pending.Values.Sum(static unit => unit.Bytes);

    public int PendingPackets =>
        _pending.Values.Sum(static unit => unit.Packets.Count);

    public long OpenFragmentBytes => _depayloader.OpenFragmentBytes;

    public AppleHevcTileAssembler(int tileCount = 4)
    {
        if (tileCount is < 1 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(tileCount));
        }

        _tileCount = tileCount;
    }

    internal int TrackedSsrcCount =>
        Math.Max(_observedSsrcs.Count, _ssrcToTile.Count);

    /// <summary>
    /// Returns at most one ready access unit per call; when one push completes several groups, the
    /// rest stay queued for later pushes or TryTakeReady.
    /// </summary>
    public HevcAccessUnit? Push(DecryptedRtpPacket packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // Once the tile map is established, packets from SSRCs outside it
        // are ignored.
        if (_ssrcToTile.Count != 0 && !_ssrcToTile.ContainsKey(packet.Ssrc))
        {
            return _ready.Count == 0 ? null : _ready.Dequeue();
        }

        _observedSsrcs.Add(packet.Ssrc);
        // Runs before grouping so that the packet that completes the tile map can already count
        // toward a flush.
        EstablishTileMap();
        var key = (packet.Ssrc, packet.Timestamp);
        if (!_pending.TryGetValue(key, out var group))
        {
            // Arrival numbers start at 1 and only grow, giving flush and prune a stable
            // oldest-first order across all SSRCs.
            group = new PendingAccessUnit(++_arrivalCounter);
            _pending[key] = group;
        }
        if (!group.TryAdd(packet))
        {
            // Exceeding the per-group byte or packet cap discards the whole group, counting it as
            // dropped and latching recovery.
            Drop(key);
        }
        FlushCompletedGroups();
        Prune();
        return _ready.Count == 0 ? null : _ready.Dequeue();
    }

    /// <summary>
    /// True once the assembler has had to discard an incomplete timestamp
    /// group since the last call; reading clears the latch.
    /// </summary>
    public bool ConsumeRecoveryNeeded() =>
        Interlocked.Exchange(ref _recoveryNeeded, 0) != 0;

    public bool TryTakeReady(out HevcAccessUnit accessUnit) =>
        _ready.TryDequeue(out accessUnit!);

    public void Reset()
    {
        _observedSsrcs.Clear();
        _ssrcToTile.Clear();
        // Bumped on reset as well, so any holder of an older snapshot sees the map change even
        // though it is now empty.
        TileMapVersion++;
        _pending.Clear();
        _ready.Clear();
        _depayloader.Reset();
        Interlocked.Exchange(ref _recoveryNeeded, 0);
    }

    private void EstablishTileMap()
    {
        // The map is fixed once, from the first _tileCount distinct SSRCs seen; later SSRCs never
        // enter it until Reset.
        if (_ssrcToTile.Count != 0 || _observedSsrcs.Count < _tileCount)
        {
            return;
        }
        // Tiles go to the lowest SSRC values, not arrival order; with SSRCs 9, 3, 7, 5 and four
        // tiles, 3 goes to tile 0 and 9 to tile 3.
        var selected = _observedSsrcs.Order().Take(_tileCount).ToArray();
        for (var tile = 0; tile < selected.Length; tile++)
        {
            _ssrcToTile[selected[tile]] = tile;
        }
        TileMapVersion++;
    }

    internal int TileMapVersion { get; private set; }

    internal uint[] TileMapSnapshot() =>
        _ssrcToTile.OrderBy(static pair => pair.Value).Select(static pair => pair.Key).ToArray();

    private void FlushCompletedGroups()
    {
        // Before the map exists nothing can flush, because the tile index of each group is
        // unknown.
        if (_ssrcToTile.Count == 0)
        {
            return;
        }
        // Iterate oldest groups first so a late packet for older PTS cannot
        // wait behind incomplete newer frames.
        foreach (var entry in _pending
            .Where(pair => _ssrcToTile.ContainsKey(pair.Key.Ssrc) &&
                pair.Value.Packets.Any(static packet => packet.Marker))
            .OrderBy(static pair => pair.Value.Arrival)
            .ToArray())
        {
            var ordered = OrderBySequence(entry.Value.Packets);
            if (ordered.Length == 0 || !ordered[^1].Marker || !IsContiguous(ordered))
            {
                // A group that does not end on its marker or has a sequence
                // gap is incomplete. A packet reordered behind the marker may
                // still fill it, so it waits until a later group of its SSRC
                // has its marker too; then it is dropped and recovery latched
                // so the decoder restarts at the next complete access unit.
                if (_pending.Any(pair => pair.Key.Ssrc == entry.Key.Ssrc &&
                    pair.Value.Arrival > entry.Value.Arrival &&
                    pair.Value.Packets.Any(static packet => packet.Marker)))
                {
                    Drop(entry.Key);
                }
                continue;
            }
            _pending.Remove(entry.Key);
            var nal = new List<HevcNalUnit>();
            foreach (var packet in ordered)
            {
                nal.AddRange(_depayloader.Push(packet));
            }
            // A group whose packets yield no complete NAL unit is removed without being counted as
            // dropped or latching recovery.
            if (nal.Count == 0)
            {
                continue;
            }
            _ready.Enqueue(new HevcAccessUnit(
                entry.Key.Timestamp,
                _ssrcToTile[entry.Key.Ssrc],
                nal,
                [entry.Key.Ssrc]));
        }
    }

    private static bool IsContiguous(IReadOnlyList<DecryptedRtpPacket> packets)
    {
        for (var index = 0; index < packets.Count - 1; index++)
        {
            // The ushort cast makes 65535 + 1 compare equal to 0.
            var expected = (ushort)(packets[index].Sequence + 1);
            if (packets[index + 1].Sequence != expected)
            {
                return false;
            }
        }
        return true;
    }

    private static DecryptedRtpPacket[] OrderBySequence(
        IEnumerable<DecryptedRtpPacket> packets)
    {
        var ascending = packets.OrderBy(static packet => packet.Sequence).ToArray();
        if (ascending.Length < 2)
        {
            return ascending;
        }
        // RTP's 16-bit sequence space wraps at 65535 -> 0. A plain ascending
        // sort places sequence 0 ahead of 65533/65534/65535, so the marker
        // packet after a wrap (e.g. 65535, 0) would look non-contiguous.
        // Rotate the sorted run at its largest circular gap so wrapped tails
        // sit after the pre-wrap packets, then require strict +1 contiguity.
        var splitAfter = 0;
        var largestCircularGap = -1;
        for (var index = 0; index < ascending.Length; index++)
        {
            var next = (index + 1) % ascending.Length;
            // Unsigned subtraction gives the forward distance around the wrap, e.g. from 65535 to
            // 0 it is 1, and from 2 back to 65534 it is 65532.
            var gap = (ushort)(ascending[next].Sequence - ascending[index].Sequence);
            if (gap > largestCircularGap)
            {
                // Strict greater-than keeps the first largest gap; for 0, 65534, 65535 the largest
                // gap lies between 0 and 65534, giving 65534, 65535, 0.
                largestCircularGap = gap;
                splitAfter = next;
            }
        }
        return ascending.Skip(splitAfter).Concat(ascending.Take(splitAfter)).ToArray();
    }

    private void Prune()
    {
        // First bounds the number of open groups at 64 by evicting the oldest, each counted as a
        // dropped incomplete unit.
        while (_pending.Count > 64)
        {
            foreach (var key in _pending.OrderBy(static pair => pair.Value.Arrival)
                .Take(_pending.Count - 64).Select(static pair => pair.Key).ToArray())
            {
                Drop(key);
            }
        }
        // Then evicts oldest groups until totals are within the pool limits; byte and packet
        // totals are recomputed on each pass.
        while (_pending.Count > 0
               && (PendingBytes > MaximumPendingBytes ||
                   PendingPackets > MaximumPendingPackets))
        {
            Drop(_pending.MinBy(static pair => pair.Value.Arrival).Key);
        }
    }

    private void Drop((uint Ssrc, uint Timestamp) key)
    {
        if (_pending.Remove(key))
        {
            Interlocked.Increment(ref _droppedIncompleteAccessUnits);
            Interlocked.Exchange(ref _recoveryNeeded, 1);
        }
    }

    private sealed class PendingAccessUnit(long arrival)
    {
        private readonly HashSet<ushort> _sequences = [];
        public long Arrival { get; } = arrival;
        public List<DecryptedRtpPacket> Packets { get; } = [];
        public long Bytes { get; private set; }

        public bool TryAdd(DecryptedRtpPacket packet)
        {
            // A duplicate sequence number is ignored and does not fail the group; the first copy
            // of that packet is kept.
            if (!_sequences.Add(packet.Sequence))
            {
                return true;
            }
            Packets.Add(packet);
            Bytes += packet.Payload.Length;
            return Bytes <= MaximumAccessUnitBytes &&
                Packets.Count <= MaximumAccessUnitPackets;
        }
    }
}
