using System;
using System.Threading.Tasks;
using TerminalManager.Services.SidebarTree;

namespace TerminalManager.Views
{
    /// <summary>
    /// What the move confirmation shows: the caption, the moved row, where it goes, and the
    /// optional notes. Access is null where the access preview is not offered.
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
}
