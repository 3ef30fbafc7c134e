namespace TerminalManager.Services;

/// <summary>The row being dragged: a folder by its path, or an item by its id and folder.</summary>
public sealed record TreeDragSource(TreeDragKind Kind, string Path, int ItemId);
