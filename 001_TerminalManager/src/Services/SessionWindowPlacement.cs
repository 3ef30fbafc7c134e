using System.Globalization;

namespace TerminalManager.Services;

/*
Pure placement math for detached session surfaces.

SessionWindowPlacement is deliberately free of WPF objects so its cascade, fit, and
persistence rules stay fast, deterministic, and testable. It owns cap of one hundred,
fallback, and ordering decisions for detached session surfaces.

Collaborates with WindowPlacementStore for tuple parsing.

This module never paints, opens, or closes windows.
 */
public static class SessionWindowPlacement {
    public const int Cap = 100;
    const int   Offset   = 48;
    const int   MinWidth = 800;
    const int   MinHeight = 520;
    const double Share   = 0.7;
    public const int CascadeStep = 32;

    const int RowMax  = 128;
    const int KindMax = 16;

    static int Px(int dips, double scale) =>
        (int)Math.Round(dips * (scale > 0 ? scale : 1), MidpointRounding.AwayFromZero);

    /*
    Builds a stable key from a persisted session row id or session id fallback.

    The row part is sanitized and capped in length so the key stays safe to persist.
     */
    public static string? KeyFor(string? uid, int id, string kind) {
        if (kind is null || kind.Length > KindMax ||
            !kind.All(c => c is >= 'a' and <= 'z' or '-'))
            return null; // crafted kind cannot smuggle separators or controls

        // A non-blank uid always wins over the numeric id. With a blank uid and an id of zero or
        // less, no key is produced.
        var row = !string.IsNullOrWhiteSpace(uid)
            ? CleanRow(uid!)
            : id > 0 ? "id:" + id.ToString(CultureInfo.InvariantCulture) : null;
        // The row holds only letters, digits and _-.: and the kind holds only a-z and '-', so the
        // single '|' separates the two parts unambiguously.
        return row is null ? null : row + "|" + kind;
    }

    /// <summary>
    /// Keeps at most the first 128 characters and replaces every character outside the allowed set
    /// with '_'.
    /// </summary>
    static string CleanRow(string uid) =>
        string.Create(Math.Min(uid.Length, RowMax), uid, (span, u) => {
            for (int i = 0; i < span.Length; i++) {
                char ch = u[i];
                span[i] = ch is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z')
                          or (>= '0' and <= '9') or '_' or '-' or '.' or ':'
                    ? ch
                    : '_';
            }
        });

    /*
    Cascades only when a reopen would overlap an already-open detached window.

    Open detached windows are authoritative, and remembered placements are only
    candidates for matching windows. This keeps two surfaces opened at the same
    spot from covering each other exactly.
     */
    public static string? Cascade(string? placement, IEnumerable<string?> taken, double scale = 1) {
        // Rounds away from zero, so 32 at scale 1.25 gives 40. A scale of zero or below is treated
        // as 1.
        int step = Px(CascadeStep, scale);
        var parsed = WindowPlacementStore.Parse(placement);
        if (parsed is not (int left, int top, int right, int bottom)) return placement;

        var original = taken.Select(WindowPlacementStore.Parse)
                            .Where(p => p is not null)
                            .Select(p => (left: p!.Value.Item1, top: p.Value.Item2))
                            .ToList();
        int cascadeLeft = left, cascadeTop = top;
        // Each taken position blocks at most one diagonal step, because steps are a full step
        // apart and blocking needs a gap under half a step. With N taken windows, N + 1 tries are
        // therefore enough to reach a free spot.
        for (int attempts = 0; attempts <= original.Count; attempts++) {
            // A window counts as overlapping only when both left and top fall within half a step.
            // At scale 1.5 the step is 48 px, so both offsets must be under 24 px.
            bool overlaps = original.Any(candidate =>
                Math.Abs(candidate.left - cascadeLeft) < step / 2 &&
                Math.Abs(candidate.top - cascadeTop) < step / 2);
            if (!overlaps) break;
            cascadeLeft += step;
            cascadeTop += step;
        }

        // Width and height are kept, and only the top-left corner moves.
        return string.Join(",", cascadeLeft, cascadeTop, cascadeLeft + (right - left),
                           cascadeTop + (bottom - top));
    }

    /*
    Moves a restored remembered placement into one usable monitor work area.

    The work area overlapping the placement most wins, ties going to the nearest one.
    This method preserves size only when the full window fits; oversized surfaces
    shrink to the work area before being clamped.
     */
    public static string? FitToWorkArea(string? placement, IReadOnlyList<(int left, int top, int right, int bottom)> areas) {
        var parsed = WindowPlacementStore.Parse(placement);
        if (parsed is not (int left, int top, int right, int bottom) || areas.Count == 0) return placement;
        var area = areas.Where(a => a.right > a.left && a.bottom > a.top)
                        .OrderByDescending(a => OverlapArea((left, top, right, bottom), a))
                        .ThenBy(a => DistanceSquared((left, top, right, bottom), a))
                        .FirstOrDefault();
        // An empty or all-degenerate area list makes FirstOrDefault yield an all-zero rectangle,
        // so the placement comes back unchanged.
        if (area.right <= area.left) return placement;
        // Width and height are first capped to the area, so the clamp bounds below never invert.
        int width = Math.Min(right - left, area.right - area.left);
        int height = Math.Min(bottom - top, area.bottom - area.top);
        int x = Math.Clamp(left, area.left, area.right - width);
        int y = Math.Clamp(top, area.top, area.bottom - height);
        return string.Join(",", x, y, x + width, y + height);
    }

    /*
    Persists maximized as an explicit suffix around the established geometry tuple.

    The four-integer normal bounds never change merely because the shell is maximized.
    Preserving those bounds gives restore the exact remembered width and height rather
    than a platform-dependent constrained size.
     */
    public static string Encode(string placement, bool maximized) =>
        maximized ? placement + ",max" : placement;

    /*
    Rejects malformed persisted maximized payloads before any field reaches WPF.

    Legacy four-field values remain valid as normal placements. Any non-empty value
    with a geometry-like suffix must fully match the finite four-integer grammar;
    otherwise it returns null so callers can use the computed main fallback.
     */
    public static (string placement, bool maximized)? Decode(string? stored) {
        if (string.IsNullOrEmpty(stored)) return null;
        bool max = stored.EndsWith(",max", StringComparison.Ordinal);
        // Removes the four-character ",max" suffix, leaving only the geometry for validation.
        string geometry = max ? stored[..^4] : stored;
        if (WindowPlacementStore.Parse(geometry) is null) return null;
        return (geometry, max);
    }

    // The first detached surface uses a bounded share of the main work area so it
    // feels launched from the shell rather than snapped to the same rectangle.
    public static string? FirstPlacement((int left, int top, int right, int bottom) main, double scale = 1) =>
        $"{main.left + Px(Offset, scale)},{main.top + Px(Offset, scale)},{main.left + Px(Offset, scale) + Math.Min(main.right - main.left, Math.Max(Px(MinWidth, scale), (int)Math.Round((main.right - main.left) * Share)))},{main.top + Px(Offset, scale) + Math.Min(main.bottom - main.top, Math.Max(Px(MinHeight, scale), (int)Math.Round((main.bottom - main.top) * Share)))}";

    /*
    Adds or replaces one placement, pruning the oldest entries beyond the cap.

    Remembered placements are preserved by adding/replacing one key. The store is capped
    at 100 entries; when the cap would be exceeded, the least recently inserted surface
    is dropped instead of clearing the entire written placement set.
     */
    public static void Remember(Dictionary<string, string> store, string key, string value) {
        // Retained entries are re-added before the new key, so the key always lands last and
        // replacing an existing key moves it to the newest end. TakeLast(Cap - 1) plus that one
        // key keeps the store at no more than Cap entries.
        var retained = store.Where(p => !string.Equals(p.Key, key, StringComparison.Ordinal))
                            .TakeLast(Cap - 1)
                            .ToList();
        store.Clear();
        foreach (var pair in retained) store[pair.Key] = pair.Value;
        store[key] = value;
    }

    /// <summary>
    /// The product is computed in long, so large rectangles cannot overflow int.
    /// </summary>
    internal static long OverlapArea((int left, int top, int right, int bottom) a, (int left, int top, int right, int bottom) b) =>
        (long)Math.Max(0, Math.Min(a.right, b.right) - Math.Max(a.left, b.left)) *
        Math.Max(0, Math.Min(a.bottom, b.bottom) - Math.Max(a.top, b.top));

    internal static long DistanceSquared((int left, int top, int right, int bottom) a, (int left, int top, int right, int bottom) b) {
        // Gives zero on an axis where the rectangles overlap or touch, so any overlapping area has
        // distance 0.
        long dx = Math.Max(0, Math.Max(b.left - a.right, a.left - b.right));
        long dy = Math.Max(0, Math.Max(b.top - a.bottom, a.top - b.bottom));
        return dx * dx + dy * dy;
    }
}
