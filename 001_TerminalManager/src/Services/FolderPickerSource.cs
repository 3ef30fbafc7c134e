using System.Collections.Generic;

namespace TerminalManager.Services;

/// <summary>
/// What a folder picker lists: the folder paths, the saved sibling order and the collapsed folders.
/// <see cref="ViewOnly"/>, when set, tells the folders this user may only view.
/// </summary>
public sealed record FolderPickerSource(IReadOnlyList<string> Paths, IReadOnlyList<string> Order, IReadOnlyList<string> Collapsed)
{
    public Func<string, bool>? ViewOnly { get; init; }
}
