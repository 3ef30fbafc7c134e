namespace TerminalManager.Services;

/// <summary>
/// The last values put on the server clipboard, each with the sequence number it was seen with,
/// so that a value coming back can be recognised as one already seen.
/// </summary>
internal sealed class ServerClipboardLedger
{
    /// <summary>
    /// How many values are remembered; the oldest is dropped first.
    /// </summary>
    public const int Capacity = 8;

    private readonly object _gate = new();
    /// <summary>
    /// The list runs from oldest at the head to newest at the tail, which makes the trim at the
    /// head drop the oldest value.
    /// </summary>
    private readonly LinkedList<(string Value, uint Sequence)> _recent = new();

    /// <summary>
    /// How many values are remembered. It says nothing about what is remembered: the values may
    /// be secrets.
    /// </summary>
    public int Count { get { lock (_gate) return _recent.Count; } }

    /// <summary>
    /// One ledger for the whole process.
    /// </summary>
    public static ServerClipboardLedger Shared { get; } = new();

    public void Remember(string text, uint sequence)
    {
        // Empty text is never remembered, and Contains never matches it.
        if (string.IsNullOrEmpty(text)) return;
        lock (_gate)
        {
            // A repeated value is moved to the newest end with its new sequence number, so each
            // text appears at most once.
            for (var node = _recent.First; node is not null; node = node.Next)
                if (node.Value.Value == text) { _recent.Remove(node); break; }
            _recent.AddLast((text, sequence));
            while (_recent.Count > Capacity) _recent.RemoveFirst();
        }
    }

    public bool Contains(string text, uint sequence)
    {
        if (string.IsNullOrEmpty(text)) return false;
        lock (_gate)
        {
            foreach (var (value, seen) in _recent)
            {
                if (value != text) continue;
                // Without a sequence number on either side the text alone decides; otherwise
                // the same text seen under another number is a different copy.
                if (sequence == 0 || seen == 0 || seen == sequence) return true;
            }
            return false;
        }
    }
}
