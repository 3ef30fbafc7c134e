using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TerminalManager.Services.LocalServers;

/// <summary>
/// The shared folder a local server serves, and the only place a client's path may lead: every
/// path is resolved inside it, ".." cannot climb out, and a link that points outside is refused.
/// </summary>
public sealed class RootJail
{
    public RootJail(string folder)
    {
        Root = RealPath(Path.GetFullPath(folder)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (Root.Length == 0) Root = Path.GetPathRoot(Path.GetFullPath(folder)) ?? folder;
    }

    /// <summary>The real path of the shared folder.</summary>
    public string Root { get; }

    /// <summary>
    /// The full local path of a client's path ("/a/b", "a\b", relative to <paramref name="current"/>
    /// when not rooted). Throws <see cref="UnauthorizedAccessException"/> when it would leave the folder.
    /// </summary>
    public string Resolve(string clientPath, string current = "/")
    {
        var parts = new System.Collections.Generic.List<string>();
        string path = clientPath ?? "";
        if (!path.StartsWith('/') && !path.StartsWith('\\')) path = (current ?? "/") + "/" + path;
        foreach (var part in path.Split('/', '\\'))
        {
            if (part.Length == 0 || part == ".") continue;
            if (part == "..")
            {
                if (parts.Count == 0) throw Outside();
                parts.RemoveAt(parts.Count - 1);
                continue;
            }
            if (part.IndexOf('\0') >= 0 || (OperatingSystem.IsWindows() && part.IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) >= 0))
                throw Outside();
            parts.Add(part);
        }
        string full = parts.Count == 0 ? Root : Path.Combine(Root, Path.Combine(parts.ToArray()));
        if (!Inside(RealPath(full))) throw Outside();
        return full;
    }

    /// <summary>The client's view of a local path inside the folder: "/" and forward slashes.</summary>
    public string ClientPathOf(string fullPath)
    {
        string relative = Path.GetRelativePath(Root, fullPath);
        return relative == "." ? "/" : "/" + relative.Replace('\\', '/');
    }

    /// <summary>Whether a real path is the folder or lies under it.</summary>
    public bool Inside(string realPath)
    {
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return string.Equals(realPath.TrimEnd(Path.DirectorySeparatorChar), Root, comparison)
            || realPath.StartsWith(Root + Path.DirectorySeparatorChar, comparison);
    }

    private static UnauthorizedAccessException Outside() => new("The path leads outside the shared folder.");

    /// <summary>
    /// <paramref name="path"/> with every link in it followed, component by component; the part
    /// that does not exist yet is kept as written. Too many links in a row throw
    /// <see cref="IOException"/>.
    /// </summary>
    public static string RealPath(string path)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full) ?? "";
        string result = root;
        var pending = new System.Collections.Generic.Queue<string>(full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries));
        int hops = 0;
        while (pending.Count > 0)
        {
            string next = Path.Combine(result, pending.Dequeue());
            FileSystemInfo info = new FileInfo(next);
            if (!info.Exists) info = new DirectoryInfo(next);
            if (info.Exists && info.LinkTarget is { } target)
            {
                if (++hops > 40) throw new IOException("Too many links in " + path);
                string resolved = Path.GetFullPath(Path.Combine(result, target));
                // The link's target is walked again, then what followed the link.
                var rest = pending.ToArray();
                pending.Clear();
                string targetRoot = Path.GetPathRoot(resolved) ?? "";
                foreach (var part in resolved[targetRoot.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)) pending.Enqueue(part);
                foreach (var part in rest) pending.Enqueue(part);
                result = targetRoot;
                continue;
            }
            result = next;
        }
        return result;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint length, uint flags);

    /// <summary>Where an open handle's file really is (Windows); null where that cannot be asked.</summary>
    public static string? FinalPathOf(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var buffer = new StringBuilder(1024);
        uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
        if (length == 0 || length >= buffer.Capacity) return null;
        string path = buffer.ToString();
        // "\\?\C:\x" and "\\?\UNC\server\share" back to their ordinary forms.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + path[8..];
        return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
    }
}
