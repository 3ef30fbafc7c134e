namespace TerminalManager.Views;

/// <summary>
/// Which connecting placeholders are held off screen, and why: by questions about their own
/// dial (<see cref="Hold"/> / <see cref="Release"/>, which nest) and by any modal dialog
/// (<see cref="ModalEntered"/> / <see cref="ModalLeft"/>). A placeholder comes back only when
/// nothing holds it any more, with the pending flag it had when it was first taken off.
/// </summary>
public sealed class PlaceholderHolds<T> where T : class
{
    private sealed class Held
    {
        public int Questions;
        public bool Modal;
        public bool Pending;
    }

    private readonly Dictionary<T, Held> _held = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// A question about <paramref name="p"/>'s dial holds it. True when it was not held before,
    /// so the caller takes it off screen now; <paramref name="pending"/> is what it comes back with.
    /// </summary>
    public bool Hold(T p, bool pending)
    {
        if (_held.TryGetValue(p, out var held))
        {
            held.Questions++;
            return false;
        }
        _held[p] = new Held { Questions = 1, Pending = pending };
        return true;
    }

    /// <summary>
    /// A question about <paramref name="p"/> is answered. The pending flag when nothing holds it
    /// any more (the caller brings it back); null while something still does or it was not held.
    /// </summary>
    public bool? Release(T p)
    {
        if (!_held.TryGetValue(p, out var held) || held.Questions == 0)
            return null;
        held.Questions--;
        if (held.Questions > 0 || held.Modal)
            return null;
        _held.Remove(p);
        return held.Pending;
    }

    /// <summary>
    /// A modal dialog came up: every shown placeholder is held, and those not held already are
    /// returned for the caller to take off screen.
    /// </summary>
    public IEnumerable<T> ModalEntered(IReadOnlyList<T> shown, Func<T, bool> pending)
    {
        var taken = new List<T>();
        foreach (var p in shown)
        {
            if (_held.TryGetValue(p, out var held))
            {
                held.Modal = true;
                continue;
            }
            _held[p] = new Held { Modal = true, Pending = pending(p) };
            taken.Add(p);
        }
        return taken;
    }

    /// <summary>
    /// The modal dialog is gone: the placeholders it alone held are returned with their pending
    /// flags, to be brought back; those a question still holds stay held.
    /// </summary>
    public IEnumerable<(T, bool)> ModalLeft()
    {
        var back = new List<(T, bool)>();
        foreach (var (p, held) in _held.ToList())
        {
            if (!held.Modal)
                continue;
            held.Modal = false;
            if (held.Questions > 0)
                continue;
            _held.Remove(p);
            back.Add((p, held.Pending));
        }
        return back;
    }
}
