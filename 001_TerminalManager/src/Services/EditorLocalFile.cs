namespace TerminalManager.Services;

/// <summary>
/// The local file the built-in editor reads and saves. A link is followed to the file it names, so
/// the save lands where the user's file is and not on the link; a save writes a complete copy
/// beside the file first and only then puts it in the file's place.
/// </summary>
public static class EditorLocalFile
{
    /// <summary>The file behind <paramref name="path"/>, read fresh each time.</summary>
    public static FileInfo Target(string path)
    {
        var info = new FileInfo(path);
        if (info.LinkTarget != null && info.ResolveLinkTarget(returnFinalTarget: true) is FileInfo final)
            return final;
        return info;
    }

    /// <summary>The full path of the file behind <paramref name="path"/>.</summary>
    public static string Exact(string path) => Target(path).FullName;

    /// <summary>Replaces the file behind <paramref name="path"/> with <paramref name="bytes"/>.</summary>
    public static void Commit(string path, byte[] bytes)
    {
        var target = Exact(path);
        var staging = Path.Combine(Path.GetDirectoryName(target) ?? ".",
            "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N")[..8] + ".save");
        try
        {
            using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(staging, target, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(staging)) File.Delete(staging); } catch (IOException) { }
            throw;
        }
    }
}
