using System;
using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Views;

/// <summary>The mechanics shared by the moves between the windows (promoting a tab into its own
/// window, taking it back over) without either of the two owners having to know the other.</summary>
internal static class SessionTabMove
{
    /// <summary>Pulls the tab out of the tabstrip without closing it; the caller takes the
    /// content over. Null if there is none. If the removed tab was selected, the tab before it
    /// becomes the selected one.</summary>
    public static FrameworkElement TakeOut(TabControl strip, TabItem tab)
    {
        if (tab.Content is not FrameworkElement content) return null;
        var index = strip.Items.IndexOf(tab);
        // Read before Remove, which can change the selection.
        var wasSelected = ReferenceEquals(strip.SelectedItem, tab);
        strip.Items.Remove(tab);
        // Frees the content for a new parent; a WPF element can have only one.
        tab.Content = null;
        // Selects the left neighbour: removing index 3 selects 2, removing index 0 selects the new
        // first tab.
        if ((wasSelected || strip.SelectedItem == null) && strip.Items.Count > 0)
            strip.SelectedIndex = Math.Clamp(index - 1, 0, strip.Items.Count - 1);
        return content;
    }

    /// <summary>Hangs the tab back into the tabstrip — at its original place, with `at`, or
    /// at the end (without a specific place the count has changed since, its old position
    /// no longer points at the same tab) — and selects it.</summary>
    public static void PutBack(TabControl strip, TabItem tab, FrameworkElement content, int? at = null)
    {
        tab.Content = content;
        if (!strip.Items.Contains(tab))
        {
            // Clamped to the current count: at 5 with 3 tabs inserts at 3, the end.
            if (at is { } i) strip.Items.Insert(Math.Clamp(i, 0, strip.Items.Count), tab);
            else strip.Items.Add(tab);
        }
        strip.SelectedItem = tab;
    }
}
