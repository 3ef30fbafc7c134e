using System.IO;

namespace TerminalManager.Services;

/// <summary>Rules for files that came from elsewhere (a download or a remote server) before they are opened here.</summary>
public static partial class RemoteFileGuard
{
    /// <summary>Extensions Windows runs as a program or script when a file is opened.</summary>
    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".msi", ".msp", ".msix", ".appx", ".ps1", ".psm1",
        ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".cpl", ".lnk", ".jar", ".reg", ".dll",
    };

    /// <summary>Whether opening the file would run it.</summary>
    public static bool IsExecutable(string path) => ExecutableExtensions.Contains(Path.GetExtension(path));
}
