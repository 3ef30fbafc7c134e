/*
 * Names, tracks and deletes per-session WebView2 profile folders called WebView2-pam- plus a
 * session GUID. Open tabs register their folders in a shared set of full paths guarded by one
 * lock. SweepStale walks the Users folder under ProfilePaths.Root and deletes every matching
 * folder not in that set, and SweepStaleOnce limits that to the first call in the process. Every
 * deletion goes through Deletable, which accepts only a folder with that exact name lying one
 * level inside a subfolder of Root\Users.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TerminalManager.Localization;

namespace TerminalManager.Services.PamWeb;

/// <summary>WebView2 user-data folders of the gateway's web tabs.</summary>
public static class PamWebProfiles
{
    public const string Prefix = "WebView2-pam-";

    private static readonly object Gate = new();
    /// <summary>
    /// Full paths of folders in use, compared ignoring case; read and written only under Gate.
    /// </summary>
    private static readonly HashSet<string> Live =
        new(StringComparer.OrdinalIgnoreCase);
    private static int _swept;

    public static string FolderName(Guid sessionId) =>
        Prefix + sessionId.ToString("D");

    /// <summary>
    /// The prefix followed by a hyphenated 36-character GUID matches; braces, other GUID layouts or
    /// extra text after the GUID do not.
    /// </summary>
    public static bool IsFolderName(string? name) =>
        name is not null
        && name.StartsWith(Prefix, System.StringComparison.Ordinal)
        && Guid.TryParseExact(name.AsSpan(Prefix.Length), "D", out _);

    public static string FolderFor(Guid sessionId) =>
        Path.GetFullPath(ProfilePaths.In(FolderName(sessionId)));

    public static void MarkLive(string folder)
    {
        lock (Gate) Live.Add(Path.GetFullPath(folder));
    }

    public static void Unmark(string folder)
    {
        lock (Gate) Live.Remove(Path.GetFullPath(folder));
    }

    private static bool IsLive(string folder)
    {
        lock (Gate) return Live.Contains(Path.GetFullPath(folder));
    }

    /// <summary>
    /// The folder itself, or null when it is not one this program made.
    /// </summary>
    internal static string? Deletable(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || ProfilePaths.Root.Length == 0)
            return null;

        string full;
        try
        {
            // Trailing separators are trimmed so GetFileName below yields the folder's own name
            // instead of an empty string.
            full = Path.GetFullPath(folder)
                .TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar
                );
        }
        catch (Exception ex) when (
            ex is ArgumentException
                or NotSupportedException
                or PathTooLongException
        ) { return null; }

        if (!IsFolderName(Path.GetFileName(full))) return null;

        // Example: Root\Users\app\WebView2-pam-<guid> has Root\Users\app as parent and Root\Users
        // as grandparent, which must equal the expected folder, compared ignoring case.
        string? paths = Path.GetDirectoryName(full);
        string? profileFolder = paths is null ? null : Path.GetDirectoryName(paths);
        string containerRoot = Path.GetFullPath(ProfilePaths.Root)
            .TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
        if (profileFolder is null
            || !string.Equals(
                profileFolder,
                Path.Combine(containerRoot, "Users"),
                StringComparison.OrdinalIgnoreCase))
            return null;
        return full;
    }

    public static bool TryDelete(string? folder)
    {
        string? full = Deletable(folder);
        if (full is null) return false;
        try
        {
            var info = new DirectoryInfo(full);
            // A path that no longer exists counts as deleted, unless a file now stands there.
            if (!info.Exists) return !File.Exists(full);
            // A reparse point is never deleted through.
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            info.Delete(recursive: true);
            // Success means the folder is really gone, not only that Delete returned.
            return !Directory.Exists(full);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException
        )
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the folders no live session owns and returns how many went.
    /// </summary>
    public static int SweepStale()
    {
        int removed = 0;
        try
        {
            string users = Path.Combine(ProfilePaths.Root, "Users");
            if (ProfilePaths.Root.Length == 0 || !Directory.Exists(users))
                return 0;

            foreach (var container in Directory.EnumerateDirectories(
                users, "*", SearchOption.TopDirectoryOnly))
            {
                IEnumerable<string> left;
                try
                {
                    // Listed eagerly inside the try so an unreadable container is skipped instead
                    // of ending the whole sweep.
                    left = Directory.EnumerateDirectories(
                        container, Prefix + "*", SearchOption.TopDirectoryOnly)
                        .ToList();
                }
                catch (Exception ex) when (ex is IOException
                                              or UnauthorizedAccessException)
                { continue; }

                foreach (var f in left)
                    // Never one a live tab is still using.
                    if (IsFolderName(Path.GetFileName(f)) && !IsLive(f)
                        && TryDelete(f))
                        removed++;
            }

        }
        catch (Exception ex) when (ex is IOException
                                      or UnauthorizedAccessException
                                      or ArgumentException)
        {
            // Removal of left-behind copies must never affect the gateway.
        }
        return removed;
    }

    public static void SweepStaleOnce()
    {
        // Only the first caller in the process sweeps; later calls return at once, even while that
        // first sweep is still running.
        if (Interlocked.Exchange(ref _swept, 1) == 1) return;
        SweepStale();
    }
}
