namespace TerminalManager.Services;

/// <summary>What is being dragged in the sidebar tree.</summary>
public enum TreeDragKind
{
    Item,
    Folder,
}
