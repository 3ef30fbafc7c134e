namespace TerminalManager.Controls;

/// <summary>What a remote pane's pixels are compared with before the live picture shows.</summary>
internal enum RdpPictureReference
{
    /// <summary>The engine's own fill of an empty pane.</summary>
    EngineFill,
    /// <summary>The snapshot taken when the leg stalled.</summary>
    Snapshot,
}
