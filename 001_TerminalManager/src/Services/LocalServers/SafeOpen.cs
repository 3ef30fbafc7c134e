using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TerminalManager.Services.LocalServers;

/// <summary>What identifies a file whatever its name: so a path that was swapped for another file can be told apart.</summary>
public static class SafeOpen
{
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    private const uint FileShareAll = 7, OpenExisting = 3;
    private const uint BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;

    /// <summary>
    /// The device and file number of the entry at <paramref name="path"/> itself (a link is not
    /// followed), or null when nothing is there.
    /// </summary>
    public static (long Device, long Inode)? EntryId(string path)
    {
        if (!OperatingSystem.IsWindows()) return LocalFile.IdentityOf(path, follow: false);
        using var handle = CreateFileW(path, 0, FileShareAll, IntPtr.Zero, OpenExisting, BackupSemantics | OpenReparsePoint, IntPtr.Zero);
        if (handle.IsInvalid || !GetFileInformationByHandle(handle, out var info)) return null;
        return (info.VolumeSerialNumber, ((long)info.FileIndexHigh << 32) | info.FileIndexLow);
    }
}
