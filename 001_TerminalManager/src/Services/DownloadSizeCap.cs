using System.IO;

namespace TerminalManager.Services;

/// <summary>
/// Keeps a download from filling the disk it is written to: the free space of the target drive
/// and the verdict whether a running transfer must stop.
/// </summary>
public sealed partial class DownloadSizeCap
{
    /// <summary>Free and total bytes of the drive that holds <paramref name="folder"/>.</summary>
    public static (long Free, long Total) SpaceOf(string folder)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
        return (drive.AvailableFreeSpace, drive.TotalSize);
    }

    /// <summary>
    /// True when what is still to come (the declared size less what arrived; nothing when the
    /// size is unknown) would leave less than a reserve of 1% of the drive, at most 512 MiB. An
    /// unknown free space (negative) never stops the transfer.
    /// </summary>
    public static bool WebDownloadMustStop(long received, long declared, long free, long total)
    {
        if (free < 0 || total <= 0) return false;
        var reserve = Math.Min(total / 100, 512L * 1024 * 1024);
        var stillToCome = declared > received ? declared - received : 0;
        return free - stillToCome < reserve;
    }
}
