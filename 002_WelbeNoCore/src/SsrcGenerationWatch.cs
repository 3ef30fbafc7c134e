namespace WelbeNo.Core;

/// <summary>
/// Detects a new group of consecutive SSRCs that the server sends in place of the known ones.
/// </summary>
/// <remarks>
/// Unknown SSRCs are counted while the known set stays the same.  Once pictures have stalled,
/// the lowest run of settled, consecutive SSRCs of the group size is returned and the old set
/// is remembered as abandoned.
/// </remarks>
internal sealed class SsrcGenerationWatch
{
    private readonly Dictionary<uint, (int packets, long firstSeen)> _candidates;
    private readonly HashSet<uint> _abandoned;
    private ulong _mapFingerprint;
    private long _mapSince;
    private int _groupSize;

    public SsrcGenerationWatch(int groupSize)
    {
        _groupSize = groupSize;
        _candidates = new Dictionary<uint, (int, long)>();
        _abandoned = new HashSet<uint>();
    }

    public uint[]? Observe(uint ssrc, IReadOnlyCollection<uint> current,
        long now, long lastPicture)
    {
        var fingerprint = Fingerprint(current);
        // Any change to the known set restarts the settling clock and discards candidates counted
        // against the old set.
        if (fingerprint != _mapFingerprint)
        {
            _mapFingerprint = fingerprint;
            _mapSince = now;
            _candidates.Clear();
        }

        if (current.Count == 0 || current.Contains(ssrc) || _abandoned.Contains(ssrc))
            return null;

        // Candidates are bounded at 64; a new unknown SSRC beyond that starts the count over
        // rather than evicting one.
        if (_candidates.Count >= MaximumTracked && !_candidates.ContainsKey(ssrc))
            _candidates.Clear();

        // A candidate unseen for the stall interval starts its packet count again from zero.
        var packets = _candidates.TryGetValue(ssrc, out var seen)
            && now - seen.firstSeen < StallTicks ? seen.packets : 0;
        _candidates[ssrc] = (packets + 1, now);

        // Replacement is considered only after two seconds without a picture, counted from the
        // later of the last picture and the last set change.
        if (now - Math.Max(lastPicture, _mapSince) < StallTicks)
            return null;

        var found = FirstConsecutiveRun(now);
        if (found is null)
            return null;
        // The abandoned set is bounded by clearing it when adding the current set would pass 64
        // entries.
        if (_abandoned.Count + current.Count > MaximumTracked)
            _abandoned.Clear();
        _abandoned.UnionWith(current);
        _candidates.Clear();
        return found;
    }

    /// <summary>
    /// The lowest run of settled consecutive values that is exactly the group size, or null.
    /// </summary>
    private uint[]? FirstConsecutiveRun(long now)
    {
        var settled = _candidates
            .Where(pair => pair.Value.packets >= PacketThreshold && now - pair.Value.firstSeen < StallTicks)
            .Select(pair => pair.Key)
            .Order()
            .ToArray();
        if (settled.Length < _groupSize)
            return null;

        int runStart = 0;
        // The loop runs to settled.Length so a run ending on the last element is still checked;
        // for group size 3, {4,5,7,8,9} returns {7,8,9}.
        for (int index = 1; index <= settled.Length; ++index)
        {
            if (index - runStart == _groupSize)
                return settled[runStart..index];

            if (index < settled.Length && settled[index] - settled[index - 1] != 1)
                runStart = index;
        }
        return null;
    }

    private static ulong Fingerprint(IReadOnlyCollection<uint> current)
    {
        // Putting the count in the high bits separates sets whose element hash would otherwise
        // coincide; the result depends on enumeration order.
        ulong hash = (ulong)current.Count << 32;
        foreach (var id in current)
            hash = unchecked(hash * 31 + id);
        return hash;
    }

    internal const int PacketThreshold = 5;

    internal static readonly long StallTicks = TimeSpan.FromSeconds(2).Ticks;

    private const int MaximumTracked = 64;
}
