using System.Collections.Generic;
using System.Linq;

namespace TerminalManager.Services;

/// <summary>
/// Callbacks the planner consults; ViewOnly may be absent, and then no folder counts as view-only.
/// </summary>
public sealed record TreeDropRules(
    Func<string, bool> CanEdit,
    Func<string, bool> FolderExists,
    Func<string, string, bool> FolderMoveExposesSecrets,
    Func<int, string, bool> ItemMoveExposesSecrets,
    Func<string, bool>? ViewOnly = null);

/// <summary>
/// The outcome of a drop. Anchors are placed beside; a null AnchorFolder or a zero AnchorItem means
/// no anchor, so the entry goes to one end. NewFolderPath is set only when a folder changes parent.
/// </summary>
public sealed record TreeDropPlan(
    TreeDropAction Action,
    string Parent = "",
    string? AnchorFolder = null,
    int AnchorItem = 0,
    bool After = true,
    string? NewFolderPath = null,
    string? Refusal = null);

/// <summary>
/// What a dragging gesture over a tree row means here, and whether it is at all
/// allowed to mean it. It touches no controls, so a test can drag a whole
/// hierarchy simply by calling it.
/// </summary>
public static class TreeDropPlanner
{
    public const string RefusedIntoItself = "You can't move a folder into itself or one of its subfolders.";
    public const string RefusedNameTaken = "There is already a folder with this name there.";
    public const string RefusedNoRight = "You don't have permission to move items between these folders.";
    public const string RefusedFolderExposesSecrets =
        "Moving this folder there would give you access to passwords you are not allowed to reveal.";
    public const string RefusedItemExposesSecrets = "Moving it there would give you access to passwords you are not allowed to reveal.";
    public const string RefusedGeneral = "General can only change its place among the top-level folders.";
    public const string RefusedViewOnlyFolder = "You can only view this folder.";

    /// <summary>
    /// Which part of a row a gesture aims at: the edges of a row place beside it,
    /// the middle of a folder row drops inside it.
    /// </summary>
    public static TreeDropZone ZoneFor(TreeDragKind dragging, TreeRowKind over, double y) => dragging switch
    {
        TreeDragKind.Folder when over == TreeRowKind.Folder => y < 0.25 ? TreeDropZone.Before : y > 0.75 ? TreeDropZone.After : TreeDropZone.Inside,
        TreeDragKind.Folder when over == TreeRowKind.General => y < 0.5 ? TreeDropZone.Before : TreeDropZone.After,
        TreeDragKind.Item when over == TreeRowKind.Item => y < 0.5 ? TreeDropZone.Before : TreeDropZone.After,
        _ => TreeDropZone.Inside,
    };

    /// <summary>
    /// The source kind alone chooses the planner; anything not a folder is planned as an item.
    /// </summary>
    public static TreeDropPlan Plan(TreeDragSource source, TreeDropTarget over, TreeDropZone zone, TreeDropRules rules) =>
        source.Kind == TreeDragKind.Folder ? PlanFolder(source, over, zone, rules) : PlanItem(source, over, zone, rules);

    private static TreeDropPlan PlanFolder(TreeDragSource source, TreeDropTarget over, TreeDropZone zone, TreeDropRules rules)
    {
        // Paths are normalized before every comparison so that differently composed names compare
        // as one.
        var moving = FolderTree.Normalize(source.Path);

        string parent;
        string? anchor;
        bool after;
        switch (over.Kind)
        {
            case TreeRowKind.Folder:
                var row = FolderTree.Normalize(over.Path);
                if (zone == TreeDropZone.Inside)
                {
                    parent = row;
                    // A folder dropped into the middle of a row goes last among that row's
                    // subfolders.
                    anchor = null; after = true;                          // last among its subfolders
                }
                else if (zone == TreeDropZone.After && over.Expanded && over.FirstSubfolder is not null)
                {
                    parent = row;
                    // After an expanded folder with children, the visual gap lies above its first
                    // child, so the drop goes inside, ahead of it.
                    anchor = FolderTree.Normalize(over.FirstSubfolder);
                    after = false;                                        // first among them, shown or hidden
                }
                else
                {
                    // Before or after a collapsed folder means becoming its sibling under the same
                    // parent.
                    parent = FolderTree.ParentOf(row);
                    anchor = row; after = zone == TreeDropZone.After;     // beside it, with its own children
                }
                break;
            case TreeRowKind.General:
                // General is the top-level folder with the empty path, so it anchors top-level
                // reordering.
                parent = ""; anchor = ""; after = zone == TreeDropZone.After;
                break;
            case TreeRowKind.Item:
                // The items of a folder sit below its subfolders. A folder dropped
                // there belongs just below, not stranded among the items.
                var holder = FolderTree.Normalize(over.Path);
                parent = holder; anchor = null; after = true;
                break;
            default:
                parent = ""; anchor = null; after = true;
                break;
        }

        // Dropping a folder beside itself changes nothing.
        if (anchor is not null && Same(anchor, moving))
            return new TreeDropPlan(TreeDropAction.None);
        // An empty moving path is General. It may only be reordered among top-level folders; its
        // children move along with it.
        if (moving.Length == 0)
        {
            // General stays a top-level folder.
            if (parent.Length != 0 || over.Kind == TreeRowKind.Empty || over.Kind == TreeRowKind.Item)
                return Refuse(RefusedGeneral);
            return new TreeDropPlan(TreeDropAction.ReorderFolder, "", anchor, 0, after);
        }
        // Dropping a folder as the first child of its own row, which is itself, is the place its
        // children already start; treated as no move, not a refusal.
        if (Same(parent, moving) && anchor is null && over.Kind == TreeRowKind.Folder)
            return new TreeDropPlan(TreeDropAction.None);                 // these children already start there
        // IsSameOrDescendant takes the moving folder as the ancestor, so the destination is
        // checked to be neither it nor below it; a cycle would otherwise form.
        if (IsSameOrDescendant(parent, moving))
            return Refuse(RefusedIntoItself);

        var viewOnly = rules.ViewOnly?.Invoke(moving) == true;
        // The parent stays the same, so this is only a reorder, and no name clash or permission
        // check is needed beyond view-only.
        if (Same(parent, FolderTree.ParentOf(moving)))
            return viewOnly ? Refuse(RefusedViewOnlyFolder) : new TreeDropPlan(TreeDropAction.ReorderFolder, parent, anchor, 0, after);

        var leaf = FolderTree.LeafName(moving);
        // Example: moving "A\B" under "C" gives "C\B"; under the top level it gives "B".
        var destination = parent.Length == 0 ? leaf : parent + "\\" + leaf;
        if (rules.FolderExists(destination))
            return Refuse(RefusedNameTaken);
        // The view-only parent check is skipped for the top level, because the empty path is never
        // passed to ViewOnly here.
        if (viewOnly || (parent.Length > 0 && rules.ViewOnly?.Invoke(parent) == true))
            return Refuse(RefusedViewOnlyFolder);
        // Rights are needed on both the old and the new path.
        if (!rules.CanEdit(moving) || !rules.CanEdit(destination))
            return Refuse(RefusedNoRight);
        if (rules.FolderMoveExposesSecrets(moving, destination))
            return Refuse(RefusedFolderExposesSecrets);

        return new TreeDropPlan(TreeDropAction.MoveFolder, parent, anchor, 0, after, destination);
    }

    private static TreeDropPlan PlanItem(TreeDragSource source, TreeDropTarget over, TreeDropZone zone, TreeDropRules rules)
    {
        var moving = FolderTree.Normalize(source.Path);

        string dest;
        int anchor;
        bool after;
        switch (over.Kind)
        {
            case TreeRowKind.Folder:
                dest = FolderTree.Normalize(over.Path); anchor = 0; after = true;
                break;
            case TreeRowKind.Item:
                dest = FolderTree.Normalize(over.Path); anchor = over.ItemId; after = zone == TreeDropZone.After;
                break;
            default:
                dest = ""; anchor = 0; after = true;
                break;
        }

        // Same folder: a real reorder needs an anchor that is some other item; dropping on the
        // folder row or on the item itself does nothing.
        if (Same(dest, moving))
            return anchor != 0 && anchor != source.ItemId
                ? dest.Length > 0 && rules.ViewOnly?.Invoke(dest) == true
                    ? Refuse(RefusedViewOnlyFolder)
                    : new TreeDropPlan(TreeDropAction.ReorderItem, dest, null, anchor, after)
                : new TreeDropPlan(TreeDropAction.None);

        // Order matters for which refusal is shown: the source right first, then view-only on the
        // destination, then the destination right.
        if (!rules.CanEdit(moving))
            return Refuse(RefusedNoRight);
        if (rules.ViewOnly?.Invoke(dest) == true)
            return Refuse(RefusedViewOnlyFolder);
        if (!rules.CanEdit(dest))
            return Refuse(RefusedNoRight);
        if (rules.ItemMoveExposesSecrets(source.ItemId, dest))
            return Refuse(RefusedItemExposesSecrets);

        return new TreeDropPlan(TreeDropAction.MoveItem, dest, null, anchor, after);
    }

    private static TreeDropPlan Refuse(string reason) => new(TreeDropAction.Refused, "", null, 0, true, null, reason);

    /// <summary>
    /// Moves a sibling to the anchor's place, or to one end when there is no
    /// anchor or it is not among the siblings.
    /// </summary>
    public static List<T> Place<T>(IEnumerable<T> siblings, T moving, T? anchor, bool after, IEqualityComparer<T> comparer)
    {
        // The moving entry is taken out first, so the anchor's index already ignores its old
        // position.
        var order = siblings.Where(s => !comparer.Equals(s, moving)).ToList();
        var index = anchor is null ? -1 : order.FindIndex(s => comparer.Equals(s, anchor));
        // With no anchor found, the entry goes last when after is true, else first.
        if (index < 0)
            index = after ? order.Count : 0;
        else if (after)
            index++;
        order.Insert(index, moving);
        return order;
    }

    /// <summary>
    /// The folder order in which the given sibling set takes the positions the
    /// same folders hold in <paramref name="order"/>; folders that are not among
    /// those siblings, such as another parent's, keep theirs where they are.
    /// </summary>
    public static List<string> FolderOrderWith(IEnumerable<string> order, IReadOnlyList<string> siblings)
    {
        // Sibling membership is case-insensitive, matching how paths compare elsewhere here.
        var among = new HashSet<string>(siblings, StringComparer.OrdinalIgnoreCase);
        var place = 0;
        var result = new List<string>();
        foreach (var path in order)
        {
            // Slots held by siblings are refilled in the new sibling order. Example: order [A, x,
            // B] with siblings [B, A] gives [B, x, A].
            if (!among.Contains(path))
                result.Add(path);
            else if (place < siblings.Count)
                result.Add(siblings[place++]);
        }
        // Siblings not found in order, such as a new folder, are appended at the end.
        while (place < siblings.Count)
            result.Add(siblings[place++]);
        return result;
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appending the separator keeps "AB" from counting as under "A". The empty path is never
    /// treated as an ancestor.
    /// </summary>
    private static bool IsSameOrDescendant(string path, string parent) =>
        parent.Length > 0
        && (Same(path, parent) || path.StartsWith(parent + '\\', StringComparison.OrdinalIgnoreCase));
}
