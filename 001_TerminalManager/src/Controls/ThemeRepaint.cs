using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace TerminalManager.Controls;

/// <summary>
/// Repaints every live registered element when the theme changes.
///
/// Elements built on demand outside the visual tree would otherwise keep a
/// stale look until rebuilt. The holders are weak, so closed flyouts and
/// dialogs drop out on their own, with no explicit deregistration. Elements
/// call Register once.
/// </summary>
internal static class ThemeRepaint
{
    /// <summary>
    /// Weak set of live elements, keyed on the element with a trivial marker
    /// as value. Entries of collected elements disappear on their own, and the
    /// table is enumerated into a snapshot before anything is touched.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, object> Live
        = new();

    /// <summary>
    /// One shared marker object serves as the value for every entry; only the key matters.
    /// </summary>
    private static readonly object Marker = new();

    static ThemeRepaint()
    {
        // The handler is attached once, on first use of this class, and is never detached.
        ThemeManager.ThemeChanged += RepaintAll;
    }

    /// <summary>Register an element so it receives a repaint on theme change.</summary>
    internal static void Register(FrameworkElement element)
    {
        // TryAdd leaves an existing entry alone, so registering the same element twice has no
        // effect.
        Live.TryAdd(element, Marker);
    }

    /// <summary>How many elements are currently tracked.</summary>
    internal static int LiveCount
    {
        get
        {
            var count = 0;
            // Counts only entries whose elements are still alive, so the value can drop without
            // any call here.
            foreach (var _ in Live)
            {
                count++;
            }
            return count;
        }
    }

    private static void RepaintAll()
    {
        // Marshal to each element's own dispatcher so a caller on another
        // thread can't throw here.
        //
        // Snapshot first so the repaint does not run while walking the weak table.
        var elements = new List<FrameworkElement>();
        foreach (var pair in Live)
        {
            elements.Add(pair.Key);
        }

        // BeginInvoke queues the repaint and returns at once, so elements may repaint after this
        // method ends.
        foreach (var element in elements)
        {
            element.Dispatcher.BeginInvoke(element.InvalidateVisual);
        }
    }
}
