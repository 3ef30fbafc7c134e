namespace TerminalManager.Services;

/// <summary>Where on a row a drop lands: above it, below it, or into it.</summary>
public enum TreeDropZone
{
    Before,
    After,
    Inside,
}
