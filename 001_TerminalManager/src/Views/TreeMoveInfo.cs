using TerminalManager.Services.SidebarTree;

namespace TerminalManager.Views;

/// <summary>
/// What the move dialog shows about one drag in the sidebar tree: what moves (caption, name,
/// detail), from and to which folder, where among its neighbours, what a folder holds and
/// carries along, how access changes (null when the user may not see that) and a name clash.
/// </summary>
public sealed record TreeMoveInfo(
    string Caption,
    string Name,
    string? Detail,
    string From,
    string To,
    string Position,
    string? Inside,
    string? FolderNote,
    Func<Task<TreeMoveAccess.Result>>? Access,
    string? Warning);
