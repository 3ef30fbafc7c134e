namespace TerminalManager.Controls;

/// <summary>The columns a file list can be sorted by.</summary>
public enum FileSortColumn
{
    Name,
    Size,
    Modified,
    Type,
    Rights,
    Owner,
}
