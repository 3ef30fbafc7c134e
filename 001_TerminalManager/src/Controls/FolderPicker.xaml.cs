using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using TerminalManager.Localization;
using TerminalManager.Services;

namespace TerminalManager.Controls;

/// <summary>
/// Folder chooser: the saved folders nest by their backslash path, and
/// collapsing a folder hides its subfolders. ItemsControl, not ListBox -
/// the whole column has to carry one selection highlight, the field width.
/// </summary>
public partial class FolderPicker : UserControl
{
    /// <summary>Shown under the field when the chosen folder can only be viewed.</summary>
    internal const string ViewOnlyNoteKey =
        "You can only view this folder: saving here will be refused. Choose another folder.";

    private Func<string, bool> _viewOnly;

    public sealed class PickerRow
    {
        internal PickerRow(FolderTreeRow row, bool isCurrent)
        {
            Row = row;
            IsCurrent = isCurrent;
        }

        public FolderTreeRow Row { get; }
        public string Name => Row.Name;
        public string Path => Row.Path;
        public int Level => Row.Level;
        public bool HasChildren => Row.HasChildren;
        public bool IsExpanded => Row.IsExpanded;
        public bool IsSelectable => Row.IsSelectable;
        public bool IsCurrent { get; }
        public override string ToString() => Name;
    }

    private List<FolderTreeRow> _rows = new();

    /// <summary>Every row with its expanded flags, for the dialog's width.</summary>
    public IReadOnlyList<FolderTreeRow> AllRows => _rows;

    public ObservableCollection<PickerRow> VisibleRows { get; } = new();

    /// <summary>The chosen folder, "" for the root.</summary>
    public string SelectedPath { get; private set; } = "";

    public event EventHandler SelectionChanged;

    private string _rootLabel = "";

    public FolderPicker()
    {
        InitializeComponent();
        Rows.ItemsSource = VisibleRows;
    }

    /// <summary>
    /// `current` opens with every folder on its path expanded and is
    /// selected. Everything is built from localized strings, so calling this
    /// again after a language change translates the picker.
    /// </summary>
    public void Load(FolderPickerSource source, string current, string rootLabel,
        string exclude = null, Func<string, bool> canSelect = null,
        Func<string, bool> viewOnly = null)
    {
        _rootLabel = LocalizationService.T(rootLabel);
        RootText.Text = _rootLabel;
        _viewOnly = viewOnly;
        ViewOnlyNote.Text = LocalizationService.T(ViewOnlyNoteKey);
        // Rows are rebuilt each call, so expanded flags from an earlier load are dropped.
        _rows = FolderTree.Build(source.Paths, source.Order, source.Collapsed, exclude, canSelect);
        string target = FolderTree.Normalize(current);
        foreach (FolderTreeRow row in _rows)
        {
            // The trailing backslash keeps a sibling with the same prefix from expanding: "A\B"
            // opens "A" but not "AB".
            if (target.StartsWith(row.Path + '\\', StringComparison.OrdinalIgnoreCase))
            {
                row.IsExpanded = true;
            }
        }
        Select(target, raise: false);
    }

    private void Select(string path, bool raise)
    {
        SelectedPath = path;
        // The empty path is the root, shown with the root label and no glyph.
        bool rooted = path.Length > 0;
        PickerGlyph.Visibility = rooted ? Visibility.Visible : Visibility.Collapsed;
        PickerText.Text = rooted ? FolderTree.Display(path) : _rootLabel;
        // The view-only note is never shown for the root, nor when no check was given.
        ViewOnlyNote.Visibility = rooted && (_viewOnly?.Invoke(path) ?? false)
            ? Visibility.Visible : Visibility.Collapsed;
        Refresh();
        if (raise)
        {
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Refresh()
    {
        // Rows are rebuilt rather than updated, since IsCurrent and IsExpanded are read once per
        // PickerRow.
        VisibleRows.Clear();
        foreach (FolderTreeRow row in FolderTree.Visible(_rows))
        {
            VisibleRows.Add(new PickerRow(row,
                string.Equals(row.Path, SelectedPath, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// Raises SelectionChanged, unlike Load.
    /// </summary>
    internal void Pick(string path) => Select(FolderTree.Normalize(path), raise: true);

    private void Root_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        Select("", raise: true);
        PickerBtn.IsChecked = false;
        e.Handled = true;
    }

    private void Folder_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PickerRow row)
        {
            return;
        }
        // Handled even for rows that cannot be chosen, so the click stays in the popup.
        e.Handled = true;
        if (!row.IsSelectable)
        {
            return;
        }
        Select(row.Path, raise: true);
        PickerBtn.IsChecked = false;
    }

    private void Chevron_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PickerRow row)
        {
            return;
        }
        // The chevron sits inside the row border; handling it here stops the row's Folder_Click
        // from also selecting.
        row.Row.IsExpanded = !row.Row.IsExpanded;
        Refresh();
        e.Handled = true;
    }
}
