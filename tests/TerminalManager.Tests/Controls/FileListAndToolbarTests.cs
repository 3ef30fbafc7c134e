using System.ComponentModel;
using TerminalManager.Controls;

namespace TerminalManager.Tests.Controls;

public class FileListAndToolbarTests
{
    private sealed record Row(string Name, bool IsDirectory = false, long Length = 0, bool IsParent = false,
        string Owner = "", string Permissions = "", string TypeDisplay = "") : IFileListRow
    {
        public DateTime ModifiedAt { get; init; }
    }

    [Fact]
    public void ParentAndFoldersStayOnTopInEitherDirection()
    {
        var rows = new List<IFileListRow>
        {
            new Row("b.log", Length: 10), new Row("src", IsDirectory: true), new Row("a.txt", Length: 10),
            new Row("..", IsDirectory: true, IsParent: true), new Row("z.bin", Length: 99), new Row("Bin", IsDirectory: true),
        };
        string[] Sorted(FileSortColumn c, ListSortDirection d)
        {
            var copy = rows.ToArray();
            // The comparer is rebuilt per comparison, so each call sees only the given column and
            // direction.
            Array.Sort(copy, (x, y) => new FileRowComparer(c, d).Compare(x, y));
            return copy.Select(r => r.Name).ToArray();
        }

        // ".." comes first, then folders, then files, each group ordered by the column.
        Assert.Equal(["..", "Bin", "src", "a.txt", "b.log", "z.bin"], Sorted(FileSortColumn.Name, ListSortDirection.Ascending));
        // Descending reverses the column only: equal sizes still tie-break by ascending name.
        Assert.Equal(["..", "Bin", "src", "z.bin", "a.txt", "b.log"], Sorted(FileSortColumn.Size, ListSortDirection.Descending));
        // Descending by name reverses both folders and files, but ".." stays first.
        Assert.Equal(["..", "src", "Bin", "z.bin", "b.log", "a.txt"], Sorted(FileSortColumn.Name, ListSortDirection.Descending));
        // A value that is not a row compares equal instead of throwing.
        Assert.Equal(0, new FileRowComparer(FileSortColumn.Name, ListSortDirection.Ascending).Compare("x", rows[0]));
    }

    [Fact]
    public void ToolbarShedsTheLowestKeepFromTheRightUntilItFitsBesideMore()
    {
        // The widths total 200. The last item is zero-wide, and only the fourth is pinned.
        var items = new ToolbarOverflowRules.Item[]
        {
            new(50, Keep: 1), new(50, Keep: 0), new(50, Keep: 0), new(50, Keep: 2, Pinned: true), new(0, Keep: 0),
        };
        // Everything fits in 200, so no "more" button is reserved.
        Assert.Empty(ToolbarOverflowRules.Hidden(200, items, moreWidth: 30));
        Assert.Empty(ToolbarOverflowRules.Hidden(double.PositiveInfinity, items, 30));
        // 200 in 190: the "more" button takes 30, so the rightmost of the lowest tier goes first.
        Assert.Equal(new HashSet<int> { 2 }, ToolbarOverflowRules.Hidden(190, items, 30).ToHashSet());
        // 150 - 30 leaves 120, and dropping only item 2 still needs 150. Both Keep 0 items go,
        // down to 100.
        Assert.Equal(new HashSet<int> { 1, 2 }, ToolbarOverflowRules.Hidden(150, items, 30).ToHashSet());
        // Even with everything else gone the pinned item stays.
        Assert.Equal(new HashSet<int> { 0, 1, 2 }, ToolbarOverflowRules.Hidden(10, items, 30).ToHashSet());
    }
}
