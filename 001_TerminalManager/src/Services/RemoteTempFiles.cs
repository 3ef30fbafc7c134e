namespace TerminalManager.Services;

/// <summary>
/// Where a remote file is put to be opened locally: a folder of its own under this program's temp
/// folder, so the file keeps its own name and two files of one name never meet.
/// </summary>
public static class RemoteTempFiles
{
    /// <summary>The folder all such copies go under.</summary>
    public static string Root => Path.Combine(Path.GetTempPath(), "TerminalManager", "remote-files");

    /// <summary>A fresh path for <paramref name="name"/>; its folder exists, the file does not yet.</summary>
    public static string PathFor(string name, string prefix)
    {
        var folder = Path.Combine(Root, prefix + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }
}
