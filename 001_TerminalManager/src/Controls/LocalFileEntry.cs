using System.Globalization;
using System.IO;
using System.Windows.Media;
using TerminalManager.Services;

namespace TerminalManager.Controls;

/// <summary>
/// One row of the file panel's local list: a file, a folder, a drive (on "This Computer") or the
/// ".." row that leads one folder up.
/// </summary>
public sealed class LocalFileEntry : IFileListRow
{
    public LocalFileEntry(string path, bool isDirectory)
    {
        FullName = path;
        IsDirectory = isDirectory;
        Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        if (Name.Length == 0) Name = path;
        try
        {
            FileSystemInfo info = isDirectory ? new DirectoryInfo(path) : new FileInfo(path);
            if (info.Exists)
            {
                ModifiedAt = info.LastWriteTime;
                Modified = ModifiedAt.ToString("dd.MM.yyyy HH:mm:ss");
                IsSymbolicLink = info.LinkTarget != null;
                IsHidden = (info.Attributes & FileAttributes.Hidden) != 0 || Name.StartsWith('.');
                if (info is FileInfo file) Length = file.Length;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A row that cannot be read still shows its name.
        }
        TypeDisplay = isDirectory ? "" : Path.GetExtension(Name).TrimStart('.').ToUpperInvariant();
    }

    private LocalFileEntry(string name, string fullName, bool isParent)
    {
        Name = name;
        FullName = fullName;
        IsDirectory = true;
        IsParent = isParent;
    }

    /// <summary>A drive as "This Computer" lists it; opening it lists its root.</summary>
    public static LocalFileEntry ForDrive(DriveInfo drive)
    {
        string label = "";
        try { if (drive.IsReady) label = drive.VolumeLabel; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var name = label.Length > 0 ? $"{drive.Name} ({label})" : drive.Name;
        return new LocalFileEntry(name, drive.RootDirectory.FullName, isParent: false);
    }

    /// <summary>The ".." row; its FullName is the parent folder ("" for the drive list).</summary>
    public static LocalFileEntry ForParent(string parentPath) => new("..", parentPath, isParent: true);

    public string Name { get; }
    public string FullName { get; }
    public bool IsDirectory { get; }
    public bool IsParent { get; }
    public bool IsSymbolicLink { get; }
    public bool IsHidden { get; }
    public long Length { get; }
    public string Modified { get; } = "";
    public DateTime ModifiedAt { get; }
    public string TypeDisplay { get; } = "";
    public string Permissions => "";
    public string Owner => "";

    public string Glyph => IsDirectory ? "folder" : "file";
    public Brush GlyphBrush => ThemeResource.Brush(IsDirectory ? "Brush.Favorite" : "Brush.TextMuted");
    public ImageSource? IconSource => IsParent ? null : ShellFileIconService.Get(Name, IsDirectory);

    /// <summary>The size in whole kilobytes, rounded up, as the remote list shows it.</summary>
    public string SizeDisplay => IsDirectory ? ""
        : (Length <= 0 ? 0 : (long)Math.Ceiling(Length / 1024.0)).ToString("N0", CultureInfo.InvariantCulture).Replace(',', ' ') + " KB";

    public override string ToString() => Name;
}
