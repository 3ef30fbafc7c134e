using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TerminalManager.Controls.ClipboardFiles;

/// <summary>
/// Lists a copied local selection and opens its files again when the remote asks for them. Each
/// listed object's identity is kept, so a file or folder swapped for another (or for a link) between
/// the copy and the read is refused instead of served. Works on Windows and on Linux.
/// </summary>
internal static class LocalFileOpen
{
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    /// <summary>
    /// The copied root as the listing uses it: links followed to their final target, no trailing
    /// separator. Null when it no longer exists.
    /// </summary>
    public static string? ResolveRoot(string fullPath)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(fullPath);
        FileSystemInfo info = Directory.Exists(trimmed) ? new DirectoryInfo(trimmed) : new FileInfo(trimmed);
        if (!info.Exists) return null;
        if (info.LinkTarget != null)
        {
            var target = info.ResolveLinkTarget(returnFinalTarget: true);
            if (target == null || !target.Exists) return null;
            return Path.TrimEndingDirectorySeparator(target.FullName);
        }
        return trimmed;
    }

    /// <summary>
    /// Adds <paramref name="path"/> and, when <paramref name="recurse"/> is set, everything below it
    /// to <paramref name="nodes"/>. Names are relative to the root's parent and joined with '\'.
    /// Links below the root are left out.
    /// </summary>
    /// <exception cref="InvalidDataException">The list would pass <paramref name="maxEntries"/>.</exception>
    public static void ListRoot(string path, int maxEntries, List<LocalListedNode> nodes, bool recurse)
    {
        var leaf = Path.GetFileName(path);
        var isDir = Directory.Exists(path);
        Add(nodes, maxEntries, isDir ? new DirectoryInfo(path) : new FileInfo(path), leaf, -1);
        if (!isDir || !recurse) return;
        var pending = new Stack<(string dir, string rel, int index)>();
        pending.Push((path, leaf, nodes.Count - 1));
        while (pending.Count > 0)
        {
            var (dir, rel, parent) = pending.Pop();
            var children = new DirectoryInfo(dir).GetFileSystemInfos();
            Array.Sort(children, (a, b) => string.CompareOrdinal(a.Name, b.Name));
            foreach (var child in children)
            {
                if (child.LinkTarget != null) continue;
                var childRel = rel + "\\" + child.Name;
                Add(nodes, maxEntries, child, childRel, parent);
                if (child is DirectoryInfo)
                    pending.Push((child.FullName, childRel, nodes.Count - 1));
            }
        }
    }

    private static void Add(List<LocalListedNode> nodes, int maxEntries, FileSystemInfo info, string relative, int parent)
    {
        if (nodes.Count >= maxEntries)
            throw new InvalidDataException($"the copied selection has more than {maxEntries} entries");
        bool dir = info is DirectoryInfo;
        nodes.Add(new LocalListedNode(info.FullName, relative, dir,
            dir ? 0UL : (ulong)((FileInfo)info).Length,
            dir ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL,
            info.LastWriteTimeUtc.ToFileTimeUtc(),
            IdentityOf(info.FullName), parent));
    }

    /// <summary>
    /// Opens a listed file for reading. Every component on the way must still be the object that
    /// was listed and none may be a link.
    /// </summary>
    /// <exception cref="IOException">A component changed or became a link since the listing.</exception>
    public static SafeFileHandle OpenListed(LocalTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var path = target.Root;
        for (int c = 0; c <= target.Below.Length; c++)
        {
            if (c > 0) path = Path.Join(path, target.Below[c - 1]);
            var info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
            // The root itself was resolved through its links when it was listed.
            if (c > 0 && info.LinkTarget != null)
                throw new IOException($"'{path}' became a link after it was copied");
            if (c < target.Below.Length) Check(target, c, IdentityOf(path), path);
        }
        var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            Check(target, target.Below.Length, IdentityOf(handle), path);
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    private static void Check(LocalTarget target, int component, LocalEntryId? actual, string path)
    {
        var listed = target.Ids is { } ids && component < ids.Length ? ids[component] : null;
        if (listed is { } want && (actual is not { } got || !want.Matches(got)))
            throw new IOException($"'{path}' is no longer the object that was copied");
    }

    // ---- identities ----

    private static LocalEntryId? IdentityOf(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var h = CreateFileW(path, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero,
                    FileMode.Open, FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT, IntPtr.Zero);
                return h.IsInvalid ? null : IdentityOf(h);
            }
            var buf = new byte[StatBufferSize];
            return lstat(path, buf) == 0 ? FromStatBuffer(buf) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    private static LocalEntryId? IdentityOf(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows())
        {
            var info = new byte[24];
            return GetFileInformationByHandleEx(handle, FileIdInfo, info, (uint)info.Length)
                ? new LocalEntryId(BitConverter.ToUInt64(info, 0), BitConverter.ToUInt64(info, 8), BitConverter.ToUInt64(info, 16))
                : null;
        }
        var buf = new byte[StatBufferSize];
        return fstat((int)handle.DangerousGetHandle(), buf) == 0 ? FromStatBuffer(buf) : null;
    }

    // st_dev and st_ino are the first two 64-bit fields of struct stat on 64-bit Linux.
    private static LocalEntryId FromStatBuffer(byte[] buf)
        => new(BitConverter.ToUInt64(buf, 0), BitConverter.ToUInt64(buf, 8), 0);

    private const int StatBufferSize = 256;
    private const int FileIdInfo = 18;
    private const FileAttributes FILE_FLAG_BACKUP_SEMANTICS = (FileAttributes)0x02000000;
    private const FileAttributes FILE_FLAG_OPEN_REPARSE_POINT = (FileAttributes)0x00200000;

    [DllImport("libc", SetLastError = true)]
    private static extern int lstat(string path, byte[] buf);

    [DllImport("libc", SetLastError = true)]
    private static extern int fstat(int fd, byte[] buf);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, IntPtr security,
        FileMode mode, FileAttributes flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int infoClass, byte[] info, uint size);
}
