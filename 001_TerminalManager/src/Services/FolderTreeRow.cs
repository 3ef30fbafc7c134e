namespace TerminalManager.Services;

/// <summary>One folder of a folder tree as a flat list shows it.</summary>
public sealed class FolderTreeRow
{
    public FolderTreeRow(string name, string path, int level, bool hasChildren, bool isExpanded, bool isSelectable)
    {
        Name = name;
        Path = path;
        Level = level;
        HasChildren = hasChildren;
        IsExpanded = isExpanded;
        IsSelectable = isSelectable;
    }

    /// <summary>The folder's own name, the last part of its path.</summary>
    public string Name { get; }

    /// <summary>The normalized backslash path.</summary>
    public string Path { get; }

    /// <summary>0 for a top-level folder.</summary>
    public int Level { get; }

    public bool HasChildren { get; }

    public bool IsExpanded { get; set; }

    public bool IsSelectable { get; }
}
