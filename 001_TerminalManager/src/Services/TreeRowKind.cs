namespace TerminalManager.Services;

/// <summary>What a row of the sidebar tree shows.</summary>
public enum TreeRowKind
{
    /// <summary>A connection or credential.</summary>
    Item,
    /// <summary>A folder.</summary>
    Folder,
    /// <summary>General, the top-level folder with the empty path.</summary>
    General,
    /// <summary>The space below the last row.</summary>
    Empty,
}
