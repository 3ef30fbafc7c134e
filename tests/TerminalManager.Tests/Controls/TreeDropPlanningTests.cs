using TerminalManager.Services;

namespace TerminalManager.Tests.Controls;

public class TreeDropPlanningTests
{
    private static readonly string[] Folders = ["Servers", @"Servers\Linux", @"Servers\Windows", "Lab"];

    private static TreeDropRules Rules(Func<string, bool>? canEdit = null, Func<string, bool>? viewOnly = null) => new(
        CanEdit: canEdit ?? (_ => true),
        FolderExists: p => Folders.Contains(p, StringComparer.OrdinalIgnoreCase),
        FolderMoveExposesSecrets: (_, _) => false,
        ItemMoveExposesSecrets: (_, _) => false,
        ViewOnly: viewOnly);

    private static TreeDropTarget Folder(string path, bool expanded = false, string? first = null) =>
        new(TreeRowKind.Folder, path, 0, expanded, first);

    [Fact]
    public void FolderDroppedIntoARowMovesUnderItAndNeverIntoItself()
    {
        var lab = new TreeDragSource(TreeDragKind.Folder, "Lab", 0);
        Assert.Equal(TreeDropZone.Inside, TreeDropPlanner.ZoneFor(TreeDragKind.Folder, TreeRowKind.Folder, 0.5));
        Assert.Equal(new TreeDropPlan(TreeDropAction.MoveFolder, "Servers", null, 0, true, @"Servers\Lab"),
            TreeDropPlanner.Plan(lab, Folder("Servers"), TreeDropZone.Inside, Rules()));

        var servers = new TreeDragSource(TreeDragKind.Folder, "Servers", 0);
        Assert.Equal(TreeDropPlanner.RefusedIntoItself,
            TreeDropPlanner.Plan(servers, Folder(@"Servers\Linux"), TreeDropZone.Inside, Rules()).Refusal);
        // After an expanded folder the drop lands inside it, ahead of its first subfolder.
        Assert.Equal(new TreeDropPlan(TreeDropAction.MoveFolder, "Servers", @"Servers\Linux", 0, false, @"Servers\Lab"),
            TreeDropPlanner.Plan(lab, Folder("Servers", expanded: true, first: @"Servers\Linux"), TreeDropZone.After, Rules()));
        // Beside a sibling under the same parent is a reorder; a name already there is refused.
        Assert.Equal(TreeDropAction.ReorderFolder,
            TreeDropPlanner.Plan(lab, Folder("Servers"), TreeDropZone.Before, Rules()).Action);
        Assert.Equal(TreeDropPlanner.RefusedNameTaken, TreeDropPlanner.Plan(
            new TreeDragSource(TreeDragKind.Folder, @"Lab\Linux", 0), Folder("Servers"), TreeDropZone.Inside, Rules()).Refusal);
    }

    [Fact]
    public void ItemMovesFollowRightsAndViewOnlyFolders()
    {
        var item = new TreeDragSource(TreeDragKind.Item, @"Servers\Linux", 7);
        var onItem = new TreeDropTarget(TreeRowKind.Item, @"Servers\Linux", 9, false, null);
        Assert.Equal(new TreeDropPlan(TreeDropAction.ReorderItem, @"Servers\Linux", null, 9, true),
            TreeDropPlanner.Plan(item, onItem, TreeDropZone.After, Rules()));
        Assert.Equal(TreeDropAction.None,
            TreeDropPlanner.Plan(item, onItem with { ItemId = 7 }, TreeDropZone.After, Rules()).Action);
        Assert.Equal(TreeDropAction.MoveItem, TreeDropPlanner.Plan(item, Folder("Lab"), TreeDropZone.Inside, Rules()).Action);
        Assert.Equal(TreeDropPlanner.RefusedViewOnlyFolder, TreeDropPlanner.Plan(item, Folder("Lab"), TreeDropZone.Inside,
            Rules(viewOnly: p => p == "Lab")).Refusal);
        Assert.Equal(TreeDropPlanner.RefusedNoRight, TreeDropPlanner.Plan(item, Folder("Lab"), TreeDropZone.Inside,
            Rules(canEdit: p => p != "Lab")).Refusal);
    }

    [Fact]
    public void FolderTreeNestsInSavedOrderAndHidesUnderClosedFolders()
    {
        Assert.Equal(@"Servers\Linux", FolderTree.Normalize(@" Servers \\ Linux\ "));
        // A decomposed "é" names the same folder as the composed one.
        Assert.Equal(FolderTree.Normalize("Caf\u00e9"), FolderTree.Normalize("Cafe\u0301"));
        Assert.Equal("Servers", FolderTree.ParentOf(@"Servers\Linux"));
        Assert.Equal("", FolderTree.ParentOf("Lab"));
        Assert.Equal("Linux", FolderTree.LeafName(@"Servers\Linux"));

        var rows = FolderTree.Build([@"Servers\Windows", @"Servers\Linux", "Lab", @"Lab\Old\Deep"],
            order: ["Servers", @"Servers\Windows"], collapsed: ["Lab"], exclude: @"Lab\Old", canSelect: p => p != "Servers");
        Assert.Equal(["Servers", @"Servers\Windows", @"Servers\Linux", "Lab"], rows.Select(r => r.Path));
        Assert.Equal([0, 1, 1, 0], rows.Select(r => r.Level));
        Assert.False(rows[0].IsSelectable);
        Assert.False(rows[3].HasChildren);

        rows[0].IsExpanded = false;
        Assert.Equal(["Servers", "Lab"], FolderTree.Visible(rows).Select(r => r.Path));
    }
}
