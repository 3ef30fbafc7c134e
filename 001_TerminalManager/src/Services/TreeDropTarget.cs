namespace TerminalManager.Services;

/// <summary>
/// The row under the pointer: its kind, folder path and item id, whether it is expanded, and its
/// first subfolder, if any.
/// </summary>
public sealed record TreeDropTarget(TreeRowKind Kind, string Path, int ItemId, bool Expanded, string? FirstSubfolder);
