namespace TerminalManager.Services;

/// <summary>One engine/kind row of the detach decision table.</summary>
/// <param name="Detachable">
/// Whether an open window can be spawned off this tab.
/// </param>
/// <param name="Reason">
/// A note on the row; empty where there is nothing to add.
/// </param>
public sealed record DetachRule(string Kind, string Engine, bool Detachable, string Reason);

/// <summary>
/// Which tab / engine combinations may be detached, as a hand-maintained decision table.
/// Rows are per kind and, where it matters, per engine; <see cref="Any"/> matches every engine.
/// </summary>
public static class DetachRules
{
    public const string Any = "*";

    public static readonly IReadOnlyList<DetachRule> Table =
    [
        new DetachRule("terminal", Any, true, ""),
        new DetachRule("files", Any, true, ""),

        new DetachRule("rdp", "renlania", true, ""),
        // Windows-only (WPF); the live trial is still owed.
        new DetachRule("rdp", "mstsc-ax", true,
            "WPF only (Microsoft RDP control); live trial owed in D4"),
        // IronRDP runs in an iframe that reloads when it moves, so a detached copy would be a new
        // session rather than the one left behind.
        new DetachRule("rdp", "ironrdp", false,
            "Universal only: the IronRDP iframe reloads when it moves, which reconnects"),

        new DetachRule("vnc", Any, true, ""),

        // macOS Screen Sharing; the live trial is still owed.
        new DetachRule("ard", Any, true, "live trial owed in D4"),

        new DetachRule("web", Any, true, ""),

        // The PAM web panel already opens in its own window.
        new DetachRule("web-pam", Any, false, "the PAM web panel belongs to its own window"),
    ];

    /// <summary>
    /// The most specific row for an engine/kind pair, or <c>null</c> where there is none. A named
    /// engine wins over the <see cref="Any"/> row for the same kind, whatever order the table holds.
    /// </summary>
    public static DetachRule? RowFor(string kind, string engine)
    {
        // Holds the Any row for this kind. It is returned only when no row names the engine
        // exactly.
        DetachRule? named = null;
        foreach (var r in Table)
        {
            if (!string.Equals(r.Kind, kind, StringComparison.Ordinal)) continue;
            // An exact engine match returns at once, so it wins over an Any row whether that row
            // comes earlier or later in the table.
            if (string.Equals(r.Engine, engine, StringComparison.Ordinal)) return r;
            // Compared with == against Any, so an engine literally named "*" would match the Any
            // row exactly.
            if (r.Engine == Any) named = r;
        }
        return named;
    }

    /// <summary>True where an open window can be spawned off this tab for this engine and host.</summary>
    public static bool CanDetach(string kind, string engine, DetachTabStatus status, bool isHome, bool isPamWebPanel)
    {
        // The home tab and disabled tabs are refused before the table is consulted.
        if (isHome || status == DetachTabStatus.Disabled) return false;
        // The PAM web panel is looked up under "web-pam" whatever kind it was opened as, so it
        // never falls through to the "web" row. A kind with no row yields null, which means false.
        return RowFor(isPamWebPanel ? "web-pam" : kind, engine)?.Detachable == true;
    }
}
