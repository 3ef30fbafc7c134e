namespace TerminalManager.Services;

/// <summary>What a drop in the sidebar tree does.</summary>
public enum TreeDropAction
{
    /// <summary>Nothing changes.</summary>
    None,
    /// <summary>Not allowed; the plan says why.</summary>
    Refused,
    /// <summary>An item goes into another folder.</summary>
    MoveItem,
    /// <summary>A folder goes under another parent.</summary>
    MoveFolder,
    /// <summary>An item changes place within its folder.</summary>
    ReorderItem,
    /// <summary>A folder changes place among its siblings.</summary>
    ReorderFolder,
}
