namespace TerminalManager.Services;

using Version = System.Version;

/// <summary>Whether an update found in the background is still worth telling about.</summary>
public static class PendingUpdateNotice
{
    /// <summary>
    /// True unless the user skipped that version, already answered it this session, or is now
    /// running it (or something newer).
    /// </summary>
    public static bool StillWanted(string version, string? skipped, string? answered, Version? running)
    {
        if (UpdateService.SameVersion(version, skipped) || UpdateService.SameVersion(version, answered))
            return false;
        return running is null || !UpdateService.TryParseFeedVersion(version, out var offered)
            || UpdateService.IsNewer(offered, running);
    }
}
