namespace WelbeNo.Core;

/// <summary>
/// Joins the multiplexed tile sessions back into whole AVCC access units.
///
/// Packets are grouped per source by timestamp, and each source's groups are
/// released in decode order. A group leaves the buffer once its closing RTP
/// marker has arrived, its sequences are contiguous and it directly follows
/// the source's previous marker. A group that stays incomplete is held for a
/// short repair window and then dropped. Pending work is bounded by group
/// count, bytes and packets.
///
/// The tile map is established from the sorted SSRCs once at least the tile
/// count has appeared. Packets from an SSRC outside the established set are
/// never adopted as tile group members.
/// </summary>
public sealed class AppleAvcTileAssembler
{
    /// <summary>
    /// How long, in milliseconds, an incomplete group is held for its missing
    /// packets before it is dropped.
    /// </summary>
    public const int RepairWindowMs = 10;
    internal const int LatePacketWindow = 1024;
    public const int MaximumAccessUnitBytes = 8 * 1024 * 1024;
    public const int MaximumPendingBytes = 32 * 1024 * 1024;
    public const int MaximumAccessUnitPackets = 8192;
    public const int MaximumPendingPackets = 32768;
    private const int MaximumPendingGroups = 64;

    private long _repairedAccessUnits;
    private long _repairWaitMs;

    private bool _lossBeforeNext;
    private const int MaximumSkippedPerSource = 16;
    private readonly Func<long> _clock;
    private readonly int _tileCount;

    private long _arrivalCounter;
    private long _droppedIncompleteAccessUnits;
    private int _recoveryNeeded;

    /// <summary>
    /// Access units dropped as incomplete or to bound pending memory. The
    /// counter survives <see cref="Reset"/>.
    /// </summary>
    public long DroppedIncompleteAccessUnits => Interlocked.Read(ref _droppedIncompleteAccessUnits);

    /// <summary>Bytes held across every unjoined access-unit group.</summary>
    public long PendingBytes => _pending.Values.Sum(unit => unit.Bytes);

    /// <summary>Packets held across every unjoined access-unit group.</summary>
    public int PendingPackets => _pending.Values.Sum(unit => unit.Packets.Count);
    public long OpenFragmentBytes => _depayloader.OpenFragmentBytes;

    private readonly AppleAvcDepayloader _depayloader = new();
    private readonly Dictionary<(uint Ssrc, uint Timestamp), PendingAccessUnit> _pending = new();
    private readonly Queue<AvcAccessUnit> _ready = new();
    private readonly HashSet<uint> _observedSsrcs = [];
    private readonly Dictionary<uint, int> _ssrcToTile = new();

    // Per-SSRC sequence bookkeeping for decode-order release: the source's
    // newest sequence, its last released marker, the sequences credited as
    // skipped, and the sources that must reopen with a slice start.
    private readonly Dictionary<uint, ushort> _maxSequence = new();
    private readonly Dictionary<uint, ushort> _lastMarker = new();
    private readonly Dictionary<uint, HashSet<ushort>> _skipped = new();
    private readonly HashSet<uint> _requireStart = new();

    public AppleAvcTileAssembler(int tileCount = 1, Func<long>? clock = null)
    {
        if (tileCount is < 1 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(tileCount));
        }

        _tileCount = tileCount;
        // Milliseconds elapsed since Stopwatch timestamp 0. Only differences between readings are
        // used.
        _clock = clock ?? (() => (long)System.Diagnostics.Stopwatch.GetElapsedTime(0).TotalMilliseconds);
    }

    public AvcRepairStats Repair => new(
        Interlocked.Read(ref _repairedAccessUnits),
        Interlocked.Read(ref _repairWaitMs));

    /// <summary>
    /// The largest count among the per-source bookkeeping collections.
    /// </summary>
    internal int TrackedSsrcCount => Math.Max(
        Math.Max(Math.Max(_observedSsrcs.Count, _ssrcToTile.Count), _maxSequence.Count),
        Math.Max(Math.Max(_lastMarker.Count, _skipped.Count), _requireStart.Count));

    /// <summary>
    /// Feeds one decrypted RTP packet and returns the next ready access unit, if
    /// any. Packets from a source outside the established tile map are ignored.
    /// </summary>
    public AvcAccessUnit? Push(DecryptedRtpPacket packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        // A packet from a source outside the established map is discarded, but already released
        // units are still handed out.
        if (_ssrcToTile.Count != 0 && !_ssrcToTile.ContainsKey(packet.Ssrc))
        {
            return _ready.Count == 0 ? null : _ready.Dequeue();
        }

        _observedSsrcs.Add(packet.Ssrc);
        EstablishTileMap();
        var now = _clock();
        TrackSequence(packet.Ssrc, packet.Sequence);
        // The maximum is tracked even for a consumed sequence, so a late duplicate can still show
        // that the stream has moved on.
        if (!IsAlreadyConsumed(packet.Ssrc, packet.Sequence))
        {
            var key = (packet.Ssrc, packet.Timestamp);
            if (!_pending.TryGetValue(key, out var unit))
            {
                unit = new PendingAccessUnit(++_arrivalCounter, now);
                _pending[key] = unit;
            }

            // The group is dropped at once when it exceeds 8 MiB or 8192 packets. A later packet
            // with the same key opens a new group.
            if (!unit.TryAdd(packet))
            {
                Drop(key);
            }
        }

        // Release runs before pruning, so completed groups leave before the memory bounds are
        // checked.
        FlushCompletedGroups(now);
        Prune();
        return _ready.Count == 0 ? null : _ready.Dequeue();
    }

    /// <summary>
    /// Credits a config packet's sequence number as skipped for a mapped
    /// source, so the per-source contiguity check steps over it instead of
    /// waiting for it.
    /// </summary>
    public void SkipConfigPacket(DecryptedRtpPacket packet)
    {
        ArgumentNullException.ThrowIfNull(packet);
        if (!_ssrcToTile.ContainsKey(packet.Ssrc))
        {
            return;
        }

        // The maximum is advanced only for a source that has already sent media. A config packet
        // never seeds it.
        if (_maxSequence.ContainsKey(packet.Ssrc))
        {
            TrackSequence(packet.Ssrc, packet.Sequence);
        }

        if (!_skipped.TryGetValue(packet.Ssrc, out var credits))
        {
            _skipped[packet.Ssrc] = credits = [];
        }

        // Credits are capped at 16 per source. When the cap is reached they are cleared instead of
        // evicted one by one, so older credits can be lost.
        if (credits.Count >= MaximumSkippedPerSource)
        {
            credits.Clear();
        }

        credits.Add(packet.Sequence);
        FlushCompletedGroups(_clock());
    }

    public bool ConsumeRecoveryNeeded() => Interlocked.Exchange(ref _recoveryNeeded, 0) != 0;

    public bool TryTakeReady(out AvcAccessUnit accessUnit) => _ready.TryDequeue(out accessUnit!);

    /// <summary>
    /// Milliseconds until the nearest held group's repair deadline;
    /// <c>null</c> when no group is waiting. An expired deadline is reported
    /// as zero.
    /// </summary>
    public long? NextRepairEventMs()
    {
        var now = _clock();
        long? first = null;
        foreach (var group in _pending.Values)
        {
            if (group.RepairDeadline is { } deadline)
            {
                first = Math.Min(first ?? long.MaxValue, deadline);
            }
        }

        // A deadline that has already passed is reported as 0, so the caller polls immediately.
        return first is not { } at ? null : Math.Max(0, at - now);
    }

    /// <summary>
    /// Advances the per-source decode-order release with no packet to push and
    /// returns the next ready access unit, if any.
    /// </summary>
    public AvcAccessUnit? Poll()
    {
        FlushCompletedGroups(_clock());
        return _ready.Count == 0 ? null : _ready.Dequeue();
    }

    /// <summary>
    /// Drops all queued work, the tile map and the sequence history.
    /// </summary>
    public void Reset()
    {
        _observedSsrcs.Clear();
        _ssrcToTile.Clear();
        TileMapVersion++;
        _pending.Clear();
        _ready.Clear();
        _maxSequence.Clear();
        _lastMarker.Clear();
        _skipped.Clear();
        _requireStart.Clear();
        _lossBeforeNext = false;
        _depayloader.Reset();
        // The drop and repair counters are kept across a reset, and only the refresh flag is
        // cleared.
        Interlocked.Exchange(ref _recoveryNeeded, 0);
    }

    /// <summary>The source set this assembler is joining when one is established.</summary>
    public IReadOnlyCollection<uint> MappedSsrcs => _ssrcToTile.Keys;

    /// <summary>
    /// Resets the assembler and maps the given sources to tiles in list order.
    /// </summary>
    public void AdoptGeneration(IReadOnlyList<uint> ssrcs)
    {
        ArgumentNullException.ThrowIfNull(ssrcs);
        // Reset clears the tile map first, so only the listed sources are mapped, and their list
        // position gives the tile index.
        Reset();
        for (var index = 0; index < ssrcs.Count; index++)
        {
            _ssrcToTile[ssrcs[index]] = index;
            _observedSsrcs.Add(ssrcs[index]);
        }

        TileMapVersion++;
    }

    /// <summary>
    /// Drops the per-source sequence history only, keeping the tile map and any
    /// queued work. Each mapped source must then reopen with a slice start.
    /// </summary>
    public void ForgetSequenceHistory()
    {
        _maxSequence.Clear();
        _lastMarker.Clear();
        _skipped.Clear();
        // Queued groups remain, but every mapped source must now reopen with a slice start before
        // it can release.
        _requireStart.UnionWith(_ssrcToTile.Keys);
    }

    /// <summary>
    /// Whether <paramref name="sequence"/> is at or behind <paramref name="anchor"/>
    /// within <see cref="LatePacketWindow"/> — already released, a duplicate,
    /// or stale.
    /// </summary>
    private static bool IsAtOrBehind(ushort anchor, ushort sequence)
    {
        var distance = (ushort)(anchor - sequence);
        return distance < MaximumPendingPackets && distance <= LatePacketWindow;
    }

    /// <summary>
    /// Whether this exact source sequence was already consumed by that source's
    /// latest marker, so a late packet cannot open a second pending group.
    /// </summary>
    private bool IsAlreadyConsumed(uint ssrc, ushort sequence)
    {
        if (!_lastMarker.TryGetValue(ssrc, out var anchor))
        {
            return false;
        }

        // A distance of 32768 or more means the sequence is ahead of the anchor, so it belongs to
        // new work.
        var distance = (ushort)(anchor - sequence);
        if (distance >= MaximumPendingPackets)
        {
            return false;
        }

        // Sequences from 0 to 1024 behind the anchor were covered by released or dropped groups.
        // Admitting them would reopen a group that can never complete.
        if (distance <= LatePacketWindow)
        {
            return true;
        }

        // Too far behind the late window: forget the stale anchor.
        _lastMarker.Remove(ssrc);
        return false;
    }

    /// <summary>
    /// Advances the recorded maximum on a forward step of at most half the
    /// sequence space and leaves it untouched on duplicates and stale packets.
    /// </summary>
    private void TrackSequence(uint ssrc, ushort sequence)
    {
        if (_maxSequence.TryGetValue(ssrc, out var maximum))
        {
            // The forward step wraps, so a maximum of 65530 followed by sequence 4 is a step of 10
            // and advances. A step above half the space, or a repeat, is treated as old and keeps
            // the maximum.
            var forward = (ushort)(sequence - maximum);
            if (forward > MaximumPendingPackets || forward == 0)
            {
                return;
            }
        }

        _maxSequence[ssrc] = sequence;
    }

    private void EstablishTileMap()
    {
        if (_ssrcToTile.Count != 0 || _observedSsrcs.Count < _tileCount)
        {
            return;
        }

        // The lowest SSRC values, in numeric order, become tiles 0 to n-1. Observed SSRCs beyond
        // the tile count stay recorded but are never mapped.
        var establishedSsrcs = _observedSsrcs.Order().Take(_tileCount).ToArray();
        for (var index = 0; index < establishedSsrcs.Length; index++)
        {
            _ssrcToTile[establishedSsrcs[index]] = index;
        }
        TileMapVersion++;
    }

    /// <summary>Increments when the established source map changes generation.</summary>
    internal int TileMapVersion { get; private set; }

    /// <summary>Current source identities ordered by their assigned tile index.</summary>
    internal uint[] TileMapSnapshot() => _ssrcToTile
        .OrderBy(pair => pair.Value)
        .Select(pair => pair.Key)
        .ToArray();

    private void FlushCompletedGroups(long now)
    {
        foreach (var ssrc in _ssrcToTile.Keys)
        {
            FlushSource(ssrc, now);
        }
    }

    /// <summary>
    /// Releases the source's groups in decode order.
    ///
    /// A group is released once its closing marker has arrived, its sequences
    /// are contiguous, it directly follows the source's last marker and, when
    /// the source must reopen, it starts a slice. A group already behind the
    /// last marker is discarded. A group that is incomplete — or that has no
    /// marker while the source has moved past it — is held for
    /// <see cref="RepairWindowMs"/> and then dropped.
    /// </summary>
    private void FlushSource(uint ssrc, long now)
    {
        while (true)
        {
            if (NextInDecodeOrder(ssrc) is not ((_, var timestamp), { } group))
            {
                return;
            }

            // The distance wraps at 2^16, so an anchor of 5 treats sequence 65534 as 7 behind.
            // Such a group was either released already or superseded by a later marker, so it is
            // removed silently and not counted as a drop.
            if (_lastMarker.TryGetValue(ssrc, out var marker) && IsAtOrBehind(marker, group.First))
            {
                _pending.Remove((ssrc, timestamp));
                continue;
            }

            if (!group.Packets.Any(packet => packet.Marker))
            {
                if (SourceMovedOn(ssrc, group))
                {
                    StartRepair(group, now);
                    // The wait stays pending until the deadline. Returning here also holds back
                    // every later group of this source, which preserves decode order.
                    if (now < group.RepairDeadline!.Value)
                    {
                        return;
                    }

                    EndRepair(group, now, false);
                    var key = (ssrc, timestamp);
                    Drop(key);
                    // The closing marker is lost: forget the anchor and wait
                    // for a verified slice start.
                    _lastMarker.Remove(ssrc);
                    _requireStart.Add(ssrc);
                    continue;
                }

                return;
            }

            var ordered = OrderBySequence(group.Packets);
            var closing = ordered[^1];
            var complete = closing.Marker
                && IsContiguous(ssrc, ordered)
                && FollowsLastMarker(ssrc, ordered[0].Sequence)
                && (!_requireStart.Contains(ssrc) || StartsSlice(ordered[0].Payload));
            if (!complete)
            {
                StartRepair(group, now);
                if (now < group.RepairDeadline!.Value)
                {
                    return;
                }

                EndRepair(group, now, false);
                var key = (ssrc, timestamp);
                Drop(key);
                // Only the dropped group's marker sequence is carried forward
                // as the anchor.
                SetAnchor(ssrc, ordered.Last(packet => packet.Marker).Sequence);
                continue;
            }

            // The group leaves the pending set before the anchor moves, so the next
            // NextInDecodeOrder pass cannot select it again.
            _pending.Remove((ssrc, timestamp));
            EndRepair(group, now, true);
            SetAnchor(ssrc, ordered[^1].Sequence);
            var frames = new List<AvcNalUnit>();
            foreach (var packet in ordered)
            {
                frames.AddRange(_depayloader.Push(packet));
            }

            // A group that yields no NAL units still advances the anchor, but nothing is
            // published. Any loss flag stays set for the next unit that is published.
            if (frames.Count == 0)
            {
                continue;
            }

            _ready.Enqueue(new AvcAccessUnit(
                timestamp,
                _ssrcToTile[ssrc],
                frames,
                new[] { ssrc })
            { FollowsLoss = _lossBeforeNext });
            // The loss flag is shared by all sources, so the first unit published after any drop
            // carries it.
            _lossBeforeNext = false;
        }
    }

    private ((uint Ssrc, uint Timestamp) Key, PendingAccessUnit Group)? NextInDecodeOrder(uint ssrc)
    {
        var hasLastMarker = _lastMarker.TryGetValue(ssrc, out var lastMarker);
        var expected = unchecked((ushort)(lastMarker + 1));
        ((uint Ssrc, uint Timestamp) Key, PendingAccessUnit Group)? best = null;
        var bestDistance = int.MaxValue;
        foreach (var (key, unit) in _pending)
        {
            if (key.Ssrc != ssrc || unit.Packets.Count == 0)
            {
                continue;
            }

            // The distance is measured from the sequence that should follow the last marker,
            // modulo 2^16. A group at the expected sequence scores 0, and groups that are behind
            // score near 65535, so the earliest pending continuation wins. With no marker recorded
            // every group scores 0, and arrival order decides.
            var distance = hasLastMarker ? (ushort)(unit.First - expected) : 0;
            if (best is null
                || distance < bestDistance
                || (distance == bestDistance && unit.Arrival < best.Value.Group.Arrival))
            {
                best = (key, unit);
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// Whether the next access unit of <paramref name="ssrc"/> directly continues
    /// its last published marker; true when no marker is recorded.
    /// </summary>
    private bool FollowsLastMarker(uint ssrc, ushort firstSequence)
        => !_lastMarker.TryGetValue(ssrc, out var anchor) || Adjacent(ssrc, anchor, firstSequence);

    /// <summary>
    /// Whether <paramref name="next"/> continues <paramref name="previous"/>
    /// once every sequence the source has credited as skipped is stepped over.
    /// </summary>
    private bool Adjacent(uint ssrc, ushort previous, ushort next)
    {
        var expected = unchecked((ushort)(previous + 1));
        if (_skipped.TryGetValue(ssrc, out var credits))
        {
            while (expected != next && credits.Contains(expected))
            {
                expected++;
            }
        }

        return expected == next;
    }

    private bool IsContiguous(uint ssrc, IReadOnlyList<DecryptedRtpPacket> packets)
    {
        for (var index = 0; index < packets.Count - 1; index++)
        {
            if (!Adjacent(ssrc, packets[index].Sequence, packets[index + 1].Sequence))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Orders packets by sequence, starting after the widest gap so a group
    /// that crosses the sequence wrap stays in send order.
    /// </summary>
    private static DecryptedRtpPacket[] OrderBySequence(IEnumerable<DecryptedRtpPacket> packets)
    {
        // The sort is numeric, so a group that crosses the wrap comes out as [2, 3, 65534, 65535].
        // The wrapped gaps are 1, 65531, 1 and 3. The widest gap ends at 65534, so the result is
        // [65534, 65535, 2, 3].
        var sorted = packets.OrderBy(packet => packet.Sequence).ToArray();
        if (sorted.Length < 2)
        {
            return sorted;
        }

        var start = 0;
        var widestGap = -1;
        for (var index = 0; index < sorted.Length; index++)
        {
            var next = (index + 1) % sorted.Length;
            var gap = (ushort)(sorted[next].Sequence - sorted[index].Sequence);
            if (gap > widestGap)
            {
                widestGap = gap;
                start = next;
            }
        }

        return sorted.Skip(start).Concat(sorted.Take(start)).ToArray();
    }

    /// <summary>
    /// Moves the anchor forward only: a late packet must never drag the
    /// contiguity line backwards.
    /// </summary>
    private void SetAnchor(uint ssrc, ushort marker)
    {
        if (_lastMarker.TryGetValue(ssrc, out var current) && IsAtOrBehind(current, marker))
        {
            return;
        }

        _lastMarker[ssrc] = marker;
        // An accepted anchor proves the stream is aligned again, so the slice-start requirement is
        // lifted.
        _requireStart.Remove(ssrc);
        if (_skipped.TryGetValue(ssrc, out var credits))
        {
            // Credits at or behind the new anchor are no longer needed for stepping, so they are
            // discarded. This keeps the set from growing stale entries that a later wrap could
            // match.
            credits.RemoveWhere(sequence => unchecked((ushort)(marker - sequence)) < MaximumPendingPackets);
        }
    }

    /// <summary>
    /// Whether this source's stream has advanced past this group's newest
    /// sequence, so a missing closing marker can only mean it was lost for good.
    /// </summary>
    private bool SourceMovedOn(uint ssrc, PendingAccessUnit group)
    {
        if (!_maxSequence.TryGetValue(ssrc, out var maximum) || group.Packets.Count == 0)
        {
            return false;
        }

        // The group's newest sequence under wrap-aware ordering.
        var newest = group.Packets[0].Sequence;
        foreach (var packet in group.Packets)
        {
            // A packet less than half the sequence space ahead of the current candidate is newer.
            // This also holds when the group straddles the wrap.
            if ((ushort)(packet.Sequence - newest) < MaximumPendingPackets)
            {
                newest = packet.Sequence;
            }
        }

        var stepped = unchecked((ushort)(maximum - newest));
        // A zero step means this group holds the newest sequence the source has sent, so its
        // marker may still arrive.
        return stepped != 0 && stepped < MaximumPendingPackets;
    }

    /// <summary>
    /// Starts one group's bounded wait for its own tail. The deadline is measured
    /// from the first flush that proved the gap, never from capture.
    /// </summary>
    private void StartRepair(PendingAccessUnit group, long now)
    {
        // The deadline is set only once, so repeated flushes cannot extend the 10 ms window.
        if (group.RepairDeadline is not null)
        {
            return;
        }

        group.RepairStarted = now;
        group.RepairDeadline = now + RepairWindowMs;
    }

    private void EndRepair(PendingAccessUnit group, long now, bool repaired)
    {
        // Only groups that actually waited contribute wait time or a repair count.
        if (group.RepairStarted is not { } started)
        {
            return;
        }

        Interlocked.Add(ref _repairWaitMs, Math.Max(0, now - started));
        if (repaired)
        {
            Interlocked.Increment(ref _repairedAccessUnits);
        }
    }

    private void Drop((uint Ssrc, uint Timestamp) key)
    {
        _pending.Remove(key);
        Interlocked.Increment(ref _droppedIncompleteAccessUnits);
        // Any drop raises the refresh flag, which is cleared by ConsumeRecoveryNeeded.
        Interlocked.Exchange(ref _recoveryNeeded, 1);

        // The next published access unit follows a loss.
        _lossBeforeNext = true;
    }

    /// <summary>
    /// Bounds pending work: the oldest groups beyond the group limit are
    /// dropped, then the oldest ones while bytes or packets exceed their limits.
    /// </summary>
    private void Prune()
    {
        if (_pending.Count > MaximumPendingGroups)
        {
            var oldest = _pending
                .OrderBy(pair => pair.Value.Arrival)
                .Take(_pending.Count - MaximumPendingGroups)
                .Select(pair => pair.Key)
                .ToArray();
            foreach (var key in oldest)
            {
                Drop(key);
            }
        }

        // The arrival order set by the counter decides eviction. PendingBytes and PendingPackets
        // are recomputed on every pass.
        while (_pending.Count > 0 && (PendingBytes > MaximumPendingBytes || PendingPackets > MaximumPendingPackets))
        {
            Drop(_pending.MinBy(pair => pair.Value.Arrival).Key);
        }
    }

    /// <summary>
    /// Whether a packet's payload opens a slice: a non-IDR (type 1) or IDR
    /// (type 5) unit whose first_mb_in_slice is zero, read from the top bit of
    /// the byte after the unit header. FU-A and FU-B fragments are judged by
    /// their inner unit; any other unit counts as a start.
    /// </summary>
    internal static bool StartsSlice(byte[] payload)
    {
        if (payload.Length < 2)
        {
            return false;
        }

        var first = payload[0] & 0x1F;
        switch (first)
        {
            case 1:
            case 5:
                // The byte after a slice header starts with first_mb_in_slice, which is Exp-Golomb
                // coded. A leading 1 bit means the value is zero, so the slice opens a picture.
                return (payload[1] & 0x80) != 0;
        }

        if (first is not (28 or 29))
        {
            return true;
        }

        // For FU-A the inner slice data starts after the indicator and FU header. FU-B also
        // carries a two-byte DON, which moves the start to offset 4.
        var offset = (payload[0] & 0x1F) == 29 ? 4 : 2;
        // This is the FU start bit. A middle or end fragment never opens a slice.
        if ((payload[1] & 0x80) == 0)
        {
            return false;
        }

        var nalType = payload[1] & 0x1F;
        return nalType is not (1 or 5) || (payload.Length > offset && (payload[offset] & 0x80) != 0);
    }

    private sealed class PendingAccessUnit
    {
        private readonly HashSet<ushort> _sequences = new();

        public PendingAccessUnit(long arrival, long firstSeen)
        {
            Arrival = arrival;
            FirstSeen = firstSeen;
        }

        public long Arrival { get; }

        public long FirstSeen { get; }

        public long? RepairDeadline { get; set; }

        public long? RepairStarted { get; set; }

        public List<DecryptedRtpPacket> Packets { get; } = new();

        public long Bytes { get; private set; }

        public ushort First { get; private set; }

        /// <summary>
        /// Adds a packet, ignoring duplicates. Returns false once the group
        /// exceeds its byte or packet limit.
        /// </summary>
        public bool TryAdd(DecryptedRtpPacket packet)
        {
            // A duplicate sequence is accepted without being stored or counted toward the limits.
            if (!_sequences.Add(packet.Sequence))
            {
                return true;
            }

            var behindFirst = (ushort)(First - packet.Sequence);
            // First moves back only for a sequence less than half the space behind it. A packet
            // that is ahead, or that wraps forward, leaves First unchanged.
            if (Packets.Count == 0 || (behindFirst > 0 && behindFirst < MaximumPendingPackets))
            {
                First = packet.Sequence;
            }

            Packets.Add(packet);
            Bytes += packet.Payload.Length;
            return Bytes <= MaximumAccessUnitBytes && Packets.Count <= MaximumAccessUnitPackets;
        }
    }
}

/// <summary>Receiver-side repair accounting.</summary>
public sealed record AvcRepairStats(long RepairedAccessUnits, long RepairWaitMs);
