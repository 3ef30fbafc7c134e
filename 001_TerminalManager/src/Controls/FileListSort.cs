/*
 * FileListColumn tags a GridView column with a sort key and its current direction. Attach makes a
 * header click on such a column flip that direction, clear every other column's direction and
 * install a FileRowComparer as the custom sort of the items' default view. The comparer ranks the
 * parent row first and directories before files, then uses the chosen column, with the name
 * breaking ties. IsInColumnHeader walks up from an event source to tell whether it lies inside a
 * column header.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace TerminalManager.Controls;

/// <summary>A GridViewColumn that knows which file list column it is.</summary>
public sealed class FileListColumn : GridViewColumn
{
    /// <summary>
    /// A column whose SortKey is null does not react to clicks, because Attach's pattern requires a
    /// value.
    /// </summary>
    public static readonly DependencyProperty SortKeyProperty =
        DependencyProperty.Register(nameof(SortKey), typeof(FileSortColumn?), typeof(FileListColumn));

    /// <summary>
    /// Null means the column is not the active sort; the active column holds Ascending or
    /// Descending.
    /// </summary>
    public static readonly DependencyProperty SortDirectionProperty =
        DependencyProperty.Register(nameof(SortDirection), typeof(ListSortDirection?), typeof(FileListColumn));

    public FileSortColumn? SortKey { get => (FileSortColumn?)GetValue(SortKeyProperty); set => SetValue(SortKeyProperty, value); }
    public ListSortDirection? SortDirection { get => (ListSortDirection?)GetValue(SortDirectionProperty); set => SetValue(SortDirectionProperty, value); }
}

/// <summary>
/// Puts ".." first and directories above files, then orders by the chosen
/// column in the chosen direction; rows that tie are ordered by name.
/// </summary>
public sealed class FileRowComparer : IComparer
{
    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
    private readonly FileSortColumn column;
    private readonly ListSortDirection direction;

    public FileRowComparer(FileSortColumn column, ListSortDirection direction)
    {
        this.column = column;
        this.direction = direction;
    }

    public int Compare(object x, object y)
    {
        // Objects that are not file rows compare as equal.
        if (x is not IFileListRow a || y is not IFileListRow b)
        {
            return 0;
        }
        // These groupings are applied before the direction, so descending order never moves the
        // parent row or the directories below files.
        if (a.IsParent != b.IsParent)
        {
            return a.IsParent ? -1 : 1;
        }
        if (a.IsDirectory != b.IsDirectory)
        {
            return a.IsDirectory ? -1 : 1;
        }
        // The default arm covers Name and any other key.
        int result = column switch
        {
            FileSortColumn.Size => a.Length.CompareTo(b.Length),
            FileSortColumn.Modified => a.ModifiedAt.CompareTo(b.ModifiedAt),
            FileSortColumn.Type => Names.Compare(a.TypeDisplay, b.TypeDisplay),
            FileSortColumn.Rights => StringComparer.Ordinal.Compare(a.Permissions, b.Permissions),
            FileSortColumn.Owner => Names.Compare(a.Owner, b.Owner),
            _ => Names.Compare(a.Name, b.Name),
        };
        if (direction == ListSortDirection.Descending)
        {
            result = -result;
        }
        // A tie falls back to the name in ascending order whatever the direction. For the Name
        // column the result is returned as it is, so equal names give 0.
        return result != 0 || column == FileSortColumn.Name ? result : Names.Compare(a.Name, b.Name);
    }
}

public static class FileListSort
{
    public static bool IsInColumnHeader(object source)
    {
        // Visuals step to their visual parent; anything else, such as a content element without a
        // visual parent, steps to its logical parent.
        for (DependencyObject d = source as DependencyObject; d is not null;
             d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            if (d is GridViewColumnHeader)
            {
                return true;
            }
        }
        return false;
    }

    public static void Attach(ListView list)
    {
        // GridViewColumnHeader is a button, so header clicks bubble up to the list as Click
        // events.
        list.AddHandler(Button.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // Headers of plain columns, columns without a sort key and views other than a GridView
            // are ignored.
            if (e.OriginalSource is not GridViewColumnHeader { Column: FileListColumn { SortKey: { } column } header }
                || list.View is not GridView view)
            {
                return;
            }
            // The first click (null) or a click on a descending column gives Ascending; only an
            // ascending column flips to Descending.
            ListSortDirection direction = header.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending : ListSortDirection.Ascending;
            // Only the active column keeps its direction.
            foreach (GridViewColumn c in view.Columns)
            {
                c.ClearValue(FileListColumn.SortDirectionProperty);
            }
            header.SortDirection = direction;
            // Only a ListCollectionView accepts a custom comparer. Assigning a new one re-sorts
            // the view with the new column and direction.
            if (CollectionViewSource.GetDefaultView(list.ItemsSource) is ListCollectionView view2)
            {
                view2.CustomSort = new FileRowComparer(column, direction);
            }
        }));
    }
}
