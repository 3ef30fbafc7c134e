using System;
using System.Collections.Generic;
using System.Linq;

namespace TerminalManager.Controls;

/// <summary>
/// Width accounting for a toolbar that can shed items.
///
/// Toolbars do not give children a width, only a position, so which items to
/// drop has to be computed from measured widths beforehand.
///
/// When everything fits, nothing is hidden; pinned items are never hidden.
/// </summary>
internal static class ToolbarOverflowRules
{
    /// <summary>One toolbar child, in toolbar order.</summary>
    public readonly record struct Item(double Width, int Keep, bool Pinned = false);

    /// <summary>
    /// Which indices to hide so the items fit in <paramref name="available"/>.
    /// Items are shed in order of lowest <c>Keep</c> first, then from the
    /// right within a tier, until the strip fits in the space left beside the
    /// overflow button. Pinned items and items without width are never
    /// candidates. When everything fits already, the returned set is empty.
    /// </summary>
    public static IReadOnlySet<int> Hidden(
        double available,
        IReadOnlyList<Item> items,
        double moreWidth)
    {
        var hidden = new HashSet<int>();
        if (double.IsNaN(available) || double.IsInfinity(available))
        {
            return hidden;
        }

        // Negative widths count as zero, so a bad measurement cannot shrink the total.
        var total = items.Sum(i => Math.Max(0.0, i.Width));
        if (total <= available)
        {
            return hidden;
        }

        // Once anything must hide, the overflow button takes space, so shedding targets the width
        // minus the button.
        var spare = available - moreWidth;
        var order = Enumerable.Range(0, items.Count)
            .Where(i => !items[i].Pinned && items[i].Width > 0)
            .OrderBy(i => items[i].Keep)        // lowest Keep first
            .ThenByDescending(i => i);          // rightmost first within a tier

        foreach (var i in order)
        {
            // Checked before each removal, so shedding stops as soon as the strip fits.
            if (total <= spare)
            {
                break;
            }

            hidden.Add(i);
            // If every candidate is hidden and pinned items still exceed the space, the loop ends
            // without fitting.
            total -= items[i].Width;
        }

        return hidden;
    }
}
