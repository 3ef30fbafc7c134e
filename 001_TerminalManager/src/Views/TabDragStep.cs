namespace TerminalManager.Views;

/// <summary>What a move or a release in a tab drag asks the window to do.</summary>
public enum TabDragStep
{
    /// <summary>Nothing changes.</summary>
    None,
    /// <summary>The strip tab leaves the strip for a window of its own.</summary>
    TearOff,
    /// <summary>Letting go over the strip puts the tab there.</summary>
    Attach,
    /// <summary>The dragged window goes back into the strip.</summary>
    SnapIn,
}

/// <summary>How a cancelled tab drag is undone.</summary>
public enum TabDragEnd
{
    /// <summary>The gesture began on a window: it goes back where it was.</summary>
    RestoreWindow,
    /// <summary>The gesture began in the strip: the tab goes back to its old index there.</summary>
    ReturnToStripIndex,
}
