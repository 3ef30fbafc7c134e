namespace TerminalManager.Controls.ClipboardFiles;

/// <summary>
/// One validated entry of a remote clipboard file list: its place in the remote's list, its relative
/// path, and the size and FILETIME write time the remote announced.
/// </summary>
public sealed record RemoteFileNode(int Index, string RelativePath, bool IsDirectory, ulong Size, ulong WriteTime);
