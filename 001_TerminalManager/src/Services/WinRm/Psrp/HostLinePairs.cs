using System.Collections.Generic;

namespace TerminalManager.Services.WinRm.Psrp;

/// <summary>
/// Remembers which host lines were drawn and which arrived as records, so that the same line is not
/// drawn a second time. Matching is by content and is multiset-like: each entry cancels one of the
/// other kind.
/// </summary>
internal sealed class HostLinePairs
{
    private const int MaxUnmatched = 256;
    private readonly List<(PsrpClixml.Stream Stream, string Text, bool IsRecord)> _unmatched = new();

    /// <summary>True when this line cancels one of the other kind already seen, false when it should be drawn.</summary>
    public bool AlreadyDrawn(PsrpClixml.Stream stream, string text, bool isRecord)
    {
        // Only an entry of the opposite kind, with the same stream and text, cancels this one; a
        // second identical line of the same kind is queued and drawn again.
        int hit = _unmatched.IndexOf((stream, text, !isRecord));
        if (hit >= 0) { _unmatched.RemoveAt(hit); return true; }
        // The oldest entry is dropped at the cap, so a line whose partner never arrives cannot
        // grow the list without bound; a partner arriving after that is drawn twice.
        if (_unmatched.Count == MaxUnmatched) _unmatched.RemoveAt(0);
        _unmatched.Add((stream, text, isRecord));
        return false;
    }
}
