using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TerminalManager.Views;

/// <summary>One settings control's searchable text + how to jump to it.</summary>
public sealed record SettingsSearchEntry(string Page, string Section, string Text, object Anchor);

public static class SettingsSearch
{
    /// <summary>
    /// Every entry whose concatenated text contains ALL whitespace-separated terms
    /// (case-insensitive) - multi-word queries AND together, so "console proxy" hits a
    /// control that describes itself as the console and lives under a "Proxy" section.
    /// Only the first entry seen per anchor is kept. Entries whose own text holds every
    /// term are ranked ahead of entries that matched only via their page/section
    /// breadcrumb. Empty query yields an empty list (a blank box means "no search").
    /// </summary>
    public static IReadOnlyList<SettingsSearchEntry> Find(IEnumerable<SettingsSearchEntry> entries, string query)
    {
        // A null separator array splits on any whitespace; RemoveEmptyEntries drops runs of
        // spaces, so "  a  b " gives two terms.
        var terms = (query ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.ToLowerInvariant()).ToArray();
        if (terms.Length == 0) return Array.Empty<SettingsSearchEntry>();

        var matched = new List<object>();
        // Anchors are compared by reference, so two distinct objects that are Equal stay separate
        // results.
        var strong = new Dictionary<object, SettingsSearchEntry>(ReferenceEqualityComparer.Instance);
        var weak = new Dictionary<object, SettingsSearchEntry>(ReferenceEqualityComparer.Instance);
        foreach (var e in entries)
        {
            var label = e.Text.ToLowerInvariant();
            // Newline separators stop a term from matching across the join of label, section and
            // page, e.g. the end of the label plus the start of the section.
            var full = label + "\n" + e.Section.ToLowerInvariant() + "\n" + e.Page.ToLowerInvariant();
            if (terms.All(full.Contains))
            {
                // Record the anchor's first-match position only once, before either dictionary
                // learns of it, so duplicates never repeat in the result.
                if (!strong.ContainsKey(e.Anchor) && !weak.ContainsKey(e.Anchor)) matched.Add(e.Anchor);
                // TryAdd keeps only the first entry per anchor in each tier.
                if (terms.All(label.Contains)) strong.TryAdd(e.Anchor, e);
                else weak.TryAdd(e.Anchor, e);
            }
        }
        // Order follows the first matching entry for each anchor; all strong matches come before
        // all weak ones. An anchor seen weak first and strong later ranks strong, and both
        // dictionaries hold it, but the strong entry wins.
        return matched.Where(strong.ContainsKey).Select(a => strong[a])
            .Concat(matched.Where(a => !strong.ContainsKey(a)).Select(a => weak[a]))
            .ToList();
    }
}

/// <summary>
/// Attached properties for settings controls: <c>IsDirty</c>, <c>AdminOnly</c>, and
/// <c>Proxy</c>, which points an element at another Control.
/// </summary>
public static class SettingsNav
{
    public static readonly DependencyProperty IsDirtyProperty =
        DependencyProperty.RegisterAttached("IsDirty", typeof(bool), typeof(SettingsNav), new PropertyMetadata(false));
    public static readonly DependencyProperty AdminOnlyProperty =
        DependencyProperty.RegisterAttached("AdminOnly", typeof(bool), typeof(SettingsNav), new PropertyMetadata(false));
    public static readonly DependencyProperty ProxyProperty =
        DependencyProperty.RegisterAttached("Proxy", typeof(Control), typeof(SettingsNav));

    public static void SetIsDirty(DependencyObject element, bool value) => element.SetValue(IsDirtyProperty, value);
    public static bool GetIsDirty(DependencyObject element) => (bool)element.GetValue(IsDirtyProperty);

    public static void SetAdminOnly(DependencyObject element, bool value) => element.SetValue(AdminOnlyProperty, value);
    public static bool GetAdminOnly(DependencyObject element) => (bool)element.GetValue(AdminOnlyProperty);

    public static void SetProxy(DependencyObject element, Control value) => element.SetValue(ProxyProperty, value);
    public static Control? GetProxy(DependencyObject element) => (Control?)element.GetValue(ProxyProperty);
}
