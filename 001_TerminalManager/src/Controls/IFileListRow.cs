namespace TerminalManager.Controls;

/// <summary>One row of a local or remote file list, as the list sorts it.</summary>
public interface IFileListRow
{
    string Name { get; }

    /// <summary>The ".." row that leads one folder up.</summary>
    bool IsParent { get; }

    bool IsDirectory { get; }

    long Length { get; }

    DateTime ModifiedAt { get; }

    /// <summary>The file type as the list shows it.</summary>
    string TypeDisplay { get; }

    /// <summary>The rwxrwxrwx rights, or empty where there are none.</summary>
    string Permissions { get; }

    string Owner { get; }
}
