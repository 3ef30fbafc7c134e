namespace TerminalManager.Models;

/// <summary>Which folder tree a folder belongs to: the connections tree or the credentials tree.</summary>
public enum FolderTreeKind
{
    Connections,
    Credentials,
}
