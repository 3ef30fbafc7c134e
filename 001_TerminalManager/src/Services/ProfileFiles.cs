using System.IO;

namespace TerminalManager.Services;

/// <summary>
/// A user profile's files, under the configuration root.
/// </summary>
public static class ProfileFiles
{
    private static string ResolveRoot()
    {
        // Only a rooted path is honored; a relative or blank value falls back to the roaming
        // AppData folder.
        var configured = Environment.GetEnvironmentVariable("FENNENEX_DATA_ROOT");
        if (!string.IsNullOrWhiteSpace(configured) && Path.IsPathRooted(configured))
            return Path.GetFullPath(configured);

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FenneNex");
    }

    /// <summary>The configuration root.</summary>
    private static readonly string ResolvedRoot = ResolveRoot();

    /// <summary>The configuration root, checked by RealProfileGuard on every read.</summary>
    public static string Root => RealProfileGuard.Check(ResolvedRoot);

    /// <summary>Things a profile kept before it had a folder of its own.</summary>
    public static readonly string[] LegacyEntries =
        { "known_hosts.json", "web_known_certs.json", "connection_routing_pins.json",
          "Logs", "aichats", "Cache" };

    /// <summary>The shared chat directory under the configuration root.</summary>
    public static string LegacyAiChatsDirectory => Path.Combine(Root, "aichats");

    /// <summary>
    /// Switches to the profile folder of the identity for this login, carrying the
    /// legacy entries along.
    /// </summary>
    public static bool SwitchTo(AppSettings settings, string username) =>
        ProfilePaths.SwitchTo(ProfilePaths.IdentityFor(settings, username), username, LegacyEntries);

    /// <summary>
    /// An offline identity this login has cached data for in cloud mode; or null
    /// when not in cloud mode or when there is none.
    /// </summary>
    public static string? FindOfflineIdentity(AppSettings settings, string login)
    {
        // Outside cloud mode no offline identity is looked up at all.
        if (!settings.IsBraromexCloudMode) return null;

        // A folder matches only if it holds a cache file keyed by this settings' cloud database
        // id.
        return ProfilePaths.FindOfflineIdentity(
            settings, login,
            SettingsService.PeekPersonal,
            (folder, s) => OfflineCacheStore.HasCacheFileIn(folder, $"bursucloud:{s.BraromexCloudDatabaseId}"));
    }
}
