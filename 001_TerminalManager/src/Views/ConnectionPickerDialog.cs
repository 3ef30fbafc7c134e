using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TerminalManager.Converters;
using TerminalManager.Localization;
using TerminalManager.Models;
using TerminalManager.Services;
using TerminalManager.ViewModels;
using WpfControl = System.Windows.Controls.Control;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfSelectionChangedEventHandler = System.Windows.Controls.SelectionChangedEventHandler;

namespace TerminalManager.Views;

/// <summary>
/// Browses the connection tree with search and keyboard navigation. Double
/// click or Enter chooses a connection; clicking a folder row folds or unfolds
/// it, with → expanding it and ← folding it or stepping up to its parent folder
/// when it is already folded or is a connection.
/// </summary>
public partial class ConnectionPickerDialog : Window
{
    private readonly ConnectionPickerRows.Source _source;
    private readonly HashSet<string> _collapsed;

    /// <summary>Multi-select state (ForSeveral only): the ticked connections'
    /// Ids, and the most allowed (null — no limit). Single-select
    /// mode (the plain constructor) leaves both null.</summary>
    private readonly HashSet<int>? _ticked;

    private int? _maxChosen;

    public Client? Chosen { get; private set; }
    public bool AddRequested { get; private set; }

    public ConnectionPickerDialog(ConnectionPickerRows.Source source, HashSet<string> collapsed,
        bool canAdd)
        : this(source, collapsed, canAdd, several: false)
    {
    }

    /// <summary>Multi-select: every connection row gets a tick mark, the ticked
    /// ones stay across tree changes (folding, search, all folded), and
    /// ChosenMany lists them once confirmed. Add is off.</summary>
    public static ConnectionPickerDialog ForSeveral(ConnectionPickerRows.Source source,
        HashSet<string> collapsed, string title, string subtitle, string confirm,
        int? maxChosen = null)
    {
        // The object initializer runs after the constructor, so the Refill inside it saw no limit
        // and the default title. The UpdateConnectButton call below brings the button and the
        // count text in line with the limit.
        var dialog = new ConnectionPickerDialog(source, collapsed, canAdd: false, several: true)
        {
            _maxChosen = maxChosen, Title = title, HeaderText = { Text = title },
        };
        dialog.ConnectButton.Content = confirm;
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            dialog.SubtitleText.Text = subtitle;
            dialog.SubtitleText.Visibility = Visibility.Visible;
        }
        dialog.UpdateConnectButton();
        return dialog;
    }

    /// <summary>What the multi-select mode chose, in tree order. Empty in
    /// single-select mode.</summary>
    public IReadOnlyList<Client> ChosenMany { get; private set; } = [];

    private ConnectionPickerDialog(ConnectionPickerRows.Source source,
        HashSet<string> collapsed, bool canAdd, bool several)
    {
        InitializeComponent();
        Icon = AppIcon.Default;
        _source = source;
        // Copied into a new set so folding here never changes the caller's set. Paths compare
        // ignoring case, as the folder match in Refill does.
        _collapsed = new HashSet<string>(collapsed, StringComparer.OrdinalIgnoreCase);
        if (several)
            _ticked = [];
        AddButton.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
        Refill(null);
        Loaded += (_, _) =>
        {
            // The template has to be applied before FindName can reach the hint inside it.
            SearchBox.ApplyTemplate();
            if (SearchBox.Template?.FindName("SearchHint", SearchBox) is TextBlock hint)
                hint.Text = LocalizationService.T("Search connections...");
            SearchBox.Focus();
        };
    }

    private string Query => SearchBox.Text.Trim();

    /// <summary>Rebuilds the list (after a search change or folding a folder),
    /// trying to keep the item picked before; with a search running, the first
    /// connection is picked when that one is gone, not a folder.</summary>
    private void Refill(ConnectionPickerRows.Row? keep)
    {
        var query = Query;
        Func<Client, bool>? include = query.Length == 0
            ? null : client => MainViewModel.MatchesSearch(client, query);
        var rows = ConnectionPickerRows.Build(_source, include, _collapsed);
        var items = rows.Select(row => ToItem(row, _source.FolderColors)).ToList();
        // Tick state is set before ItemsSource is assigned. CheckVisibility raises no change
        // notice, so setting it once the rows are bound would not show.
        if (_ticked != null)
            foreach (var item in items.Where(item => item.Row.Client != null))
            {
                item.CheckVisibility = Visibility.Visible;
                item.IsChecked = _ticked.Contains(item.Row.Client!.Id);
            }
        List.ItemsSource = items;
        NothingFound.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Every refill makes new Item objects, so the kept row is found by value: a folder by its
        // path, a connection by its Id.
        var pick = keep is null ? null : items.FirstOrDefault(i =>
            i.Row.Client == null
                ? keep.IsFolder && string.Equals(i.Row.Path, keep.Path, StringComparison.OrdinalIgnoreCase)
                : keep.Client?.Id == i.Row.Client.Id);
        // Without a search, nothing is picked when the kept row is gone. With one, the first match
        // is picked so Enter can connect at once.
        pick ??= query.Length > 0 ? items.FirstOrDefault(i => !i.Row.IsFolder) : null;
        List.SelectedItem = pick;
        if (pick != null)
            List.ScrollIntoView(pick);
        UpdateConnectButton();
    }

    /// <summary>One list row for a tree row: a connection with its name, address,
    /// protocol glyph and marks, or a folder with its name, count, tint and a
    /// fold arrow.</summary>
    internal static Item ToItem(ConnectionPickerRows.Row r,
        IReadOnlyDictionary<string, string>? folderColors = null)
    {
        if (r.Client is { } client)
        {
            var item = new Item
            {
                Row = r,
                Title = client.Name,
                Detail = client.HostDisplay + client.DisplayPort,
                MarkProtocol = client.GlyphType,
                MarkOs = client.Os,
                MarkOsUnreadable = client.OsUnreadable,
                MarkIcon = client.Icon,
                MarkIconUnreadable = client.IconUnreadable,
                MarkIconColor = client.IconColor,
                Glyph = Resource<Geometry>($"Icon.{ProtocolDisplayNameConverter.Glyph(client.GlyphType)}")!,
                GlyphBrush = Resource<Brush>(ProtocolDisplayNameConverter.BadgeFamily(client.GlyphType) switch
                {
                    "Desk" => "Brush.BadgeDeskFg",
                    "File" => "Brush.BadgeFileFg",
                    _ => "Brush.BadgeTermFg",
                })!,
            };
            return item;
        }
        return new Item
        {
            Row = r,
            Title = r.Path.Length == 0 ? LocalizationService.T("General")
                : r.Path.Split('\\')[^1],
            Detail = r.Count.ToString(),
            Glyph = Resource<Geometry>("Icon.folder")!,
            GlyphBrush = Resource<Brush>("Brush.Favorite")!,
            GlyphColorKey = r.Path.Length == 0 ? null
                : ConnectionMarkResolver.FolderTintKey(ConnectionMarks.EffectiveFolderColor(folderColors, r.Path)),
            Chevron = Resource<Geometry>(r.Expanded ? "Icon.chevron-down" : "Icon.chevron-right"),
        };
    }

    private static T? Resource<T>(string key) where T : class
        => System.Windows.Application.Current?.TryFindResource(key) as T;

    private Item? Selected => List.SelectedItem as Item;

    /// <summary>Connect goes with a connection selected only; a folder cannot be
    /// connected to, nor a closed connection. In multi-select mode Connect goes
    /// once anything is ticked, and with a limit only while the count is within
    /// it; the count and limit are shown then.</summary>
    private void UpdateConnectButton()
    {
        if (_ticked != null)
        {
            // A null limit means no cap, since int.MaxValue can never be passed. With a limit of
            // 3, Connect is on for 1 to 3 ticks and off for 0 or 4.
            ConnectButton.IsEnabled = _ticked.Count > 0
                                      && _ticked.Count <= (_maxChosen ?? int.MaxValue);
            TickedText.Visibility = _maxChosen.HasValue ? Visibility.Visible : Visibility.Collapsed;
            if (_maxChosen is { } max)
                TickedText.Text = LocalizationService.T("Ticked: {0}. At most {1} at a time.", _ticked.Count, max);
            return;
        }
        PamClosedWay.ConnectControl(ConnectButton, Selected?.Row.Client);
        // IsEnabled is set after ConnectControl, so this value is the one that stands. A folder,
        // no selection or a closed connection leaves Connect off.
        ConnectButton.IsEnabled = Selected?.Row.Client is {} client && !PamClosedWay.IsClosed(client);
    }

    /// <summary>Multi-select only: ticks or unticks a connection.
    /// The set lives here, not in the rows, so the ticks survive every refill.</summary>
    private void Toggle(Item item)
    {
        if (_ticked == null || item.Row.Client is not { } client)
            return;
        // Remove returns false only when the Id was absent, so a single lookup both unticks and
        // ticks.
        if (!_ticked.Remove(client.Id))
            _ticked.Add(client.Id);
        // Set from the set, not flipped, so the row always agrees with _ticked.
        item.IsChecked = _ticked.Contains(client.Id);
        UpdateConnectButton();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        => Refill(Selected?.Row);

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => UpdateConnectButton();

    /// <summary>Folds or unfolds one folder and rebuilds, keeping it picked. No
    /// effect while a search runs: the tree is then a flat list of matches.</summary>
    private void SetFolded(Item folder, bool folded)
    {
        // While a search runs, the rows come from the matches and folding would change nothing
        // shown.
        if (!folder.Row.IsFolder || Query.Length > 0)
            return;
        if (folded)
            _collapsed.Add(folder.Row.Path);
        else
            _collapsed.Remove(folder.Row.Path);
        Refill(folder.Row);
    }

    private void ExpandAll_Click(object sender, RoutedEventArgs e)
    {
        _collapsed.Clear();
        Refill(Selected?.Row);
        SearchBox.Focus();
    }

    /// <summary>Folds every folder at once. A selected folder stays selected; a
    /// selected connection is folded away, so the selection is dropped.</summary>
    private void CollapseAll_Click(object sender, RoutedEventArgs e)
    {
        // Built with no filter and nothing folded, so folders inside folded or filtered-out
        // folders are also listed and folded.
        foreach (var row in ConnectionPickerRows.Build(_source, null, new HashSet<string>()))
            if (row.IsFolder)
                _collapsed.Add(row.Path);
        var keep = Selected?.Row;
        // Every connection is hidden once all folders are folded, so keeping one would find no
        // row.
        if (keep?.Client != null)
            keep = null;
        Refill(keep);
        SearchBox.Focus();
    }

    /// <summary>Moves the selection by a number of visible rows (arrows, page keys).</summary>
    private void Move(int delta)
    {
        if (List.Items.Count == 0)
            return;
        // With nothing selected, a downward move starts at the first row and an upward one at the
        // last. Otherwise the index is clamped: with 5 rows and row 2 selected, PageDown gives 12,
        // clamped to 4.
        int index = List.SelectedIndex < 0
            ? (delta > 0 ? 0 : List.Items.Count - 1)
            : Math.Clamp(List.SelectedIndex + delta, 0, List.Items.Count - 1);
        List.SelectedIndex = index;
        List.ScrollIntoView(List.SelectedItem);
    }

    /// <summary>Arrow, page and enter keys from either control. Right unfolds the
    /// selected folder; Left folds it, or otherwise steps up to the parent
    /// folder. Keys that find nothing to do are not handled.</summary>
    private bool HandleKey(Key key)
    {
        switch (key)
        {
            case Key.Down:
                Move(1);
                return true;
            case Key.Up:
                Move(-1);
                return true;
            case Key.PageDown:
                Move(10);
                return true;
            case Key.PageUp:
                Move(-10);
                return true;
            case Key.Enter:
                if (Selected is { } entered)
                {
                    // In multi-select mode Enter ticks rather than closes. On a folder, it folds
                    // an unfolded one and unfolds a folded one.
                    if (entered.Row.Client != null && _ticked != null) Toggle(entered);
                    else if (entered.Row.Client != null) Choose(entered.Row.Client);
                    else SetFolded(entered, entered.Row.Expanded);
                }
                return true;
            case Key.Right:
                // A folder that is already unfolded, or a connection, leaves Right unhandled so it
                // can act as usual.
                if (Selected is { Row.IsFolder: true, Row.Expanded: false } folder)
                {
                    SetFolded(folder, false);
                    return true;
                }
                return false;
            case Key.Left:
                if (Selected is not { } current)
                    return false;
                if (current.Row.IsFolder && current.Row.Expanded)
                {
                    SetFolded(current, true);
                    return true;
                }
                // Walks back to the nearest earlier folder with a smaller level. For a connection
                // or a folded folder, that is the folder holding it. The root level has none, and
                // the key is left unhandled.
                for (int i = List.SelectedIndex - 1; i >= 0; i--)
                    if (List.Items[i] is Item item && item.Row.IsFolder
                        && item.Row.Level < current.Row.Level)
                    {
                        List.SelectedIndex = i;
                        List.ScrollIntoView(item);
                        return true;
                    }
                return false;
            default:
                return false;
        }
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // with text in the search box, Left/Right move the caret
        if (e.Key is Key.Left or Key.Right && SearchBox.Text.Length > 0)
            return;
        if (HandleKey(e.Key))
            e.Handled = true;
    }

    private void List_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Space ticks the selected connection in multi-select mode; letters,
        // digits and Backspace move the focus to the search box
        if (e.Key == Key.Space && _ticked != null && Selected is { } current)
        {
            Toggle(current);
            e.Handled = true;
            return;
        }
        if (HandleKey(e.Key))
        {
            e.Handled = true;
            return;
        }
        // In the Key enum, D0 through Z is one unbroken range covering the digit and letter keys.
        if (e.Key is Key.Back or >= Key.D0 and <= Key.Z)
            SearchBox.Focus();
    }

    /// <summary>The row item under the event's source, or null.</summary>
    private static Item? RowItemAt(WpfListBox list, InputEventArgs e)
    {
        // ContainerFromElement climbs from the clicked element to its ListBoxItem. A click on
        // empty space or a scroll bar gives null.
        if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject)
            is ListBoxItem { DataContext: Item item })
            return item;
        return null;
    }

    private void List_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // A single click on a folder folds or unfolds it. Double click only acts on connections,
        // so a folder never closes the dialog.
        if (RowItemAt(List, e) is { Row.IsFolder: true } folder)
        {
            SetFolded(folder, folder.Row.Expanded);
            return;
        }
        // The CheckBox has hit testing turned off, so the click on the row does the ticking.
        if (_ticked != null && RowItemAt(List, e) is { Row.Client: not null } connectionRow)
            Toggle(connectionRow);
    }

    private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double click in multi-select mode has already ticked twice through the button-up
        // handler. Choosing here would end the dialog without the ticked set.
        if (_ticked != null)
            return;
        if (RowItemAt(List, e) is { Row.Client: { } client })
            Choose(client);
    }

    private void Choose(Client client)
    {
        if (PamClosedWay.IsClosed(client))
            return;
        Chosen = client;
        DialogResult = true;
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_ticked != null)
        {
            // Repeats the enable rule, so Connect can never confirm an empty or over-limit set.
            if (_ticked.Count == 0 || _ticked.Count > (_maxChosen ?? int.MaxValue))
                return;
            // Built from the whole tree with no filter or folding, so ticks hidden by a search or
            // a folded folder are still returned, in tree order.
            ChosenMany = ConnectionPickerRows.Build(_source, null, new HashSet<string>())
                .Where(r => r.Client != null && _ticked.Contains(r.Client.Id))
                .Select(r => r.Client!).ToList();
            DialogResult = true;
            return;
        }
        if (Selected?.Row.Client is { } client)
            Choose(client);
    }
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        AddRequested = true;
        // Closes with a false result, so the caller tells Add from Cancel through AddRequested.
        DialogResult = false;
    }

    /// <summary>Closes the picker without choosing.</summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>One picker row: the row it shows and its display values (caption,
    /// detail, glyph and brush, marks, fold arrow, indent, tick state).</summary>
    public sealed class Item : INotifyPropertyChanged
    {
        public override string ToString() => Row.Client?.Name ?? Row.Path;

        private bool _isChecked;

        public required ConnectionPickerRows.Row Row { get; init; }
        public bool IsChecked
        {
            get => _isChecked;
            // Notifies only on a real change, so setting the same tick again does not redraw the
            // row.
            set { if (_isChecked != value) { _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked))); } }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        public required string Title { get; init; }
        public string? MarkProtocol { get; init; }
        public string? MarkOs { get; init; }
        public string? MarkIcon { get; init; }
        public string? MarkIconColor { get; init; }
        public bool MarkIconUnreadable { get; init; }
        public bool MarkOsUnreadable { get; init; }
        public required Geometry? Glyph { get; init; }
        public required Brush? GlyphBrush { get; init; }
        public string? GlyphColorKey { get; init; }
        public Geometry? Chevron { get; init; }
        /// <summary>
        /// Hidden, not Collapsed, keeps the arrow's width, so connection captions line up with
        /// folder captions.
        /// </summary>
        public Visibility ChevronVisibility => Chevron != null
            ? Visibility.Visible : Visibility.Hidden;
        /// <summary>A folder is set apart from a connection by a heavier caption.</summary>
        public System.Windows.FontWeight Weight => Row.IsFolder ? System.Windows.FontWeights.SemiBold
                : System.Windows.FontWeights.Normal;
        /// <summary>Indents the caption by the row's depth (folder rows too).</summary>
        public Thickness Indent => new(Row.Level * 16, 0, 0, 0);
        /// <summary>Opacity and tooltip of the row's connection as PamClosedWay
        /// reports them.</summary>
        public double Opacity => PamClosedWay.OpacityOf(Row.Client);
        public string Tip => PamClosedWay.TipOf(Row.Client);
        private Visibility _checkVisibility = Visibility.Collapsed;
        /// <summary>
        /// Has no change notice, so it only takes effect when set before the row is bound.
        /// </summary>
        public Visibility CheckVisibility { get => _checkVisibility; set => _checkVisibility = value; }
        public string Detail { get; init; } = "";
    }
}
