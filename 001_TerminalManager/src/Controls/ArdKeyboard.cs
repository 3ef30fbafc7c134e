using System.Windows.Input;

namespace TerminalManager.Controls;

/// <summary>
/// Turns WPF key events into the keysym presses a remote takes, reading what the local layout types:
/// dead keys are composed with the key after them, AltGr (Ctrl + right Alt) types its character
/// without a Ctrl reaching the remote, and every key releases exactly the keysyms it pressed.
/// A left Ctrl is held back until the next event shows whether it starts AltGr.
/// </summary>
internal sealed class ArdKeyboard
{
    private readonly Func<Key, ArdTypedKey> _read;
    private readonly Func<ArdDeadKey, Key, string?> _compose;
    private readonly Func<Key, ArdSides> _sides;
    private readonly Func<bool> _hasAltGr;
    private readonly Action<string>? _log;
    private readonly RfbKeyTable _table;
    // What each physical key pressed on the remote, in press order.
    private readonly List<(Key Key, uint[] Keysyms)> _held = [];
    private bool _ctrlHeldBack;
    private bool _altGr;
    private ArdDeadKey? _dead;

    /// <param name="read">What the layout types for a key with the modifiers now held.</param>
    /// <param name="compose">The text a dead key and the key after it type together, or null.</param>
    /// <param name="sides">Which sides of a modifier key's pair the system still sees held.</param>
    /// <param name="hasAltGr">Whether the layout types characters with AltGr.</param>
    /// <param name="log">Where key decisions are written, if anywhere.</param>
    /// <param name="table">The remote's modifier keysyms.</param>
    public ArdKeyboard(Func<Key, ArdTypedKey> read, Func<ArdDeadKey, Key, string?> compose,
        Func<Key, ArdSides> sides, Func<bool> hasAltGr, Action<string>? log, RfbKeyTable table)
    {
        _read = read;
        _compose = compose;
        _sides = sides;
        _hasAltGr = hasAltGr;
        _log = log;
        _table = table;
    }

    /// <summary>A left Ctrl is down locally but not yet sent.</summary>
    public bool HasUnconfirmedCtrl => _ctrlHeldBack;

    /// <summary>
    /// The presses and releases one key event makes; <paramref name="accepted"/> is false for a key
    /// the remote has no keysym for, which the caller then leaves to the local window.
    /// </summary>
    public IReadOnlyList<ArdKeyEvent> FromWpf(Key key, bool down, out bool accepted)
    {
        accepted = key is not (Key.None or Key.ImeProcessed or Key.DeadCharProcessed);
        if (!accepted) return [];
        var events = new List<ArdKeyEvent>();

        if (!down)
        {
            if (key == Key.LeftCtrl && _ctrlHeldBack)
            {
                // A lone Ctrl tap: it goes out as one press and release.
                events.AddRange(Flush(false));
            }
            if (key == Key.RightAlt && _altGr) _altGr = false;
            Release(key, events);
            ReleaseOtherSide(key, events);
            return events;
        }

        if (key == Key.RightAlt && _ctrlHeldBack && _hasAltGr())
        {
            // Ctrl + right Alt is AltGr: neither goes to the remote, the character it types does.
            _ctrlHeldBack = false;
            _altGr = true;
            _log?.Invoke("AltGr");
            return events;
        }
        if (key == Key.LeftCtrl && !IsHeld(key))
        {
            _ctrlHeldBack = true;
            return events;
        }
        events.AddRange(Flush(true));

        if (IsHeld(key))
        {
            // Auto-repeat presses the same keysyms again.
            foreach (var keysym in _held.First(entry => entry.Key == key).Keysyms)
                events.Add(new ArdKeyEvent(keysym, true));
            return events;
        }

        uint[] keysyms;
        if (ArdKeyMapper.IsModifier(key) || !ArdKeyMapper.TypesCharacter(key))
        {
            keysyms = ArdKeyMapper.Keysyms(key, ArdKeyModifiers.None, null);
        }
        else
        {
            var typed = _read(key);
            var produced = typed.Produced;
            if (typed.Dead is { } dead && !ArdKeyMapper.IsShortcut(typed.Modifiers, hasCharacter: false))
            {
                // A dead key types nothing yet; the key after it decides what.
                _dead = dead;
                return events;
            }
            if (_dead is { } pending)
            {
                _dead = null;
                produced = _compose(pending, key) ?? pending.Spacing + produced;
            }
            keysyms = ArdKeyMapper.Keysyms(key, typed.Modifiers, produced);
        }
        keysyms = Array.ConvertAll(keysyms, _table.Map);
        if (keysyms.Length == 0)
        {
            accepted = false;
            return events;
        }
        // Every character but the last is typed at once; the last stays down with the key.
        for (var i = 0; i < keysyms.Length - 1; i++)
        {
            events.Add(new ArdKeyEvent(keysyms[i], true));
            events.Add(new ArdKeyEvent(keysyms[i], false));
        }
        events.Add(new ArdKeyEvent(keysyms[^1], true));
        _held.Add((key, [keysyms[^1]]));
        return events;
    }

    /// <summary>
    /// Sends a held-back Ctrl now, as a real Ctrl press: before a click (<paramref name="beforeOtherInput"/>)
    /// or when nothing followed it in time.
    /// </summary>
    public IReadOnlyList<ArdKeyEvent> Flush(bool beforeOtherInput)
    {
        if (!_ctrlHeldBack) return [];
        _ctrlHeldBack = false;
        var keysym = _table.Map(ArdKeyMapper.ControlLeft);
        _held.Add((Key.LeftCtrl, [keysym]));
        _log?.Invoke(beforeOtherInput ? "Ctrl confirmed by the next input" : "lone Ctrl");
        return [new ArdKeyEvent(keysym, true)];
    }

    /// <summary>Forgets every held key and returns the keysyms to release, last pressed first.</summary>
    public IEnumerable<uint> ReleaseAll()
    {
        var released = new List<uint>();
        for (var i = _held.Count - 1; i >= 0; i--) released.AddRange(_held[i].Keysyms);
        _held.Clear();
        _ctrlHeldBack = false;
        _altGr = false;
        _dead = null;
        return released;
    }

    private bool IsHeld(Key key) => _held.Exists(entry => entry.Key == key);

    private void Release(Key key, List<ArdKeyEvent> events)
    {
        var index = _held.FindIndex(entry => entry.Key == key);
        if (index < 0) return;
        foreach (var keysym in _held[index].Keysyms) events.Add(new ArdKeyEvent(keysym, false));
        _held.RemoveAt(index);
    }

    /// <summary>
    /// With both keys of a modifier pair down, the system may report only one release; the other is
    /// released too once the system no longer sees it held.
    /// </summary>
    private void ReleaseOtherSide(Key key, List<ArdKeyEvent> events)
    {
        var other = key switch
        {
            Key.LeftShift => Key.RightShift,
            Key.RightShift => Key.LeftShift,
            Key.LeftCtrl => Key.RightCtrl,
            Key.RightCtrl => Key.LeftCtrl,
            Key.LeftAlt => Key.RightAlt,
            Key.RightAlt => Key.LeftAlt,
            Key.LWin => Key.RWin,
            Key.RWin => Key.LWin,
            _ => Key.None,
        };
        if (other == Key.None || !IsHeld(other)) return;
        var sides = _sides(other);
        var otherStillDown = other is Key.LeftShift or Key.LeftCtrl or Key.LeftAlt or Key.LWin ? sides.Left : sides.Right;
        if (!otherStillDown) Release(other, events);
    }
}
