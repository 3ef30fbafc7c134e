using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TerminalManager.Models;
using TerminalManager.Services;

namespace TerminalManager.Views;

/// <summary>
/// The ⌘K launcher: a search field over everything FenneNex knows about. Arrows choose, Enter
/// connects through the same path a list click takes, and opening it is free — the first
/// selection is already highlighted, so a muscle-memory Enter connects too. Esc or
/// a click anywhere else closes it.
/// </summary>
public partial class CommandPaletteWindow : Window
{
    /// <summary>
    /// One line the list can offer: a connection, an open tab or an action. <see cref="Open"/>
    /// is the live dot beside an entry that is currently connected somewhere; <see cref="Closed"/>
    /// fades the row. <see cref="Tip"/> is the row's tooltip.
    /// </summary>
    public sealed class Entry
    {
        public required string Group { get; init; }
        public required string Title { get; init; }
        public string Detail { get; init; } = "";
        public Geometry? Glyph { get; init; }
        public bool GlyphFilled { get; init; }
        public Brush? GlyphBrush { get; init; }
        public string? MarkProtocol { get; init; }
        public string? MarkOs { get; init; }
        public string? MarkIcon { get; init; }
        public string? MarkIconColor { get; init; }
        public bool MarkIconUnreadable { get; init; }
        public bool MarkOsUnreadable { get; init; }
        public SessionDot Open { get; init; }
        public string Shortcut { get; init; } = "";
        public string? Label { get; init; }
        public required Action Run { get; init; }
        /// <summary>The same entry as files, when that view exists. Shift+Enter uses it.</summary>
        public Action? RunFiles { get; init; }
        /// <summary>Ctrl+E.</summary>
        public Action? Edit { get; init; }
        public bool Closed { get; init; }
        public string? Tip { get; init; }
    }

    /// <summary>A group heading takes no display-row shape of its own: it is the same row as an entry, told apart by <see cref="Header"/> being set and <see cref="Entry"/> being null.</summary>
    public sealed class Row
    {
        public string? Header { get; init; }
        public Entry? Entry { get; init; }

        public bool IsHeader => Header != null;

        public string Title => Entry?.Title ?? "";
        public string Detail => Entry?.Detail ?? "";
        public Geometry? Glyph => Entry?.Glyph;
        public bool GlyphFilled => Entry?.GlyphFilled ?? false;
        public Brush? GlyphBrush => Entry?.GlyphBrush;
        public string? MarkProtocol => Entry?.MarkProtocol;
        public string? MarkOs => Entry?.MarkOs;
        public string? MarkIcon => Entry?.MarkIcon;
        public string? MarkIconColor => Entry?.MarkIconColor;
        public bool MarkIconUnreadable => Entry?.MarkIconUnreadable ?? false;
        public bool MarkOsUnreadable => Entry?.MarkOsUnreadable ?? false;
        public string Shortcut => Entry?.Shortcut ?? "";
        public Visibility HeaderVisibility => IsHeader ? Visibility.Visible : Visibility.Collapsed;
        public Visibility EntryVisibility => IsHeader ? Visibility.Collapsed : Visibility.Visible;
        public Visibility OpenVisibility => OpenBrush != null ? Visibility.Visible : Visibility.Collapsed;

        public Brush? OpenBrush
        {
            get
            {
                // No brush key for the session state means no dot; the dot's visibility follows
                // from this being null.
                var key = Entry is { } entry ? SessionDots.BrushKey(entry.Open) : null;
                return key is null ? null : Application.Current?.TryFindResource(key) as Brush;
            }
        }

        public Visibility ShortcutVisibility => Shortcut.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        public Brush? LabelBrush
        {
            get
            {
                var name = Entry?.Label;
                // The label colour comes from a resource keyed by label name; a name without a
                // resource gives null and an empty ellipse.
                return name is null ? null : Application.Current?.TryFindResource(TagColors.BrushKey(name)) as Brush;
            }
        }

        public Visibility LabelVisibility => Entry?.Label != null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Closed entries are drawn at 0.45 opacity but stay selectable and runnable.
        /// </summary>
        public double Opacity => Entry?.Closed ?? false ? 0.45 : 1;
        public string? Tip => Entry?.Tip;

        /// <summary>The heading text for a group heading, the title for an entry.</summary>
        public override string ToString() => Header ?? Title;
    }

    readonly Func<string, IReadOnlyList<Entry>> _source;

    public CommandPaletteWindow(Func<string, IReadOnlyList<Entry>> source)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _source = source;
        EscChip.Text = "Esc";
        KeyHints.Text = TerminalManager.Localization.LocalizationService.T("↑↓ — move · Enter — open · Shift+Enter — SFTP · Ctrl+E — edit · Esc — close");
        // Filled before the window loads, so the first entry is already selected when it appears
        // and an immediate Enter runs it.
        Refill();
        Loaded += (_, _) =>
        {
            // The template must be applied before FindName can reach the hint text block inside
            // it.
            SearchBox.ApplyTemplate();
            if (SearchBox.Template?.FindName("SearchHint", SearchBox) is TextBlock hint)
                hint.Text = TerminalManager.Localization.LocalizationService.T("Search connections, tabs and actions");
            SearchBox.Focus();
        };

        // Centred over its owner the palette would sit mid-window; lift it towards the top of
        // the owner, stopping 64 px short of the centred position.
        ContentRendered += (_, _) =>
        {
            // Example: owner 900 px tall, palette 300 px gives (900-300)/2-64 = 236 px lifted;
            // when the palette is within 128 px of the owner's height the lift is clamped to 0.
            if (Owner is { } owner && owner.WindowState != WindowState.Minimized)
                Top -= Math.Max(0, (owner.ActualHeight - ActualHeight) / 2 - 64);
        };

        // A click anywhere else closes the palette.
        Deactivated += (_, _) => CloseOnce();
    }

    /// <summary>
    /// Deactivated fires while Close runs, and Choose closes too; this flag keeps Close from being
    /// entered twice.
    /// </summary>
    private bool _closing;

    void CloseOnce()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    void Refill()
    {
        var rows = new List<Row>();
        string? group = null;
        // Entries must arrive grouped; a group that reappears after another gets a second heading,
        // because only a change from the previous group is checked.
        foreach (var entry in _source(SearchBox.Text ?? ""))
        {
            if (entry.Group != group) { rows.Add(new Row { Header = entry.Group }); group = entry.Group; }
            rows.Add(new Row { Entry = entry });
        }
        List.ItemsSource = rows;
        // The list and the "Nothing found" text share a grid row, so exactly one of them is
        // visible.
        NothingFound.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        List.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Typing restarts the ranking from the first result, so Enter takes the best match.
        Select(rows.FirstOrDefault(r => !r.IsHeader));
    }

    Row? Selected => List.SelectedItem as Row;

    void Select(Row? row)
    {
        List.SelectedItem = row;
        if (row != null) List.ScrollIntoView(row);
    }

    void Move(int step)
    {
        if (List.ItemsSource is not List<Row> rows) return;
        // Headers are skipped, so moving never lands on a heading.
        var entries = rows.Where(r => !r.IsHeader).ToList();
        if (entries.Count == 0) return;
        var at = Selected is { } current ? entries.IndexOf(current) : -1;
        // Wraps both ways; with nothing selected (at = -1), Down picks the first entry and Up the
        // last. With 5 entries, at 0 and step -1, (-1 % 5 + 5) % 5 = 4.
        Select(entries[((at + step) % entries.Count + entries.Count) % entries.Count]);
    }

    void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Refill();

    void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        switch (e.Key)
        {
            case Key.Down: Move(1); e.Handled = true; break;
            case Key.Up: Move(-1); e.Handled = true; break;
            case Key.Escape:
                CloseOnce();
                e.Handled = true;
                break;
            case Key.Enter:
                e.Handled = true;
                if (Selected?.Entry is { } chosen)
                    Choose((mods & ModifierKeys.Shift) != 0 ? chosen.RunFiles : chosen.Run);
                break;
            // Plain E falls through to the text box as typing; only with Ctrl held is it taken as
            // edit.
            case Key.E when (mods & ModifierKeys.Control) != 0:
                e.Handled = true;
                Choose(Selected?.Entry?.Edit);
                break;
        }
    }

    void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject origin) return;
        // Only a row holding an entry counts, so a click on a heading, blank space or the
        // scrollbar runs nothing.
        if (ItemsControl.ContainerFromElement(List, origin) is ListBoxItem { DataContext: Row { Entry: { } chosen } })
        {
            e.Handled = true;
            // A click always runs the entry itself; Shift is not read here, so clicking never
            // opens the files view.
            Choose(chosen.Run);
        }
    }

    /// <summary>Closes the palette, hands focus back to its owner and runs the action once input settles.</summary>
    void Choose(Action? action)
    {
        if (action == null) return;
        var owner = Owner;
        // Focus is returned to the owner first so the action runs in the window that opened the
        // palette, not a closed one.
        CloseOnce();
        owner?.Activate();
        // Queued at input priority so the action runs after the close and activation have been
        // processed rather than inside this key or mouse handler.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, action);
    }
}
