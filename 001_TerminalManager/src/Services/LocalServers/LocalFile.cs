using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace TerminalManager.Services.LocalServers;

static class LocalFile
{
    #region Attributes and links

    internal enum Kind { Missing, File, Folder, Other }

    /// <summary>
    /// What a name in a folder is, as Darwin's stat gives it.
    /// </summary>
    internal readonly record struct Entry(int Mode, uint Uid, uint Gid, long Size,
                                          DateTime AccessedUtc, DateTime ModifiedUtc,
                                          DateTime CreatedUtc, long Device, long Inode,
                                          uint Flags)
    {
        public bool IsLink => (Mode & TypeMask) == TypeLink;
        public Kind Kind => KindOfType(Mode);
        public bool IsHidden => (Flags & UfHidden) != 0;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AttrList
    {
        public ushort BitmapCount, Reserved;
        public uint CommonAttr, VolumeAttr, DirectoryAttr, FileAttr, ForkAttr;
    }

    // .NET's own file status, as the System.Native calls fill it in.
    private const int StatusBytes = 256;
    /// <summary>
    /// Offsets into .NET's FileStatus struct; the buffer is made larger than the struct so the
    /// native call never writes past it.
    /// </summary>
    private const int ModeOffset = 4;
    private const int DeviceOffset = 88;
    private const int InodeOffset = 104;

    private const int TypeMask = 61440;
    private const int TypeFifo = 4096;
    private const int TypeFolder = 16384;
    private const int TypeFile = 32768;
    private const int TypeLink = 40960;

    private const int LinuxReadNonBlocking = 526336;
    private const int MacReadNonBlocking = 16777220;

    private const int EPERM = 1;
    private const int ENOENT = 2;
    private const int EACCES = 13;
    private const int ENOTDIR = 20;
    private const int EEXIST = 17;
    private const int EWouldBlock = 35;
    private const int ENOTSUP = 45;
    private const int EOPNOTSUPP = 102;

    // Darwin's struct stat and flags from here on.
    private const int MacStatBytes = 144;
    private const uint UfHidden = 32768u;

    private const int ORdOnly = 0;
    private const int OWrOnly = 1;
    private const int ORdWr = 2;
    private const int ONonBlock = 4;
    private const int OCreat = 512;
    private const int OExcl = 2048;
    private const int ONoFollow = 256;
    private const int ODirectory = 1048576;
    private const int OCloexec = 16777216;

    private const int AtSymlinkNoFollow = 32;
    private const int AtRemoveDir = 128;
    private const uint RenameExcl = 4u;

    private const int LockSh = 1;
    private const int LockEx = 2;
    private const int LockNb = 4;

    private const long UtimeOmit = -2L;

    private const ushort AttrBitMapCount = 5;
    private const uint AttrCmnCrTime = 512u;
    private const uint AttrCmnFullPath = 134217728u;
    private const uint FsOptNoFollow = 1u;

    // CreateFileW on Windows.
    private const uint FileListDirectory = 1u;
    private const uint FileShareReadWrite = 3u;
    private const uint OpenExisting = 3u;
    private const uint FileFlagBackupSemantics = 33554432u;

    [DllImport("libSystem.Native", EntryPoint = "SystemNative_Stat", SetLastError = true)]
    private static extern int SystemNative_Stat(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] status);

    [DllImport("libSystem.Native", EntryPoint = "SystemNative_LStat", SetLastError = true)]
    private static extern int SystemNative_LStat(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] status);

    [DllImport("libSystem.Native", EntryPoint = "SystemNative_FStat", SetLastError = true)]
    private static extern int SystemNative_FStat(SafeFileHandle fd, [Out] byte[] status);

    [DllImport("libc", EntryPoint = "open", SetLastError = true)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
                                   int flags);

    [DllImport("libc", EntryPoint = "fstatat$INODE64", SetLastError = true)]
    private static extern int fstatat_x64(SafeFileHandle dir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] st, int flag);

    [DllImport("libc", EntryPoint = "fstatat", SetLastError = true)]
    private static extern int fstatat_arm64(SafeFileHandle dir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, [Out] byte[] st, int flag);

    [DllImport("libc", EntryPoint = "fdopendir$INODE64", SetLastError = true)]
    private static extern nint fdopendir_x64(int fd);

    [DllImport("libc", EntryPoint = "fdopendir", SetLastError = true)]
    private static extern nint fdopendir_arm64(int fd);

    [DllImport("libc", EntryPoint = "readdir$INODE64", SetLastError = true)]
    private static extern nint readdir_x64(nint dir);

    [DllImport("libc", EntryPoint = "readdir", SetLastError = true)]
    private static extern nint readdir_arm64(nint dir);

    [DllImport("libc", EntryPoint = "closedir", SetLastError = true)]
    private static extern int closedir(nint dir);

    [DllImport("libc", EntryPoint = "close", SetLastError = true)]
    private static extern int close(int fd);

    [DllImport("libc", EntryPoint = "openat", SetLastError = true)]
    private static extern int openat(SafeFileHandle dir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", EntryPoint = "openat", SetLastError = true)]
    private static extern int openat_create(SafeFileHandle dir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, nint mode,
        nint unused4, nint unused5, nint unused6, nint unused7, nint modeOnTheStack);

    [DllImport("libc", EntryPoint = "mkdirat", SetLastError = true)]
    private static extern int mkdirat(SafeFileHandle dir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int mode);

    [DllImport("libc", EntryPoint = "unlinkat", SetLastError = true)]
    private static extern int unlinkat(SafeFileHandle dir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flag);

    [DllImport("libc", EntryPoint = "renameat", SetLastError = true)]
    private static extern int renameat(SafeFileHandle fromDir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string from, SafeFileHandle toDir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string to);

    [DllImport("libc", EntryPoint = "renameatx_np", SetLastError = true)]
    private static extern int renameatx_np(SafeFileHandle fromDir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string from, SafeFileHandle toDir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string to, uint flags);

    [DllImport("libc", EntryPoint = "utimensat", SetLastError = true)]
    private static extern int utimensat(SafeFileHandle dir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, long[] times, int flag);

    [DllImport("libc", EntryPoint = "setattrlistat", SetLastError = true)]
    private static extern int setattrlistat(SafeFileHandle dir,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, ref AttrList list,
        byte[] buffer, nuint size, uint options);

    [DllImport("libc", EntryPoint = "fgetattrlist", SetLastError = true)]
    private static extern int fgetattrlist(SafeFileHandle fd, ref AttrList list,
        [Out] byte[] buffer, nuint size, uint options);

    [DllImport("libc", EntryPoint = "flock", SetLastError = true)]
    private static extern int flock(SafeFileHandle fd, int operation);

    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();

    [DllImport("libc", EntryPoint = "getegid")]
    private static extern uint getegid();

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode,
               SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess,
        uint shareMode, nint securityAttributes, uint creationDisposition,
        uint flagsAndAttributes, nint templateFile);

    /// <summary>
    /// The kind of the file at the path, links followed: a folder, a file,
    /// anything that is neither, or nothing at all.
    /// </summary>
    internal static Kind KindOf(string path)
    {
        if (OperatingSystem.IsWindows())
            return Directory.Exists(path) ? Kind.Folder
                 : File.Exists(path) ? Kind.File : Kind.Missing;

        var status = new byte[StatusBytes];
        if (!Stat(path, status, true)) return Missing(path);
        return KindOfMode(status);
    }

    /// <summary>
    /// The kind of the file the handle has open.
    /// </summary>
    // Reference: https://learn.microsoft.com/dotnet/api/system.io.file.getattributes
    internal static Kind KindOf(SafeFileHandle fd)
    {
        if (OperatingSystem.IsWindows())
            return (File.GetAttributes(fd) & FileAttributes.Directory) != 0
                 ? Kind.Folder : Kind.File;

        var status = new byte[StatusBytes];
        if (!FStat(fd, status))
            throw new IOException("The opened file could not be examined.",
                                  Marshal.GetLastPInvokeError());
        return KindOfMode(status);
    }

    /// <summary>
    /// Opens a file or folder to read, without blocking on a special file.
    /// </summary>
    // Reference: https://learn.microsoft.com/dotnet/api/system.io.file.openhandle
    internal static SafeFileHandle OpenRead(string path, bool folder)
    {
        if (OperatingSystem.IsWindows())
        {
            // A file is opened for asynchronous, sequential reads, shared only with other readers.
            if (!folder)
                return File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                                      FileShare.Read,
                                      FileOptions.SequentialScan
                                      | FileOptions.Asynchronous,
                                      0);

            // FILE_FLAG_BACKUP_SEMANTICS is what lets CreateFileW open a folder at all. The folder
            // is shared for reading and writing so that others may go on using it.
            var handle = CreateFileW(WindowsLongPath(path), FileListDirectory,
                                     FileShareReadWrite, nint.Zero,
                                     OpenExisting, FileFlagBackupSemantics,
                                     nint.Zero);
            if (!handle.IsInvalid) return handle;

            var code = Marshal.GetLastPInvokeError();
            handle.Dispose();
            // Win32 errors 2, 3, 123, 161 and 206 are file not found, path not found, a bad name,
            // a bad path and a name too long; all of them mean no such folder.
            throw code switch
            {
                2 or 3 or 123 or 161 or 206 => new FileNotFoundException("No such folder."),
                5 => new UnauthorizedAccessException("The folder may not be read."),
                _ => new IOException("The folder could not be opened.", code),
            };
        }

        // The flag values hold the read-only, non-blocking and close-on-exec bits as each system
        // numbers them, since the two systems number the O_ flags differently.
        int descriptor = open(path, OperatingSystem.IsMacOS()
                                    ? MacReadNonBlocking
                                    : LinuxReadNonBlocking);
        if (descriptor >= 0) return new SafeFileHandle(descriptor, true);

        var error = Marshal.GetLastPInvokeError();
        throw error switch
        {
            ENOENT or ENOTDIR =>
                new FileNotFoundException("No such file."),
            EPERM or EACCES =>
                new UnauthorizedAccessException("The file may not be read."),
            _ when error == NameTooLong || error == TooManyLinks
                || LinkInFlux(error) =>
                new FileNotFoundException("No such file."),
            _ => new IOException("The file could not be opened.", error),
        };
    }

    /// <summary>
    /// Where the file an open handle sits on is, as an absolute path
    /// - the final path on Windows, the proc fd link on Linux, the full path
    /// attribute on Darwin - or null where the question cannot be answered.
    /// </summary>
    internal static string? WhereOpened(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows()) return RootJail.FinalPathOf(handle);
        if (OperatingSystem.IsMacOS()) return MacPathOf(handle);
        if (!OperatingSystem.IsLinux()) return null;

        // Reference: https://man7.org/linux/man-pages/man5/procfs.5.html
        try
        {
            var target = new FileInfo(ProcPath(handle)).LinkTarget;
            // The link target is used only when it is absolute. Pseudo-files such as sockets or
            // anonymous entries give no leading slash, so they yield null.
            return target is { Length: > 0 } && target[0] == '/' ? target : null;
        }
        catch (Exception error) when (error is IOException
                                           or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A path that lists the entries of the folder an open handle sits on - the
    /// given path on Windows, the proc fd link on Linux - or null.
    /// </summary>
    internal static string? ListingPath(SafeFileHandle handle, string where)
    {
        if (OperatingSystem.IsWindows()) return where;
        // Listing through the proc path is possible only on Linux; on Darwin the answer is null.
        return OperatingSystem.IsLinux() ? ProcPath(handle) : null;
    }

    /// <summary>
    /// The device and inode of the file at the path, following a final link when
    /// following is wanted, or null where the path holds nothing or the system has
    /// no such number to give.
    /// </summary>
    internal static (long Device, long Inode)? IdentityOf(string path, bool follow)
    {
        // Windows gives no device and inode through these calls, so the identity is null there.
        if (OperatingSystem.IsWindows()) return null;
        var status = new byte[StatusBytes];
        return Stat(path, status, follow) ? Identity(status) : null;
    }

    /// <summary>
    /// The device and inode of the file an open handle has open.
    /// </summary>
    internal static (long Device, long Inode)? IdentityOf(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows()) return null;
        var status = new byte[StatusBytes];
        return FStat(handle, status) ? Identity(status) : null;
    }

    private static string ProcPath(SafeFileHandle handle)
        => "/proc/self/fd/" + handle.DangerousGetHandle().ToInt64()
                                    .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Anything that is neither a folder nor a plain file, such as a link when stat does not follow
    /// it, a FIFO or a device, counts as Other.
    /// </summary>
    private static Kind KindOfMode(byte[] status)
        => (BitConverter.ToInt32(status, ModeOffset) & TypeMask)
           is TypeFolder ? Kind.Folder
            : (BitConverter.ToInt32(status, ModeOffset) & TypeMask)
           is TypeFile ? Kind.File : Kind.Other;

    private static (long, long) Identity(byte[] status)
        => (BitConverter.ToInt64(status, DeviceOffset),
            BitConverter.ToInt64(status, InodeOffset));

    /// <summary>
    /// Sorts out a path whose stat failed, after what errno was: nothing there,
    /// no way to it, or a name too long or too many links on the way all mean a
    /// file that plainly is not there.
    /// </summary>
    private static Kind Missing(string path)
    {
        int error = Marshal.GetLastPInvokeError();
        if (error is ENOENT or ENOTDIR
                  || error == NameTooLong || error == TooManyLinks
                  || LinkInFlux(error))
            return Kind.Missing;
        if (error is EPERM or EACCES)
            throw new UnauthorizedAccessException(
                "A folder on the way may not be searched.");
        throw new IOException("The file could not be examined.", error);
    }

    private static bool Stat(string path, byte[] status, bool follow)
        => (follow ? SystemNative_Stat(path, status)
                   : SystemNative_LStat(path, status)) == 0;

    private static bool FStat(SafeFileHandle fd, byte[] status)
        => SystemNative_FStat(fd, status) == 0;

    // ENAMETOOLONG and ELOOP: Darwin's numbers, and Linux's everywhere else.
    private static int NameTooLong => OperatingSystem.IsMacOS() ? 63 : 36;
    private static int TooManyLinks => OperatingSystem.IsMacOS() ? 62 : 40;

    internal static bool LinkInFlux(int errno)
        // EINVAL, as Darwin gives it.
        => errno == 22 && OperatingSystem.IsMacOS();

    /// <summary>
    /// The stat of the name in a folder an open handle has open - the final link
    /// followed when <paramref name="follow"/> - or null where there is nothing
    /// there.
    /// </summary>
    // Reference: https://man7.org/linux/man-pages/man2/lstat.2.html
    internal static Entry? StatAt(SafeFileHandle folder, string name, bool follow)
    {
        var status = new byte[MacStatBytes];
        int flags = follow ? 0 : AtSymlinkNoFollow;
        // Darwin on x64 needs the $INODE64 variant for the 64-bit-inode stat layout; arm64 has
        // only that layout, under the plain name. The offsets read below belong to that layout.
        if ((Arm64 ? fstatat_arm64(folder, name, status, flags)
                   : fstatat_x64(folder, name, status, flags)) != 0)
        {
            int error = Marshal.GetLastPInvokeError();
            // Nothing there, or no way to it.
            if (error is ENOENT or ENOTDIR
                      || error == NameTooLong || error == TooManyLinks
                      || LinkInFlux(error))
                return null;
            throw Failure(error, false);
        }
        return new Entry(BitConverter.ToUInt16(status, 4),       // mode
                         BitConverter.ToUInt32(status, 16),      // uid
                         BitConverter.ToUInt32(status, 20),      // gid
                         BitConverter.ToInt64(status, 96),       // size
                         Time(status, 32),                       // atime
                         Time(status, 48),                       // mtime
                         Time(status, 80),                       // birthtime
                         BitConverter.ToInt32(status, 0),        // dev
                         BitConverter.ToInt64(status, 8),        // ino
                         BitConverter.ToUInt32(status, 116));    // flags
    }

    /// <summary>
    /// Makes a folder in one that is already open. An existing folder is the
    /// state asked for; an existing file of that name still gets the OS's word.
    /// </summary>
    // Reference: https://man7.org/linux/man-pages/man2/mkdirat.2.html
    internal static void MakeFolderAt(SafeFileHandle folder, string name,
                                      int mode = 511)
    {
        if (mkdirat(folder, name, mode) == 0) return;

        int error = Marshal.GetLastPInvokeError();
        // EEXIST is success only when the name already leads, links followed, to a folder. A file
        // or other entry of that name still fails with EEXIST.
        if (error == EEXIST && StatAt(folder, name, true) is { } result
                            && result.Kind == Kind.Folder)
            return;                        // there already
        throw Failure(error, true);
    }

    /// <summary>
    /// Takes away a folder from an open handle - the final name through the
    /// handle, never the path. A link to a folder is unlinked as a link.
    /// </summary>
    internal static void RemoveFolderAt(SafeFileHandle folder, string name)
    {
        // unlinkat with AT_REMOVEDIR takes only a folder, so a link is unlinked
        // without it, once it is known to lead to a folder.
        var result = StatAt(folder, name, false)
                     ?? throw new DirectoryNotFoundException("No such folder.");
        // A link is removed only when it leads to a folder, and only the link is unlinked, without
        // AT_REMOVEDIR; the folder it points to is left alone.
        if (result.IsLink)
        {
            var target = StatAt(folder, name, true);
            if (target is not { Kind: Kind.Folder })
                throw new DirectoryNotFoundException("No such folder.");
        }
        if (unlinkat(folder, name,
                     result.IsLink ? 0 : AtRemoveDir) != 0)
            throw Failure(Marshal.GetLastPInvokeError(), true);
    }

    /// <summary>
    /// Unlinks a file from an open folder - a link is unlinked, never followed.
    /// A file that is not there is no failure.
    /// </summary>
    // Reference: https://man7.org/linux/man-pages/man2/unlinkat.2.html
    internal static void RemoveFileAt(SafeFileHandle folder, string name)
    {
        if (unlinkat(folder, name, 0) == 0) return;

        int error = Marshal.GetLastPInvokeError();
        // ENOENT is ignored, so removing a file twice does not fail.
        if (error != ENOENT) throw Failure(error, false);
    }

    /// <summary>
    /// Unlinks a file where nobody is meant to see a failure.
    /// </summary>
    internal static void RemoveQuietlyAt(SafeFileHandle folder, string name)
        => unlinkat(folder, name, 0);

    /// <summary>
    /// Renames a name in one open folder to a name in another, or in the same
    /// one. Nothing is replaced unless asked, except where only the letter case
    /// of the very same file changes.
    /// </summary>
    internal static void RenameAt(SafeFileHandle fromFolder, string from,
                                  SafeFileHandle toFolder, string to,
                                  bool replace, bool folder)
    {
        int result;
        if (replace || CaseOnly(fromFolder, from, toFolder, to))
        {
            result = renameat(fromFolder, from, toFolder, to);
        }
        else
        {
            result = renameatx_np(fromFolder, from, toFolder, to, RenameExcl);
            // RENAME_EXCL makes the filesystem itself refuse a name that is taken. Where the
            // filesystem does not support it, a separate check followed by the rename is used, and
            // the two steps are not atomic.
            if (result != 0
                && Marshal.GetLastPInvokeError() is ENOTSUP or EOPNOTSUPP)
            {
                // The filesystem cannot refuse a taken name itself, so the
                // check is made here first.
                if (StatAt(toFolder, to, false) is not null)
                    throw new IOException("The name is taken.", EEXIST);
                result = renameat(fromFolder, from, toFolder, to);
            }
        }
        if (result != 0)
            throw Failure(Marshal.GetLastPInvokeError(), folder);
    }

    private static bool CaseOnly(SafeFileHandle fromFolder, string from,
                                 SafeFileHandle toFolder, string to)
    {
        // A rename counts as case-only when the two names differ, but only in letter case;
        // identical names and names that differ otherwise are not.
        if (from.Equals(to, StringComparison.Ordinal)
            || !from.Equals(to, StringComparison.OrdinalIgnoreCase))
            return false;
        // Only where both folders are the very same one, and the name the very
        // same file - not on two that merely sit under the same name in another
        // case.
        if (IdentityOf(fromFolder) is not { } a
            || IdentityOf(toFolder) is not { } b || a != b)
            return false;
        return StatAt(fromFolder, from, false) is { } one
               && StatAt(toFolder, to, false) is { } two
               && one.Device == two.Device && one.Inode == two.Inode;
    }

    /// <summary>
    /// Makes a file where none was, never through a final link, and locks it -
    /// exclusively unless sharing is asked for. Permission bits are 0666, less
    /// the process umask. A file that does not come out as a plain file with no
    /// set-id, sticky or execute bits is taken away again.
    /// </summary>
    // Reference: https://man7.org/linux/man-pages/man2/openat.2.html
    internal static SafeFileHandle CreateNewAt(SafeFileHandle folder, string name,
        FileAccess access = FileAccess.Write,
        FileShare share = FileShare.None)
    {
        int mode = access switch
        {
            FileAccess.Read => ORdOnly,
            FileAccess.Write => OWrOnly,
            _ => ORdWr,
        };
        int flags = mode | OCreat | OExcl | ONoFollow | OCloexec;

        // openat is variadic. Where variadic arguments go in registers the mode
        // is read from the fourth; on Apple arm64 they go on the stack, which the
        // ninth argument reaches past the eight registers. The mode, 0666, is put
        // in both places.
        int descriptor = openat_create(folder, name, flags, 438,
            0, 0, 0, 0, 438);
        if (descriptor < 0)
            throw Failure(Marshal.GetLastPInvokeError(), false);

        var fd = new SafeFileHandle(descriptor, true);
        var status = new byte[StatusBytes];
        if (!FStat(fd, status)
            || (BitConverter.ToInt32(status, ModeOffset) & 0xFE49)
               != TypeFile)
        {
            fd.Dispose();
            // The file was made by this call with O_EXCL, so taking the name away again removes
            // only what this call made; a failure to remove it here is not reported.
            RemoveQuietlyAt(folder, name);
            throw new IOException("The new file was not made as asked.");
        }

        // A lock that cannot be taken closes the new handle but leaves the file in place.
        try { Lock(fd, share == FileShare.None); }
        catch { fd.Dispose(); throw; }
        return fd;
    }

    /// <summary>
    /// Opens a name in an open folder to read or to write; a folder is refused.
    /// Writing takes an exclusive lock, reading a shared one.
    /// </summary>
    internal static SafeFileHandle OpenAt(SafeFileHandle folder, string name,
                                          bool write)
    {
        // O_NONBLOCK keeps the open from hanging on a FIFO or a device.
        var flags = (write ? OWrOnly : ORdOnly) | ONonBlock | OCloexec;
        int descriptor = openat(folder, name, flags);
        if (descriptor < 0)
            throw Failure(Marshal.GetLastPInvokeError(), false);

        var fd = new SafeFileHandle(descriptor, true);
        try
        {
            // A folder opened read-only succeeds under openat, so it is refused here after the
            // open, and the handle is disposed on the way out.
            if (KindOf(fd) == Kind.Folder)
                throw new UnauthorizedAccessException("A folder is not a file.");
            Lock(fd, write);
            return fd;
        }
        catch { fd.Dispose(); throw; }
    }

    /// <summary>
    /// Changes a timestamp of a name in an open folder - a symbolic link stamps
    /// the link itself. A time of unspecified kind counts as local time.
    /// </summary>
    // Reference: https://man7.org/linux/man-pages/man2/utimensat.2.html
    internal static void SetTimeAt(SafeFileHandle folder, string name,
                                   Stamp which, DateTime time)
    {
        if (time.Kind == DateTimeKind.Unspecified)
            time = DateTime.SpecifyKind(time, DateTimeKind.Local);
        time = time.ToUniversalTime();

        // DivRem rounds towards zero; the kernel wants a negative second count
        // and a non-negative nanosecond count to go with it.
        long seconds = Math.DivRem(time.Ticks - DateTime.UnixEpoch.Ticks,
                                   TimeSpan.TicksPerSecond, out long fraction);
        // Math.DivRem rounds towards zero, so a time before the epoch gives a negative remainder.
        // For example, -1.5 s gives -1 s and -5,000,000 ticks, which becomes -2 s and 5,000,000
        // ticks, so the nanosecond part stays in the 0 to 999,999,999 range.
        if (fraction < 0)
        {
            seconds--;
            fraction += TimeSpan.TicksPerSecond;
        }

        if (which == Stamp.Created)
        {
            var list = new AttrList
                { BitmapCount = AttrBitMapCount, CommonAttr = AttrCmnCrTime };
            var buffer = new byte[16];
            BitConverter.TryWriteBytes(buffer.AsSpan(0, 8), seconds);
            // A tick is 100 ns, so a fraction of 5,000,000 ticks is written as 500,000,000 ns.
            BitConverter.TryWriteBytes(buffer.AsSpan(8, 8), fraction * 100);
            if (setattrlistat(folder, name, ref list, buffer,
                              (nuint)buffer.Length,
                              FsOptNoFollow) != 0)
                throw Failure(Marshal.GetLastPInvokeError(), false);
            return;
        }

        // Each pair is seconds then nanoseconds, access first and modification second. UTIME_OMIT
        // in the nanosecond slot leaves that time as it is, so only the pair at index 'at'
        // changes.
        var times = new long[] { 0, UtimeOmit, 0, UtimeOmit };
        int at = which == Stamp.Accessed ? 0 : 2;
        (times[at], times[at + 1]) = (seconds, fraction * 100);
        if (utimensat(folder, name, times,
                      AtSymlinkNoFollow) != 0)
            throw Failure(Marshal.GetLastPInvokeError(), false);
    }

    internal enum Stamp { Accessed, Modified, Created }

    /// <summary>
    /// The names in a folder an open handle has open, without . and ..
    /// </summary>
    // Reference: https://man7.org/linux/man-pages/man3/readdir.3.html
    internal static IEnumerable<string> NamesIn(SafeFileHandle folder)
    {
        // A second open of the same folder, so the caller's handle is neither
        // moved nor closed by closedir.
        int descriptor = openat(folder, ".",
            ORdOnly | ODirectory | OCloexec);
        if (descriptor < 0)
            throw Failure(Marshal.GetLastPInvokeError(), true);

        nint dir = Arm64 ? fdopendir_arm64(descriptor)
                         : fdopendir_x64(descriptor);
        if (dir == 0)
        {
            int error = Marshal.GetLastPInvokeError();
            // fdopendir failed, so it never took the descriptor, and it is closed here.
            close(descriptor);
            throw Failure(error, true);
        }

        try
        {
            while (true)
            {
                nint entry = Arm64 ? readdir_arm64(dir)
                                   : readdir_x64(dir);
                if (entry == 0)
                {
                    // readdir returns null both at the end and on failure; only errno tells them
                    // apart. Zero means the listing is done.
                    int error = Marshal.GetLastPInvokeError();
                    if (error == 0) break;       // the folder is done
                    throw Failure(error, true);
                }

                // d_namlen and d_name of Darwin's dirent.
                ushort length = (ushort)Marshal.ReadInt16(entry, 18);
                var name = new byte[length];
                Marshal.Copy(entry + 21, name, 0, length);
                string text = Encoding.UTF8.GetString(name);
                if (text is not "." and not "..")
                    yield return text;
            }
        }
        finally { closedir(dir); }
    }

    /// <summary>
    /// Whether the entry is read-only to this process: readable but not writable
    /// for owner, group and others alike, or else for whichever of them the
    /// process counts as.
    /// </summary>
    internal static bool IsReadOnly(Entry entry)
    {
        // A class is read-only when it can read but not write. When all three classes are
        // read-only, ownership does not matter; otherwise the owner's bits apply first, then the
        // group's.
        bool ReadOnly(int read, int write)
            => (entry.Mode & read) != 0 && (entry.Mode & write) == 0;

        bool owner = ReadOnly(256, 128);    // 0400, 0200
        bool group = ReadOnly(32, 16);      // 0040, 0020
        bool other = ReadOnly(4, 2);        // 0004, 0002
        if (owner && group && other) return true;
        // Only the effective user and primary group are compared; supplementary groups and root
        // are not looked at.
        if (entry.Uid == geteuid()) return owner;
        if (entry.Gid == getegid()) return group;
        return other;
    }

    /// <summary>
    /// The absolute path of a folder as Darwin has it, or null elsewhere or
    /// where it cannot be found out.
    /// </summary>
    internal static string? MacFinalPath(string folder)
    {
        if (!OperatingSystem.IsMacOS()) return null;
        try
        {
            using var fd = OpenRead(folder, true);
            return MacPathOf(fd);
        }
        catch (Exception error) when (error is IOException
                                           or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? MacPathOf(SafeFileHandle handle)
    {
        var list = new AttrList
            { BitmapCount = AttrBitMapCount, CommonAttr = AttrCmnFullPath };
        // 1024 is Darwin's PATH_MAX.
        var buffer = new byte[4 + 12 + 1024];
        if (fgetattrlist(handle, ref list, buffer, (nuint)buffer.Length, 0) != 0)
            return null;

        uint length = BitConverter.ToUInt32(buffer, 0);
        // The attrreference offset counts from the reference itself, which sits at byte 4, so 4 is
        // added to reach a position in the buffer.
        int at = 4 + BitConverter.ToInt32(buffer, 4);   // offset from the reference
        int chars = (int)BitConverter.ToUInt32(buffer, 8);
        // The length and the offset come off the buffer the kernel filled in -
        // nothing of theirs is trusted without a check of its own.
        if (length > buffer.Length || chars < 2 || at < 12
            || at + chars > length || buffer[at + chars - 1] != 0)
            return null;

        string path = Encoding.UTF8.GetString(buffer, at, chars - 1);
        // Only an absolute path is returned. The trailing separator is trimmed, but "/" stays as
        // it is.
        return path is ['/', ..] ? Path.TrimEndingDirectorySeparator(path) : null;
    }

    private static void Lock(SafeFileHandle handle, bool exclusive)
    {
        // The lock never waits, because of LOCK_NB. EWOULDBLOCK means another open holds it; any
        // other errno is let pass and the handle stays open without a lock.
        if (flock(handle, (exclusive ? LockEx : LockSh)
                          | LockNb) == 0)
            return;
        // Held by another open of the same file.
        if (Marshal.GetLastPInvokeError() == EWouldBlock)
            throw new IOException("The file is in use.", EWouldBlock);
    }

    private static Kind KindOfType(int mode) => (mode & TypeMask) switch
        {
            TypeFolder => Kind.Folder,
            TypeFile => Kind.File,
            _ => Kind.Other,
        };

    private static DateTime Time(byte[] st, int offset)
        => DateTime.UnixEpoch.AddTicks(BitConverter.ToInt64(st, offset) * TimeSpan.TicksPerSecond
                                       + BitConverter.ToInt64(st, offset + 8) / 100);

    private static Exception Failure(int errno, bool folder)
        => errno switch
        {
            ENOENT => folder ? new DirectoryNotFoundException("No such folder.")
                             : new FileNotFoundException("No such file."),
            EPERM or EACCES => new UnauthorizedAccessException("Access denied."),
            _ when errno == NameTooLong => new PathTooLongException("The name is too long."),
            EEXIST => new IOException("The name is taken.", errno),
            _ => new IOException("The disk call failed.", errno),
        };

    private static bool Arm64 => RuntimeInformation.ProcessArchitecture
                                 == Architecture.Arm64;

    /// <summary>
    /// A path with the kind of namespace prefix the Win32 calls are meant to carry
    /// - a long path is only a long path said that way.
    /// </summary>
    // Reference: https://learn.microsoft.com/windows/win32/fileio/naming-a-file
    private static string WindowsLongPath(string full)
        => full.StartsWith(@"\\?\", StringComparison.Ordinal) ? full
         : full.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + full[2..]
         : @"\\?\" + full;
    #endregion
}
